/*
 * Converts a map document stream into core-namespace XML once per instance, on first use.
 * MapDocumentReaderFilter first rewrites binary Uri references into base64 keys. The result is
 * loaded into an XPathDocument, converted through GetDenaliXmlFromMindManagerXml, and the output
 * is cached in a memory stream. WriteTo replays that cache through DenaliDocumentWriterFilter,
 * which restores the stored bytes in place of the keys, while GetBase64MapId scans it for the Map
 * element's Id attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// Provides the means to read and write map XML converting it between Denali the Denali XML and the MindManager X5 XML.
    /// </summary>
    public class X5XmlReader : X5XmlUtility, IDisposable
    {
        private static string MapLocalName = "Map";
        private static string IdLocalName = "Id";
        private static string DenaliCoreNamespaceUri = "http://schemas.elnerex.com/Denali/Core/2005";
        private static string DenaliModelNamespaceUri = "http://schemas.elnerex.com/Denali/Model/2005";
        private static string EmptyXmlMessage = "Transformed XML content is empty.";
        private static string MapIdNotFoundMessage = "Map ID not found.";

        /// <summary>
        /// Cached once found. Null means it has not been found yet.
        /// </summary>
        private string _base64MapId;
        /// <summary>
        /// Converted output. It stays null until PrepareDenaliDocumentStream first succeeds and is
        /// then shared by WriteTo and GetBase64MapId.
        /// </summary>
        private MemoryStream _denaliDocumentStream;
        /// <summary>
        /// Read only by the first successful conversion. Later calls reuse the cached result.
        /// </summary>
        private readonly Stream _mapDocumentStream;
        /// <summary>
        /// May be null. Then every binary Uri becomes a nil Base64 element and no bytes are
        /// restored on output.
        /// </summary>
        private readonly Dictionary<string, byte[]> _binaries;
        private readonly bool _isConvertImageToPng;

        public X5XmlReader( Stream mapDocumentStream )
            : this( mapDocumentStream, null, false )
        { }

        public X5XmlReader( Stream mapDocumentStream, bool isConvertImageToPng )
            : this(mapDocumentStream, null, isConvertImageToPng)
        { }

        public X5XmlReader( Stream mapDocumentStream, Dictionary<string, byte[]> binaries )
            : this( mapDocumentStream, binaries, false )
        { }

        public X5XmlReader( Stream mapDocumentStream, Dictionary<string, byte[]> binaries, bool isConvertImageToPng )
        {
            _mapDocumentStream = mapDocumentStream;
            _binaries = binaries;
            _isConvertImageToPng = isConvertImageToPng;
        }

        public void Dispose()
        {
            if( _denaliDocumentStream != null )
            {
                _denaliDocumentStream.Dispose();
                _denaliDocumentStream = null;
            }
        }

        public void WriteTo(XmlWriter writer)
        {
            PrepareDenaliDocumentStream();
            XmlReaderSettings denaliReaderSettings = new XmlReaderSettings();
            // Fragment conformance matches the settings the converted output was written with.
            denaliReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
            denaliReaderSettings.IgnoreWhitespace = false;
            // XmlReaderSettings.CloseInput defaults to false, so disposing this reader leaves the
            // cached stream open for later calls.
            using (XmlReader denaliReader = XmlReader.Create(_denaliDocumentStream, denaliReaderSettings))
            {
                DenaliDocumentWriterFilter denaliDocumentFilter = new DenaliDocumentWriterFilter(denaliReader, writer, _binaries, _isConvertImageToPng);
                denaliDocumentFilter.Filter();
            }            
        }

        public string GetBase64MapId()
        {
            if (_base64MapId == null)
            {
                PrepareDenaliDocumentStream();
                XmlReaderSettings denaliReaderSettings = new XmlReaderSettings();
                denaliReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
                denaliReaderSettings.IgnoreWhitespace = false;
                using (XmlReader denaliReader = XmlReader.Create(_denaliDocumentStream, denaliReaderSettings))
                {
                    do
                    {
                        if ((denaliReader.NodeType == XmlNodeType.Element) &&
                            (denaliReader.NamespaceURI == DenaliCoreNamespaceUri) &&
                            (denaliReader.LocalName == MapLocalName))
                        {
                            // When the reader is on an element, MoveToNextAttribute first moves to
                            // its first attribute, so every attribute is checked.
                            while (denaliReader.MoveToNextAttribute())
                            {
                                if ((denaliReader.NamespaceURI == DenaliModelNamespaceUri) &&
                                    (denaliReader.LocalName == IdLocalName))
                                {
                                    // ReadAttributeValue moves onto the attribute's value node,
                                    // whose Value is the id text.
                                    if (denaliReader.ReadAttributeValue())
                                    {
                                        _base64MapId = denaliReader.Value;
                                        break;
                                    }
                                }
                            }
                            // Only the first Map element is examined. If it has no Id, the search
                            // ends and the exception below is thrown.
                            break;
                        }
                    }
                    while (denaliReader.Read());
                }
                // Nothing is cached on failure, so a later call scans again.
                if (_base64MapId == null)
                {
                    throw new InvalidDataException(MapIdNotFoundMessage);
                }
            }
            return _base64MapId;
        }

        public Guid GetMapId()
        {
            // The id text must decode to 16 bytes, as the Guid constructor requires; otherwise the
            // constructor throws.
            return new Guid(Convert.FromBase64String(GetBase64MapId()));
        }

        /// <summary>
        /// The conversion runs once. Later calls only rewind the stream. An empty or failed result
        /// throws, and nothing is cached in that case.
        /// </summary>
        private void PrepareDenaliDocumentStream()
        {
            if (_denaliDocumentStream == null)
            {
                GetDenaliDocument(out MemoryStream denaliDocumentStream);
                // The conversion writer has been disposed and flushed by now, so Length reflects
                // all output.
                if (denaliDocumentStream.Length <= 0)
                {
                    throw new InvalidDataException(EmptyXmlMessage);
                }
                _denaliDocumentStream = denaliDocumentStream;
            }
            _denaliDocumentStream.Seek(0, SeekOrigin.Begin);
        }

        private void GetDenaliDocument(out MemoryStream denaliDocumentStream)
        {
            // This intermediate buffer is disposed on return. TransformMapDocument has fully
            // loaded it into an XPathDocument by then.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings memoryStreamWriterSettings = new XmlWriterSettings();
                memoryStreamWriterSettings.Encoding = System.Text.Encoding.UTF8;
                XmlReaderSettings mapReaderSettings = new XmlReaderSettings();
                mapReaderSettings.IgnoreWhitespace = false;
                using (XmlReader mapReader = XmlReader.Create(_mapDocumentStream, mapReaderSettings))
                using (XmlWriter memoryStreamWriter = XmlWriter.Create(memoryStream, memoryStreamWriterSettings))
                {
                    MapDocumentReaderFilter mapDocumentFilter = new MapDocumentReaderFilter(mapReader, memoryStreamWriter, _binaries);
                    mapDocumentFilter.Filter();
                }
                // Rewinds to the start of the filtered map XML, which the writer's disposal has
                // flushed.
                memoryStream.Seek(0, SeekOrigin.Begin);
                TransformMapDocument(memoryStream, out denaliDocumentStream);
            }
        }

        private void TransformMapDocument(Stream mapDocumentStream, out MemoryStream denaliDocumentStream)
        {
            // Created outside the using so it outlives this method. Disposing the writer flushes
            // into the stream without closing it.
            denaliDocumentStream = new MemoryStream();
            XmlWriterSettings denaliOutputSettings = new XmlWriterSettings();
            denaliOutputSettings.ConformanceLevel = ConformanceLevel.Fragment;
            denaliOutputSettings.Encoding = System.Text.Encoding.UTF8;
            using (XmlWriter denaliOutputWriter = XmlWriter.Create(denaliDocumentStream, denaliOutputSettings))
            {
                GetDenaliXmlFromMindManagerXml(new XPathDocument(mapDocumentStream), denaliOutputWriter);
            }
        }
    }
}
