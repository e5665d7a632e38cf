/*
 * Reads each of four XML schemas from the assembly's embedded resources and returns it as bytes
 * after passing it through MapSchemaWriterFilter. Nothing is cached: every property read opens the
 * resource again, filters it and builds a new array.
 */
using System.IO;
using System.Xml;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// This holds the four map schemas embedded in the assembly, each with its documentation
    /// removed by the schema filter.
    /// </summary>
    internal class MapSchema
    {
        /// <summary>
        /// The {0} slot takes Core, Delta, Primitive or Application, giving resource names such as
        /// Elnerex.Denali.X5Support.Schemas.Core.xsd.
        /// </summary>
        private static string SchemaResourceFormat = "Elnerex.Denali.X5Support.Schemas.{0}.xsd";

        public byte[] MindManagerCoreSchemaBytes
        {
            get { return GetSchemaBytes("Core"); }
        }

        public byte[] MindManagerDeltaSchemaBytes
        {
            get { return GetSchemaBytes("Delta"); }
        }

        public byte[] MindManagerPrimitiveSchemaBytes
        {
            get { return GetSchemaBytes("Primitive"); }
        }

        public byte[] MindManagerApplicationSchemaBytes
        {
            get { return GetSchemaBytes("Application"); }
        }

        private static byte[] GetSchemaBytes(string schemaName)
        {
            using (Stream schemaStream = typeof(MapSchema).Assembly.GetManifestResourceStream(string.Format(SchemaResourceFormat, schemaName)))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlReader reader = XmlReader.Create(schemaStream))
                using (XmlWriter writer = XmlWriter.Create(memoryStream))
                {
                    // The inner using disposes the writer before ToArray, which flushes everything
                    // the filter wrote; reading memoryStream inside that block could return
                    // incomplete XML.
                    new MapSchemaWriterFilter(reader, writer).Filter();
                }
                return memoryStream.ToArray();
            }
        }
    }
}
