/*
 * Copies a converted document to the caller's writer and restores binary content on the way: each
 * core-namespace Data element has its base64 key text swapped for the stored bytes and a hash by
 * ReadWriteBinaryElement. When PNG conversion is on, image-bearing elements are buffered whole and
 * handed to DenaliDocumentImageFilter instead. These are ImageData or AlternateImages under a
 * Topic's Image, and BackgroundImageData under a Map. Position is judged from the ancestor stack
 * that DocumentFilter keeps while copying, so the checks look only at enclosing elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

namespace Elnerex.Denali.X5Support
{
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
                // The image check runs first. With conversion on, any Data element inside an image
                // element therefore goes to the image filter as part of that element rather than
                // to the branch below.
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
                    ReadWriteBinaryElement(true);
                }
                else
                {
                    ReadWriteXmlNode(DocumentReader, DocumentWriter);
                }
            } while (DocumentReader.Read());
        }

        private void ReadWriteImageContent()
        {
            // The element is serialized into an in-memory fragment first because the image filter
            // is built from a stream rather than from the live reader.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.Encoding = Encoding.UTF8;
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    // Copies through ReadWriteXmlNode, so the shared ancestor stack stays balanced
                    // and the reader ends on the element's last node.
                    ReadWriteElement(DocumentReader, writer);
                }
                // Rewinds so the image filter reads from the start. Disposing the writer above has
                // already flushed the buffered XML into the stream.
                memoryStream.Seek(0, SeekOrigin.Begin);
                DenaliDocumentImageFilter imageDataFilter =
                    new DenaliDocumentImageFilter(memoryStream, DocumentWriter, Binaries);
                imageDataFilter.Filter();
            }
        }

        private bool IsImageContent(string localName)
        {
            bool image = false;

            // The candidate element itself has not been pushed yet, so PeekElements sees its
            // parent on top. ImageData counts only when its parent is Image and its grandparent is
            // Topic.
            if (IsInsideTopicImage)
            {
                image = (localName == ImageDataLocalName) || (localName == AlternateImagesLocalName);
            }
            else if (IsInsideMap)
            {
                // BackgroundImageData counts only as a direct child of Map.
                image = (localName == BackgroundImageDataLocalName);
            }
            return image;
        }

        private bool IsInsideTopicImage
        {
            get
            {
                bool image = false;
                // elements[0] is the innermost ancestor. When the stack holds a single entry,
                // elements[1] is null and IsMatchElement returns false.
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
