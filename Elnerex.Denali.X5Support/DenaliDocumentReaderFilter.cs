/*
 * Copies a document node by node, and for each Data element in the core namespace moves the
 * element's base64 payload into the shared binaries dictionary under a new key. The element is
 * written back with base64 of that key as its text and with a Hash attribute in the model
 * namespace. X5XmlWriter runs this filter before conversion. The key encoding is the one
 * ReadWriteBinaryElement decodes.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using System.Text;
using System.Xml.XPath;

namespace Elnerex.Denali.X5Support
{
    internal class DenaliDocumentReaderFilter : DocumentFilter
    {
        private static String BinaryFileNameFormat = "{0}.bin";

        public DenaliDocumentReaderFilter(XmlReader reader, XmlWriter writer, Dictionary<string, byte[]> binaries)
            : base(reader, writer, binaries)
        {
        }

        public override void Filter()
        {
            // A fresh reader starts on NodeType None, which no branch writes, so the first pass
            // writes nothing until Read advances.
            do
            {
                if ((DocumentReader.NodeType == XmlNodeType.Element) && 
                    (DocumentReader.NamespaceURI == DenaliCoreNamespaceUri) && 
                    (DocumentReader.LocalName == DataLocalName))
                {
                    // Consumes the whole element and leaves the reader on its last node, so the
                    // loop's Read moves past it.
                    ReadWriteDataElement();
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }

        private void ReadWriteDataElement()
        {
            XmlDocument dataDocument = ReadElementIntoXmlDocument(DocumentReader);
            // Without a dictionary there is nowhere to keep the bytes, so the element is written
            // back unchanged.
            if (Binaries != null)
            {
                // An empty payload decodes to a zero-length array, which skips the replacement.
                // Text that is not valid base64 throws FormatException.
                byte[] binaryContent = Convert.FromBase64String(dataDocument.DocumentElement.InnerText);
                if ((binaryContent != null) && (binaryContent.Length > 0))
                {
                    // Each element gets a fresh GUID, so identical payloads are stored twice under
                    // different keys and no key overwrites an earlier entry.
                    String fileName = String.Format(BinaryFileNameFormat, Guid.NewGuid());
                    Binaries[fileName] = binaryContent;

                    // Replace the content we got out from the xml and store the UTF8.ASCII conversion of the
                    // base64 encoded string of that file name string rather than the raw data itself - also stick 
                    // the hash our in the model namespace for verification
                    string denaliContent = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName));
                    byte[] utf8Bytes = Encoding.UTF8.GetBytes(denaliContent);

                    XmlElement dataElement = dataDocument.DocumentElement;
                    XmlAttribute dataHashAttribute = dataDocument.CreateAttribute(DenaliModelNamespacePrefix,
                        HashLocalName, DenaliModelNamespaceUri);

                    // The hash is taken over the UTF-8 bytes of the base64 key text, not over the
                    // stored payload.
                    dataHashAttribute.Value = utf8Bytes.CalculateHash();
                    dataElement.SetAttributeNode(dataHashAttribute);
                    dataElement.InnerText = denaliContent;
                }
            }
            dataDocument.WriteTo(DocumentWriter);
        }
    }
}
