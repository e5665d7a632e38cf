using System;
using System.Runtime.InteropServices;
using Elnerex.MindManager.Interop;

namespace Elnerex.MmPlayerExport {
	/// <summary>
	/// The export that COM clients reach through IPlayerExport.
	/// </summary>
	[ComVisible(true)]
	public class PlayerExport : IPlayerExport {
		/// <summary>
		/// Saves the document under the given name; false when saving throws.
		/// </summary>
		public bool Export(Document document, string filename) {
			try {
				document.SaveAs(filename);
				return true;
			}
			catch (Exception) {
				return false;
			}
		}
	}
}
