using System.Collections.Generic;
using System.IO;
using System.Xml;
using SkiaSharp;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// This filter copies one buffered image element. Each Data payload in it is restored as PNG,
    /// and its hash is that of the PNG bytes.
    /// </summary>
    internal class DenaliDocumentImageFilter : DenaliDocumentWriterFilter
    {
        private const int PngQuality = 100;

        public DenaliDocumentImageFilter(Stream imageStream, XmlWriter writer, Dictionary<string, byte[]> binaries)
            : base(XmlReader.Create(imageStream, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }),
                   writer, binaries, false)
        {
        }

        /// <summary>
        /// Bytes that SkiaSharp cannot decode as an image are returned unconverted.
        /// </summary>
        protected override byte[] ConvertBinary(byte[] binaryContent)
        {
            using (SKData imageData = SKData.CreateCopy(binaryContent))
            using (SKCodec codec = SKCodec.Create(imageData))
            {
                if (codec == null)
                {
                    return binaryContent;
                }
                using (SKBitmap bitmap = SKBitmap.Decode(codec))
                using (SKData pngData = bitmap.Encode(SKEncodedImageFormat.Png, PngQuality))
                {
                    return pngData.ToArray();
                }
            }
        }
    }
}
