using System.Collections.Generic;
using System.Xml;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// This filter runs while writing a map. Each cor:Base64 element that holds the base64 of a
    /// file name gets that file's bytes back from the binaries dictionary.
    /// </summary>
    internal class MapDocumentWriterFilter : DocumentFilter
    {
        public MapDocumentWriterFilter(XmlReader reader, XmlWriter writer, Dictionary<string, byte[]> binaries)
            : base(reader, writer, binaries)
        {
        }

        public override void Filter()
        {
            do
            {
                if ((DocumentReader.NodeType == XmlNodeType.Element) &&
                    (DocumentReader.NamespaceURI == MindManagerCoreNamespaceUri) &&
                    (DocumentReader.LocalName == Base64LocalName))
                {
                    ReadWriteBinaryElement(false);
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }
    }
}
