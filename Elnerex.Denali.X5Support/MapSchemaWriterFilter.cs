/*
 * Copies an XML Schema document and drops every documentation element in the XML Schema namespace
 * together with its content. It needs no binaries, so the base class gets null.
 */
using System.Xml;
using System.Xml.XPath;

namespace Elnerex.Denali.X5Support
{
    internal class MapSchemaWriterFilter : DocumentFilter
    {
        private static string DocumentationLocalName = "documentation";
        private static string XmlSchemaNamespaceUri = "http://www.w3.org/2001/XMLSchema";

        public MapSchemaWriterFilter(XmlReader reader, XmlWriter writer)
            : base(reader, writer, null)
        {
        }

        public override void Filter()
        {
            do
            {
                if ((DocumentReader.NodeType == XmlNodeType.Element) &&
                     (DocumentReader.NamespaceURI == XmlSchemaNamespaceUri) && (DocumentReader.LocalName == DocumentationLocalName))
                {
                    // SkipElement consumes the element through the copy routine, so the ancestor
                    // stack stays balanced and the reader ends on the element's last node.
                    SkipElement(DocumentReader);
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }
    }
}
