using System.Xml;
using System.Xml.XPath;
using Elnerex.Denali.Client;

namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// Provides the means to read and write map XML converting it between Denali the Denali XML and the MindManager X5 XML.
    /// </summary>
    public abstract class X5XmlUtility
    {
        /// <summary>
        /// Each instance owns its own converter, so the schemas are loaded once per reader or
        /// writer rather than shared between them.
        /// </summary>
        private readonly DenaliApplication _denaliApplication = new DenaliApplication();

        /// <summary>
        /// Initializes a new instance of the <see cref="X5XmlUtility" /> class.
        /// </summary>
        public X5XmlUtility()
        {
            MapSchema mapSchema = new MapSchema();

            // All four schemas are added before InitializeSchemas is called. Adding a schema after
            // that call is not part of the sequence shown here.
            _denaliApplication.AddSchema(mapSchema.MindManagerCoreSchemaBytes);
            _denaliApplication.AddSchema(mapSchema.MindManagerDeltaSchemaBytes);
            _denaliApplication.AddSchema(mapSchema.MindManagerPrimitiveSchemaBytes);
            _denaliApplication.AddSchema(mapSchema.MindManagerApplicationSchemaBytes);
            _denaliApplication.InitializeSchemas();
        }

        /// <summary>
        /// Converts MindManager X5 XML into Denali XML.
        /// </summary>
        /// <param name="mindManagerXml">Document containing the MindManager X5 XML content to convert.</param>
        /// <param name="writer">XmlWriter to write the Denali XML cotent to.</param>
        protected void GetDenaliXmlFromMindManagerXml(IXPathNavigable mindManagerXml, XmlWriter writer)
        {
            // The converted output goes straight to the caller's writer. The writer's settings,
            // such as fragment conformance, decide whether a result with no single root can be
            // written.
            _denaliApplication.GetDenaliXmlFromMindManagerXml(mindManagerXml, writer);
        }

        /// <summary>
        /// Converts Denali XML into MindManager X5 XML.
        /// </summary>
        /// <param name="denaliXml">Document containing the Denali XML cotent to convert.</param>
        /// <param name="writer">XmlWriter to write the MindManager X5 XML content to.</param>
        /// <param name="stripDenaliOnlyProperties">If true, denali-only properties are stripped from the document.</param>
        protected void GetMindManagerXmlFromDenaliXml(IXPathNavigable denaliXml, XmlWriter writer, bool stripDenaliOnlyProperties)
        {
            // When stripDenaliOnlyProperties is true, properties that exist only in the Denali
            // model are dropped from the output. When it is false they are passed to the converter
            // as they are.
            _denaliApplication.GetMindManagerXmlFromDenaliXml(denaliXml, writer, stripDenaliOnlyProperties);
        }
    }
}
