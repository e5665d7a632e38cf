/*
 * Releases a COM reference via its runtime wrapper, returning 0 for null or non-COM objects.
 */
using System.Runtime.InteropServices;

namespace Elnerex {
	public static class ComUtilities {
		public static int Release(object reference) {
			return reference == null ? 0 :
				reference.GetType().IsCOMObject ?
					Marshal.ReleaseComObject(reference) : 0;
		}
	}
}
