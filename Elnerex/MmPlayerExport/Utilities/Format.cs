/*
 * Enumerates five formats: Mmap, Xmmap, canonical XML, SWF and PDF.
 */
using System.Xml.XPath;
using Microsoft.Win32;

using Elnerex.MindManager;
using Elnerex.MindManager.Interop;

namespace Elnerex.MmPlayerExport.Utilities {
    public enum Format { Mmap, Xmmap, CanonicalXml, Swf, Pdf };

}
