/*
 * Converts a core-namespace document, given as a stream or an IXPathNavigable, into map-format
 * XML. On first use DenaliDocumentReaderFilter moves each Data payload into the binaries
 * dictionary and replaces it with a base64 key. The filtered XML is then loaded into an
 * XPathDocument and converted through GetMindManagerXmlFromDenaliXml, and the result is cached in
 * a memory stream. WriteTo replays the cache through MapDocumentWriterFilter into the caller's
 * writer and passes it the same dictionary.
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
    public class X5XmlWriter : X5XmlUtility, IDisposable
    {
        private static string EmptyMapContentMessage = "Transformed map content is empty.";

        /// <summary>
        /// Converted output. It stays null until the first successful PrepareMapDocumentStream and
        /// is rewound for each WriteTo.
        /// </summary>
        private MemoryStream _mapDocumentStream;
        /// <summary>
        /// The public constructors set at most one of this field and the navigable source.
        /// GetDenaliDocumentReader prefers this stream when both are set.
        /// </summary>
        private readonly Stream _denaliDocumentStream;
        private readonly IXPathNavigable _denaliXPathNavigableDocument;
        /// <summary>
        /// Filled by DenaliDocumentReaderFilter during conversion and passed on to the output
        /// filter. When it is null, Data payloads stay inline.
        /// </summary>
        private readonly Dictionary<string, byte[]> _binaries;
        private readonly bool _stripDenaliOnlyProperties;

        public X5XmlWriter(IXPathNavigable denaliXPathNavigableDocument)
            : this(null, denaliXPathNavigableDocument, null, false)
        { }

        public X5XmlWriter(Stream denaliDocumentStream)
            : this(denaliDocumentStream, null, null, false)
        { }

        public X5XmlWriter(IXPathNavigable denaliXPathNavigableDocument, bool stripDenaliOnlyProperties)
            : this(null, denaliXPathNavigableDocument, null, stripDenaliOnlyProperties)
        { }

        public X5XmlWriter(Stream denaliDocumentStream, bool stripDenaliOnlyProperties)
            : this(denaliDocumentStream, null, null, stripDenaliOnlyProperties)
        { }

        /// <summary>
        /// Only the internal constructors accept a dictionary, so instances built through the
        /// public ones never extract payloads.
        /// </summary>
        internal X5XmlWriter(Stream denaliDocumentStream, Dictionary<string, byte[]> binaries, bool stripDenaliOnlyProperties)
            : this(denaliDocumentStream, null, binaries, stripDenaliOnlyProperties)
        { }

        internal X5XmlWriter(IXPathNavigable denaliXPathNavigableDocument, Dictionary<string, byte[]> binaries, bool stripDenaliOnlyProperties)
            : this(null, denaliXPathNavigableDocument, binaries, stripDenaliOnlyProperties)
        { }

        private X5XmlWriter(Stream denaliDocumentStream, IXPathNavigable denaliXPathNavigableDocument, Dictionary<string, byte[]> binaries, bool stripDenaliOnlyProperties)
        {
            _denaliDocumentStream = denaliDocumentStream;
            _denaliXPathNavigableDocument = denaliXPathNavigableDocument;
            _binaries = binaries;
            _stripDenaliOnlyProperties = stripDenaliOnlyProperties;
        }

        public void Dispose()
        {
            if (_mapDocumentStream != null)
            {
                _mapDocumentStream.Dispose();
                _mapDocumentStream = null;
            }
        }

        public void WriteTo(XmlWriter writer)
        {
            PrepareMapDocumentStream();
            XmlReaderSettings mapReaderSettings = new XmlReaderSettings();
            mapReaderSettings.IgnoreWhitespace = false;
            using (XmlReader mapReader = XmlReader.Create(_mapDocumentStream, mapReaderSettings))
            {
                MapDocumentWriterFilter mapDocumentFilter = new MapDocumentWriterFilter(mapReader, writer, _binaries);
                mapDocumentFilter.Filter();
            }
        }

        private void PrepareMapDocumentStream()
        {
            if (_mapDocumentStream == null)
            {
                // The conversion runs only once per instance. An empty or failed result throws
                // and nothing is cached.
                GetMapDocument(out MemoryStream mapDocumentStream);
                if (mapDocumentStream.Length <= 0)
                {
                    throw new InvalidDataException(EmptyMapContentMessage);
                }
                _mapDocumentStream = mapDocumentStream;
            }
            // Each WriteTo starts from the beginning of the cached output.
            _mapDocumentStream.Seek(0, SeekOrigin.Begin);
        }

        private void GetMapDocument(out MemoryStream mapDocumentStream)
        {
            // Holds the filtered core-namespace XML only until it has been loaded for the
            // conversion.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Setup memoryStreamWriter to write to the memory stream.
                XmlWriterSettings memoryStreamWriterSettings = new XmlWriterSettings();
                memoryStreamWriterSettings.Encoding = System.Text.Encoding.UTF8;
                using (XmlReader denaliReader = GetDenaliDocumentReader())
                using (XmlWriter memoryStreamWriter = XmlWriter.Create(memoryStream, memoryStreamWriterSettings))
                {
                    DenaliDocumentReaderFilter denaliDocumentFilter =
                        new DenaliDocumentReaderFilter(denaliReader, memoryStreamWriter, _binaries);
                    denaliDocumentFilter.Filter();
                }
                // The writer was disposed before this rewind, which flushed the filtered XML into
                // the stream.
                memoryStream.Seek(0, SeekOrigin.Begin);
                TransformDenaliDocument(memoryStream, out mapDocumentStream);
            }
        }

        private void TransformDenaliDocument(Stream denaliDocumentStream, out MemoryStream mapDocumentStream)
        {
            // Stays open after the writer is disposed, because CloseOutput defaults to false, so
            // the caller can read it.
            mapDocumentStream = new MemoryStream();
            XmlWriterSettings mapOutputWriterSettings = new XmlWriterSettings();
            using (XmlWriter mapOutputWriter = XmlWriter.Create(mapDocumentStream, mapOutputWriterSettings))
            {
                XmlReaderSettings denaliReaderSettings = new XmlReaderSettings();
                denaliReaderSettings.IgnoreWhitespace = false;
                XmlReader denaliXmlReader = XmlReader.Create(denaliDocumentStream, denaliReaderSettings);
                // XmlSpace.Preserve keeps whitespace nodes, which matches IgnoreWhitespace being
                // false on the reader.
                XPathDocument xPathDocument = new XPathDocument(denaliXmlReader, XmlSpace.Preserve);
                GetMindManagerXmlFromDenaliXml(xPathDocument, mapOutputWriter, _stripDenaliOnlyProperties);
            }
        }

        /// <summary>
        /// Prefers the stream source and returns null when neither source was given.
        /// </summary>
        private XmlReader GetDenaliDocumentReader()
        {
            XmlReader denaliReader = null;
            if (_denaliDocumentStream != null)
            {
                XmlReaderSettings denaliReaderSettings = new XmlReaderSettings();
                denaliReaderSettings.IgnoreWhitespace = false;
                denaliReader = XmlReader.Create(_denaliDocumentStream, denaliReaderSettings);
            }
            else if (_denaliXPathNavigableDocument != null)
            {
                // ReadSubtree's reader starts before the navigator's current node, so the filter's
                // first pass writes nothing and Read then moves onto that node.
                denaliReader = _denaliXPathNavigableDocument.CreateNavigator().ReadSubtree();
            }
            return denaliReader;
        }
    }
}
