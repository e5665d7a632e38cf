/*
 * Copies a map document and rewrites Uri elements in the map core namespace whose text starts with
 * BinaryUriPrefix. Each such element becomes a Base64 element with an xsi:nil flag. When bytes are
 * stored under the key that follows the prefix, the element's text is base64 of that key's UTF-8
 * bytes, the same key encoding that ReadWriteBinaryElement decodes. X5XmlReader runs this filter
 * before conversion, and Uri elements without the prefix are written back from their loaded copy.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using System.Text;
using System.Xml.XPath;

namespace Elnerex.Denali.X5Support
{
    internal class MapDocumentReaderFilter : DocumentFilter
    {
        private static string BinaryUriPrefix = "mmarch://";

        public MapDocumentReaderFilter(XmlReader reader, XmlWriter writer, Dictionary<string, byte[]> binaries)
            : base(reader, writer, binaries)
        {
        }

        public override void Filter()
        {
            do
            {
                if ((DocumentReader.NodeType == XmlNodeType.Element) &&
                    (DocumentReader.NamespaceURI == MindManagerCoreNamespaceUri) && 
                    (DocumentReader.LocalName == UriLocalName))
                {
                    ReadWriteUriElement();
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }

        private void ReadWriteUriElement()
        {
            // Loading the element consumes it and leaves the reader on its last node for the
            // loop's Read.
            XmlDocument uriDocument = ReadElementIntoXmlDocument(DocumentReader);
            string innerText = null;
            if (uriDocument.DocumentElement != null)
            {
                innerText = uriDocument.DocumentElement.InnerText;
            }

            if ((innerText != null) && (innerText.StartsWith(BinaryUriPrefix)))
            {
                // The text after the prefix is used as the dictionary key as it stands.
                string binaryFileName = innerText.Substring(BinaryUriPrefix.Length);
                bool isNullOrEmpty = IsBinaryNullOrEmpty(binaryFileName);

                XmlElement base64Element = uriDocument.CreateElement(MindManagerCoreNamespacePrefix, Base64LocalName,
                                                               MindManagerCoreNamespaceUri);
                XmlAttribute nilAttribute = uriDocument.CreateAttribute(XsiNamespacePrefix, NilLocalName,
                                                                        XsiNamespaceUri);
                // nil is true when no usable bytes exist, and the element then gets no text.
                nilAttribute.Value = isNullOrEmpty ? "true" : "false";
                base64Element.SetAttributeNode(nilAttribute);
                if (!isNullOrEmpty)
                {
                    base64Element.InnerText = Convert.ToBase64String(Encoding.UTF8.GetBytes(binaryFileName));
                }
                // The Uri element is the document element, so this swaps the whole element. Its
                // attributes and children are not carried over.
                uriDocument.ReplaceChild(base64Element, uriDocument.DocumentElement);
            }

            uriDocument.WriteTo(DocumentWriter);
        }

        /// <summary>
        /// True when there is no dictionary, no entry for the key, or an entry that is null or
        /// zero-length.
        /// </summary>
        private bool IsBinaryNullOrEmpty(string binaryFileName)
        {
            byte[] binaryContent;
            if (Binaries == null || !Binaries.TryGetValue(binaryFileName, out binaryContent))
            {
                binaryContent = null;
            }

            return ((binaryContent == null) || (binaryContent.Length == 0));
        }
    }
}
