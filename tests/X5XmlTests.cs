/*
 * Converts map XML and Denali XML through X5XmlReader and X5XmlWriter and inspects the output as
 * XDocument. Maps are built as strings with the ap and cor prefixes. Write runs a WriteTo method
 * into a StringBuilder and parses the fragment, so each output must still have a single root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Elnerex.Denali.X5Support;
using Xunit;

namespace Elnerex.Tests
{
    public class X5XmlTests
    {
        private static readonly XNamespace Ap = "http://schemas.elnerex.com/MindManager/Application/2003";
        private static readonly XNamespace Cor = "http://schemas.elnerex.com/MindManager/Core/2003";
        private static readonly XNamespace C = "http://schemas.elnerex.com/Denali/Core/2005";
        private static readonly XNamespace M = "http://schemas.elnerex.com/Denali/Model/2005";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Guid(byte[]) needs exactly 16 bytes, so this value must decode to 16 for GetMapId to
        /// succeed.
        /// </summary>
        private const string MapId = "AAECAwQFBgcICQoLDA0ODw==";
        /// <summary>
        /// Image bytes that the PNG test expects SkiaSharp to decode and re-encode.
        /// </summary>
        private static readonly byte[] Bmp = Convert.FromBase64String(
            "Qk1GAAAAAAAAADYAAAAoAAAAAgAAAAIAAAABABgAAAAAABAAAAATCwAAEwsAAAAAAAAAAAAAAAD/AAD/AAAAAP8AAP8AAA==");

        private static Stream ToStream(string xml)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(xml));
        }

        private static string MapXml(string mapAttributes, string content)
        {
            // mapAttributes is spliced raw into the start tag, so callers pass full attribute text
            // such as an OId or an extra xmlns declaration.
            return "<ap:Map xmlns:ap='" + Ap + "' xmlns:cor='" + Cor + "' " + mapAttributes + ">" + content + "</ap:Map>";
        }

        private static XDocument Write(Action<XmlWriter> writeTo)
        {
            StringBuilder output = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                writeTo(writer);
            }
            return XDocument.Parse(output.ToString());
        }

        [Fact]
        public void ReadMapRestoresArchiveEntries()
        {
            byte[] entry = Encoding.UTF8.GetBytes("hello");
            // Three cases: an mmarch URI with a matching entry, one whose entry is missing, and a
            // plain web URI that must be left alone.
            string map = MapXml("", "<ap:A><cor:Uri>mmarch://a.txt</cor:Uri></ap:A><ap:B><cor:Uri>mmarch://gone.bin</cor:Uri></ap:B>" +
                                    "<ap:L><cor:Uri>http://example.com/</cor:Uri></ap:L>");
            X5XmlReader reader = new X5XmlReader(ToStream(map), new Dictionary<string, byte[]> { { "a.txt", entry } });
            XElement root = Write(reader.WriteTo).Root;

            // The root is expected in the Denali core namespace while ap:A, ap:B and ap:L keep
            // theirs, and each URI's replacement is looked up under C.
            Assert.Equal(C + "Map", root.Name);
            XElement data = root.Element(Ap + "A").Element(C + "Data");
            Assert.Equal(entry, Convert.FromBase64String(data.Value));
            // m:Hash must equal CalculateHash of the same bytes that the base64 text holds.
            Assert.Equal(entry.CalculateHash(), (string)data.Attribute(M + "Hash"));
            XElement missing = root.Element(Ap + "B").Element(C + "Data");
            // A missing entry is written as xsi:nil='true' with empty content, and the conversion
            // goes on.
            Assert.Equal("true", (string)missing.Attribute(Xsi + "nil"));
            Assert.Equal("", missing.Value);
            // A non-archive URI survives as a Uri element, only moved into the core namespace.
            Assert.Equal("http://example.com/", root.Element(Ap + "L").Element(C + "Uri").Value);
        }

        [Fact]
        public void ReadMapConvertsImagesToPngAndLeavesOtherBytes()
        {
            byte[] text = Encoding.UTF8.GetBytes("not an image");
            // The .txt entry is not an image and must come back byte for byte.
            string map = MapXml("", "<ap:Topic><ap:Image><ap:ImageData><cor:Uri>mmarch://a.bmp</cor:Uri></ap:ImageData></ap:Image></ap:Topic>" +
                                    "<ap:BackgroundImageData><cor:Uri>mmarch://b.txt</cor:Uri></ap:BackgroundImageData>");
            Dictionary<string, byte[]> binaries = new Dictionary<string, byte[]> { { "a.bmp", Bmp }, { "b.txt", text } };
            // The third argument true turns on conversion to PNG, as --png does in the example
            // program.
            XElement root = Write(new X5XmlReader(ToStream(map), binaries, true).WriteTo).Root;

            XElement image = root.Element(C + "Topic").Element(C + "Image").Element(C + "ImageData").Element(C + "Data");
            byte[] png = Convert.FromBase64String(image.Value);
            // Every PNG file begins with 0x89 followed by the letters PNG, so this shows the
            // payload was re-encoded.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // The hash is taken over the PNG bytes, not over the original image bytes.
            Assert.Equal(png.CalculateHash(), (string)image.Attribute(M + "Hash"));
            XElement background = root.Element(C + "BackgroundImageData").Element(C + "Data");
            // DenaliDocumentImageFilter returns bytes SkiaSharp cannot decode as they came, so the
            // text is unchanged.
            Assert.Equal(text, Convert.FromBase64String(background.Value));
        }

        [Fact]
        public void GetMapIdReadsTheMapOIdOrThrows()
        {
            // OId on the root map element is the source of both forms of the Id.
            X5XmlReader reader = new X5XmlReader(ToStream(MapXml("OId='" + MapId + "'", "")));
            Assert.Equal(MapId, reader.GetBase64MapId());
            Assert.Equal(new Guid(Convert.FromBase64String(MapId)), reader.GetMapId());

            // A map with no OId attribute makes GetMapId throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new X5XmlReader(ToStream(MapXml("", ""))).GetMapId());

            // A failed conversion is not cached: the Id is not read from the half-converted map.
            X5XmlReader failing = new X5XmlReader(ToStream(MapXml("xmlns:m='" + M + "' OId='" + MapId + "'", "<ap:Topic OId='a' m:Id='b'/>")));
            Assert.Throws<XmlException>(() => failing.GetBase64MapId());
            Assert.Throws<XmlException>(() => failing.GetBase64MapId());
        }

        private static string DenaliXml()
        {
            // Holds an m:Id to become OId, an extra model attribute m:Extra, a Data payload
            // carrying m:Hash, and a DenaliOnly element that should survive only when nothing is
            // stripped.
            return "<c:Map xmlns:c='" + C + "' xmlns:m='" + M + "' m:Id='" + MapId + "' m:Extra='1'>" +
                   "<c:Topic><c:Data m:Hash='X'>aGVsbG8=</c:Data></c:Topic><c:DenaliOnly><c:Topic/></c:DenaliOnly></c:Map>";
        }

        [Fact]
        public void WriteMapKeepsOrStripsDenaliOnlyProperties()
        {
            // false keeps Denali-only properties: m:Hash stays on the restored cor:Base64 and
            // DenaliOnly stays in the Denali namespace.
            XElement root = Write(new X5XmlWriter(ToStream(DenaliXml()), false).WriteTo).Root;
            Assert.Equal(Ap + "Map", root.Name);
            Assert.Equal(MapId, (string)root.Attribute("OId"));
            XElement base64 = root.Element(Ap + "Topic").Element(Cor + "Base64");
            Assert.Equal("aGVsbG8=", base64.Value);
            Assert.Equal("X", (string)base64.Attribute(M + "Hash"));
            Assert.NotNull(root.Element(C + "DenaliOnly"));

            // true drops m:Extra and m:Hash and removes DenaliOnly with its nested Topic, while
            // m:Id still becomes OId.
            XElement stripped = Write(new X5XmlWriter(ToStream(DenaliXml()), true).WriteTo).Root;
            Assert.Null(stripped.Attribute(M + "Extra"));
            Assert.Null(stripped.Element(Ap + "Topic").Element(Cor + "Base64").Attribute(M + "Hash"));
            Assert.Null(stripped.Element(C + "DenaliOnly"));
            Assert.Equal(MapId, (string)stripped.Attribute("OId"));

            // A failed conversion is not cached: a second write fails the same way and writes nothing.
            X5XmlWriter failing = new X5XmlWriter(new XPathDocument(ToStream(
                "<c:Map xmlns:c='" + C + "' xmlns:m='" + M + "' m:Id='" + MapId + "'><c:Topic m:Id='a' OId='b'/></c:Map>")));
            // Here m:Id and OId on the same c:Topic both become OId, a duplicate attribute that
            // XmlWriter rejects, and each pass uses fresh output.
            for (int pass = 0; pass < 2; pass++)
            {
                StringBuilder output = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(output))
                {
                    Assert.Throws<XmlException>(() => failing.WriteTo(writer));
                }
                Assert.Equal("", output.ToString());
            }
        }

        [Fact]
        public void WriteMapMovesPayloadsOutAndRestoresThem()
        {
            Dictionary<string, byte[]> binaries = new Dictionary<string, byte[]>();
            // The writer gets an empty dictionary and is expected to put the one c:Data payload in
            // it, while the output still carries the same bytes as base64.
            XElement root = Write(new X5XmlWriter(ToStream(DenaliXml()), binaries, true).WriteTo).Root;

            // Assert.Single also proves exactly one entry was added; its key is not checked.
            byte[] payload = Assert.Single(binaries).Value;
            Assert.Equal("hello", Encoding.UTF8.GetString(payload));
            Assert.Equal(payload, Convert.FromBase64String(root.Element(Ap + "Topic").Element(Cor + "Base64").Value));
        }

        [Fact]
        public void CalculateHashIsUpperCaseSha256Hex()
        {
            // The expected value is the SHA-256 of "hello" in upper-case hex, 64 characters for 32
            // bytes.
            Assert.Equal("2CF24DBA5FB0A30E26E83B2AC5B9E29E1B161E5C1FA7425E73043362938B9824",
                         Encoding.UTF8.GetBytes("hello").CalculateHash());
        }
    }
}
