using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// This filter runs while reading a map. It restores binary payloads from the dictionary into
    /// Data elements, or sends image elements through the image filter.
    /// </summary>
    internal class DenaliDocumentWriterFilter : DocumentFilter
    {
        private readonly bool _isConvertImageToPng;

        private static string TopicLocalName = "Topic";
        private static string ImageLocalName = "Image";
        private static string ImageDataLocalName = "ImageData";
        private static string AlternateImagesLocalName = "AlternateImages";
        private static string MapLocalName = "Map";
        private static string BackgroundImageDataLocalName = "BackgroundImageData";

        public DenaliDocumentWriterFilter(XmlReader reader, XmlWriter writer, Dictionary<string, byte[]> binaries, bool isConvertImageToPng)
            : base(reader, writer, binaries)
        {
            _isConvertImageToPng = isConvertImageToPng;
        }

        public override void Filter()
        {
            do
            {
                // Image elements are checked first. A Data element inside an image is reached only
                // through the image filter, and never through the non-image path.
                if ((_isConvertImageToPng) && (DocumentReader.NodeType == XmlNodeType.Element) &&
                    (DocumentReader.NamespaceURI == DenaliCoreNamespaceUri) &&
                    (IsImageContent(DocumentReader.LocalName)))
                {
                    ReadWriteImageContent();
                }
                else if ((DocumentReader.NodeType == XmlNodeType.Element) &&
                         (DocumentReader.NamespaceURI == DenaliCoreNamespaceUri) && 
                         (DocumentReader.LocalName == DataLocalName))
                {
                    ReadWriteNonImageDataElement();
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }

        /// <summary>
        /// The image element is buffered as a fragment, and the image filter writes the result to
        /// the real writer. The ancestor stack follows the buffered copy.
        /// </summary>
        private void ReadWriteImageContent()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.Encoding = Encoding.UTF8;
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    ReadWriteElement(DocumentReader, writer);
                }
                memoryStream.Seek(0, SeekOrigin.Begin);
                DenaliDocumentImageFilter imageDataFilter =
                    new DenaliDocumentImageFilter(memoryStream, DocumentWriter, Binaries);
                imageDataFilter.Filter();
            }
        }

        private void ReadWriteNonImageDataElement()
        {
            byte[] nonImageBytes = null;
            XmlDocument dataDocument = ReadElementIntoXmlDocument(DocumentReader);

            XmlElement dataDocumentElement = dataDocument.DocumentElement;
            // If the text is not base64, FromBase64String throws.
            if (dataDocumentElement != null && !String.IsNullOrEmpty(dataDocumentElement.InnerText))
            {
                // Find binary content associated with file path stored in the Data element
                byte[] dataContents = Convert.FromBase64String(dataDocumentElement.InnerText);
                string fileName = Encoding.UTF8.GetString(dataContents);
                // The hash and payload are written only when a non-null entry is found. An unknown
                // name leaves the element as it was.
                if (Binaries != null && Binaries.TryGetValue(fileName, out nonImageBytes))
                {
                    if (nonImageBytes != null)
                    {
                        // Add hash for binary content so that downstream consumers can re-validate the hash value
                        XmlAttribute dataHashAttribute =
                            dataDocument.CreateAttribute(DenaliModelNamespacePrefix, HashLocalName,
                                                         DenaliModelNamespaceUri);

                        dataHashAttribute.Value = nonImageBytes.CalculateHash();
                        dataDocumentElement.SetAttributeNode(dataHashAttribute);


                        // Go back to original Data element, but replace its contents with the binary content,
                        // which will be written later in the xml as a raw base 64 encoding (original was a base64 of the file path)
                        // Use dataDocumentElement only to get attribute values
                        DocumentWriter.WriteStartElement(dataDocumentElement.Prefix, dataDocumentElement.LocalName,
                                                         dataDocumentElement.NamespaceURI);
                        // The new Hash attribute is included in this loop, so the written element
                        // carries the hash of the restored bytes.
                        foreach (XmlAttribute attribute in dataDocumentElement.Attributes)
                        {
                            DocumentWriter.WriteAttributeString(attribute.Prefix, attribute.LocalName, attribute.NamespaceURI,
                                                                attribute.Value);
                        }

                        DocumentWriter.WriteBase64(nonImageBytes, 0, nonImageBytes.Length);
                        DocumentWriter.WriteEndElement();
                    }
                }
            }

            // If we didn't find any actual binary content to write as base64, write the original xml content we found
            if (nonImageBytes == null)
            {
                dataDocument.WriteTo(DocumentWriter);
            }
        }

        /// <summary>
        /// The current element has already been pushed, so the ancestors checked are those of the
        /// element itself and not the element.
        /// </summary>
        private bool IsImageContent(string localName)
        {
            bool image = false;

            if (IsInsideTopicImage)
            {
                image = (localName == ImageDataLocalName) || (localName == AlternateImagesLocalName);
            }
            else if (IsInsideMap)
            {
                image = (localName == BackgroundImageDataLocalName);
            }
            return image;
        }

        private bool IsInsideTopicImage
        {
            get
            {
                bool image = false;
                // elements[0] is the direct parent and elements[1] is the grandparent.
                X5XmlElement[] elements = PeekElements(2);
                if (elements != null)
                {
                    X5XmlElement topicElement = elements[1];
                    X5XmlElement imageElement = elements[0];
                    image = IsMatchElement(topicElement, DenaliCoreNamespaceUri, TopicLocalName) &&
                            IsMatchElement(imageElement, DenaliCoreNamespaceUri, ImageLocalName);
                }
                return image;
            }
        }

        private bool IsInsideMap
        {
            get
            {
                bool isInsideMap = false;
                X5XmlElement[] elements = PeekElements(1);
                if (elements != null)
                {
                    X5XmlElement mapElement = elements[0];
                    isInsideMap = IsMatchElement(mapElement, DenaliCoreNamespaceUri, MapLocalName);
                }
                return isInsideMap;
            }
        }

        private bool IsMatchElement(X5XmlElement element, string namespaceUri, string localName)
        {
            return (element != null) && (element.NamespaceUri == namespaceUri) && (element.LocalName == localName);
        }
    }
}
