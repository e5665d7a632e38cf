/*
 * Base for streaming XML copy filters. A subclass's Filter loops over a reader and passes most
 * nodes to ReadWriteXmlNode, which writes the same node to the writer; the subclass steps in only
 * for the elements it rewrites. While copying, ReadWriteXmlNode keeps a stack of open elements, so
 * subclasses can ask for the current ancestors through PeekElements. ReadWriteElement copies one
 * whole element. ReadElementIntoXmlDocument builds on it to load that element as a DOM for
 * editing, and SkipElement builds on it to discard the element. ReadWriteBinaryElement turns a
 * key-bearing Data element back into its stored bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System;
using System.Text;
using System.Xml.XPath;

namespace Elnerex.Denali.X5Support
{
    internal abstract class DocumentFilter
    {
        protected static string DataLocalName = "Data";
        protected static string HashLocalName = "Hash";
        protected static string DenaliCoreNamespacePrefix = "c";
        protected static string DenaliCoreNamespaceUri = "http://schemas.elnerex.com/Denali/Core/2005";
        protected static string DenaliModelNamespacePrefix = "m";
        protected static string DenaliModelNamespaceUri = "http://schemas.elnerex.com/Denali/Model/2005";
        protected static string UriLocalName = "Uri";
        protected static string NilLocalName = "nil";
        protected static string Base64LocalName = "Base64";
        protected static string MindManagerCoreNamespacePrefix = "cor";
        protected static string MindManagerCoreNamespaceUri = "http://schemas.elnerex.com/MindManager/Core/2003";
        protected static string XsiNamespacePrefix = "xsi";
        protected static string XsiNamespaceUri = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Size of the character buffer used to copy long text nodes in chunks.
        /// </summary>
        private const int ChunkBufferSize = 1024;

        private readonly XmlReader _documentReader;
        private readonly XmlWriter _documentWriter;
        /// <summary>
        /// Key-to-bytes store shared with the caller. It may be null, and the binary steps then
        /// write elements as they were read.
        /// </summary>
        private readonly Dictionary<string, byte[]> _binaries;
        /// <summary>
        /// Open elements with the innermost on top: pushed on each start tag, popped on each end
        /// tag or empty element.
        /// </summary>
        private readonly Stack<X5XmlElement> _elements = new Stack<X5XmlElement>();

        public DocumentFilter(XmlReader reader, XmlWriter writer, Dictionary<string, byte[]> binaries)
        {
            _documentReader = reader;
            _documentWriter = writer;
            _binaries = binaries;
        }

        protected XmlReader DocumentReader
        {
            get { return _documentReader; }
        }

        protected XmlWriter DocumentWriter
        {
            get { return _documentWriter; }
        }

        protected Dictionary<string, byte[]> Binaries
        {
            get { return _binaries; }
        }

        public abstract void Filter();

        /// <summary>
        /// Round-trips one element through an in-memory fragment writer so it can be edited as a
        /// DOM. The reader must be on a start tag and is left on the element's last node.
        /// WriteStartElement declares any prefix it uses, so the loaded element carries its own
        /// namespace declarations.
        /// </summary>
        protected XmlDocument ReadElementIntoXmlDocument(XmlReader reader)
        {
            XmlDocument document = new XmlDocument();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.Encoding = Encoding.UTF8;
                // XmlWriterSettings.CloseOutput defaults to false, so disposing the writer flushes
                // it while the memory stream stays open for the load below.
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    ReadWriteElement(reader, writer);
                }
                memoryStream.Seek(0, SeekOrigin.Begin);
                document.Load(memoryStream);
            }
            return document;
        }

        /// <summary>
        /// Writes the reader's current node without advancing past it. Node types with no branch,
        /// such as None or DocumentType, write nothing.
        /// </summary>
        protected void ReadWriteXmlNode(XmlReader reader, XmlWriter writer)
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                // Pushed together with the open tag. An empty element is popped again below
                // because no EndElement node will follow it.
                _elements.Push(new X5XmlElement(reader.NamespaceURI, reader.LocalName));
                writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        writer.WriteStartAttribute(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                        // ReadAttributeValue splits the value into text and entity reference
                        // nodes, so references are written as references rather than expanded.
                        while (reader.ReadAttributeValue())
                        {
                            if (reader.NodeType == XmlNodeType.EntityReference)
                            {
                                writer.WriteEntityRef(reader.Name);
                            }
                            else
                            {
                                writer.WriteString(reader.Value);
                            }
                        }
                        writer.WriteEndAttribute();
                    }
                    while (reader.MoveToNextAttribute());
                }
                // Moves back from the attribute nodes so IsEmptyElement and the caller's next Read
                // refer to the element itself.
                reader.MoveToElement();
                if (reader.IsEmptyElement)
                {
                    _elements.Pop();

                    writer.WriteEndElement();
                }
            }
            else if (reader.NodeType == XmlNodeType.Text)
            {
                // Readers that support ReadValueChunk copy the text 1024 characters at a time, so
                // a large text node is never held as one string.
                if (!reader.CanReadValueChunk)
                {
                    writer.WriteString(reader.Value);
                }
                else
                {
                    int count;
                    char[] buffer = new char[ChunkBufferSize];
                    while ((count = reader.ReadValueChunk(buffer, 0, ChunkBufferSize)) > 0)
                    {
                        writer.WriteChars(buffer, 0, count);
                    }
                }
            }
            else if (reader.NodeType == XmlNodeType.CDATA)
            {
                writer.WriteCData(reader.Value);
            }
            else if (reader.NodeType == XmlNodeType.EntityReference)
            {
                writer.WriteEntityRef(reader.Name);
            }
            else if (reader.NodeType == XmlNodeType.ProcessingInstruction || reader.NodeType == XmlNodeType.XmlDeclaration)
            {
                // An XML declaration's Name is xml, so it goes out through
                // WriteProcessingInstruction under that name.
                writer.WriteProcessingInstruction(reader.Name, reader.Value);
            }
            else if (reader.NodeType == XmlNodeType.Comment)
            {
                writer.WriteComment(reader.Value);
            }
            else if (reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace)
            {
                writer.WriteWhitespace(reader.Value);
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                // Matches the push made for the start tag, which keeps the stack depth equal to
                // the number of open elements.
                _elements.Pop();

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Copies the element under the reader from start tag through end tag and leaves the reader
        /// on that last node. nestedLevels holds a false sentinel plus one true entry per open
        /// element, and the copy is done when only the sentinel remains. Example: for an element a
        /// that holds an empty element b, the stack is [f], then [f,t] at a. At b it becomes
        /// [f,t,t] and drops back to [f,t]. At a's end tag it is [f], and the loop stops without
        /// reading further.
        /// </summary>
        protected void ReadWriteElement(XmlReader reader, XmlWriter writer)
        {
            Stack<bool> nestedLevels = new Stack<bool>();
            //This node is the beginning of the un-nested, root node, so set this node to nesting not occur.
            nestedLevels.Push(false);

            bool isInsideElement;
            do
            {
                ReadWriteXmlNode(reader, writer);
                if (reader.NodeType == XmlNodeType.Element)
                {
                    //When any element node is discovered, this node has been nested into, 
                    //push a nested level flag to indicate it
                    nestedLevels.Push(true);
                }
                // An empty element is pushed and popped in the same pass because it has no
                // EndElement node.
                if (((reader.NodeType == XmlNodeType.Element) && (reader.IsEmptyElement)) ||
                    (reader.NodeType == XmlNodeType.EndElement))
                {
                    //These two nodes types close this node, remove this nested flag from the nested levels stack
                    nestedLevels.Pop();
                }
                // Read is called only while an element is still open, so the reader never moves
                // beyond the element's end. A false Read at end of input also stops the loop.
                isInsideElement = nestedLevels.Peek() && reader.Read();
            } while (isInsideElement);
        }

        /// <summary>
        /// Consumes one element by copying it into a throwaway memory stream, so the reader and the
        /// ancestor stack advance exactly as if it had been written.
        /// </summary>
        protected void SkipElement(XmlReader reader)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    ReadWriteElement(reader, writer);
                }
            }
        }

        /// <summary>
        /// The element under the reader holds base64 of a file name, and its bytes are restored
        /// from the binaries in its place. The hash of the restored bytes is added only when asked.
        /// </summary>
        protected void ReadWriteBinaryElement(bool isHashAdded)
        {
            // Stays null unless stored bytes are found, and that decides below whether the
            // original element is written instead.
            byte[] binaryContent = null;
            XmlDocument dataDocument = ReadElementIntoXmlDocument(DocumentReader);

            XmlElement dataDocumentElement = dataDocument.DocumentElement;
            // Missing or empty text holds no key, so the element is written back as it was read.
            if (dataDocumentElement != null && !String.IsNullOrEmpty(dataDocumentElement.InnerText))
            {
                // Find binary content associated with file path stored in the Data element
                byte[] dataContents = Convert.FromBase64String(dataDocumentElement.InnerText);
                // Reverses the storing side's encoding: the text is base64 of the key's UTF-8
                // bytes. Invalid base64 in the decode above throws FormatException.
                string fileName = Encoding.UTF8.GetString(dataContents);
                // A key with no entry, or an entry whose value is null, leaves binaryContent null
                // and falls back to the original element.
                if (Binaries != null && Binaries.TryGetValue(fileName, out binaryContent))
                {
                    if (binaryContent != null)
                    {
                        binaryContent = ConvertBinary(binaryContent);
                        // Add hash for binary content so that downstream consumers can re-validate the hash value
                        if (isHashAdded)
                        {
                            XmlAttribute dataHashAttribute =
                                dataDocument.CreateAttribute(DenaliModelNamespacePrefix, HashLocalName,
                                                             DenaliModelNamespaceUri);

                            // Hashed after ConvertBinary, so the hash covers the bytes actually
                            // written. SetAttributeNode replaces any existing Hash attribute with
                            // the same name.
                            dataHashAttribute.Value = binaryContent.CalculateHash();
                            dataDocumentElement.SetAttributeNode(dataHashAttribute);
                        }


                        // Go back to original Data element, but replace its contents with the binary content,
                        // which will be written later in the xml as a raw base 64 encoding (original was a base64 of the file path)
                        // Use dataDocumentElement only to get attribute values
                        DocumentWriter.WriteStartElement(dataDocumentElement.Prefix, dataDocumentElement.LocalName,
                                                         dataDocumentElement.NamespaceURI);
                        // The collection includes namespace declarations and the hash just added.
                        // The element's original children are dropped and the bytes take their
                        // place.
                        foreach (XmlAttribute attribute in dataDocumentElement.Attributes)
                        {
                            DocumentWriter.WriteAttributeString(attribute.Prefix, attribute.LocalName, attribute.NamespaceURI,
                                                                attribute.Value);
                        }

                        // WriteBase64 does the encoding itself, so the raw array is passed rather
                        // than a base64 string.
                        DocumentWriter.WriteBase64(binaryContent, 0, binaryContent.Length);
                        DocumentWriter.WriteEndElement();
                    }
                }
            }

            // If we didn't find any actual binary content to write as base64, write the original xml content we found
            if (binaryContent == null)
            {
                dataDocument.WriteTo(DocumentWriter);
            }
        }

        /// <summary>
        /// Restored bytes pass through here before they are hashed and written. The image filter
        /// converts them to PNG; every other filter writes them as they are.
        /// </summary>
        protected virtual byte[] ConvertBinary(byte[] binaryContent)
        {
            return binaryContent;
        }

        /// <summary>
        /// Returns the top depth entries of the element stack without changing the stack. The array
        /// lists the innermost first and is padded with null when the stack is shallower. A depth
        /// of zero or less returns null. Example: a stack of Map, Topic, Image with Image on top
        /// and depth 2 gives [Image, Topic] and leaves the stack in the same order, now holding
        /// clones.
        /// </summary>
        protected X5XmlElement[] PeekElements(int depth)
        {
            X5XmlElement[] elements = null;
            if (depth > 0)
            {
                elements = new X5XmlElement[depth];

                int i = 0;
                for (; i < depth; i++)
                {
                    if (_elements.Count > 0)
                    {
                        elements[i] = _elements.Pop();
                    }
                    else
                    {
                        elements[i] = null;
                    }
                }

                // Walks back from the deepest entry so the outermost is pushed first and the
                // original order is restored. Null padding is not pushed.
                i = depth - 1;
                for (; i >= 0; i--)
                {
                    if (elements[i] != null)
                    {
                        _elements.Push(elements[i].Clone());
                    }
                }
            }

            return elements;
        }
    }
}
