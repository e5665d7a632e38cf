/*
 * COM-visible contract that exports a document to a file, returning success.
 */
using System.Runtime.InteropServices;
using Elnerex.MindManager.Interop;

namespace Elnerex.MmPlayerExport {
	[ComVisible(true)]
	public interface IPlayerExport {
		bool Export(Document document, string filename);
	}
}
