// Stand-in for the Denali client's converter (Elnerex.Denali.Client.DenaliApplication), which is
// not part of this project. It converts between map XML and Denali XML by the global elements
// that the added schemas declare.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Elnerex.Denali.Client
{
    public class DenaliApplication
    {
        private const string CorePrefix = "c";
        private const string CoreNamespaceUri = "http://schemas.elnerex.com/Denali/Core/2005";
        private const string ModelPrefix = "m";
        private const string ModelNamespaceUri = "http://schemas.elnerex.com/Denali/Model/2005";
        private const string MapCoreNamespaceUri = "http://schemas.elnerex.com/MindManager/Core/2003";
        private const string DataLocalName = "Data";
        private const string Base64LocalName = "Base64";
        private const string IdLocalName = "Id";
        private const string OIdLocalName = "OId";

        private readonly XmlSchemaSet _schemas = new XmlSchemaSet();
        private readonly Dictionary<string, string> _prefixes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _elementNamespaces = new Dictionary<string, string>();

        public void AddSchema(byte[] schemaBytes)
        {
            using (MemoryStream schemaStream = new MemoryStream(schemaBytes))
            {
                _schemas.Add(XmlSchema.Read(schemaStream, null));
            }
        }

        /// <summary>
        /// Compiles the schemas and takes each global element's namespace and its schema's prefix.
        /// </summary>
        public void InitializeSchemas()
        {
            _schemas.Compile();
            foreach (XmlSchema schema in _schemas.Schemas())
            {
                foreach (XmlQualifiedName name in schema.Namespaces.ToArray())
                {
                    if (name.Namespace == schema.TargetNamespace)
                    {
                        _prefixes[schema.TargetNamespace] = name.Name;
                    }
                }
            }
            foreach (XmlQualifiedName name in _schemas.GlobalElements.Names)
            {
                _elementNamespaces[name.Name] = name.Namespace;
            }
        }

        public void GetDenaliXmlFromMindManagerXml(IXPathNavigable mindManagerXml, XmlWriter writer)
        {
            WriteNode(mindManagerXml.CreateNavigator(), writer, true, false);
        }

        public void GetMindManagerXmlFromDenaliXml(IXPathNavigable denaliXml, XmlWriter writer, bool stripDenaliOnlyProperties)
        {
            WriteNode(denaliXml.CreateNavigator(), writer, false, stripDenaliOnlyProperties);
        }

        private void WriteNode(XPathNavigator node, XmlWriter writer, bool toDenali, bool strip)
        {
            switch (node.NodeType)
            {
                case XPathNodeType.Root:
                    WriteChildren(node, writer, toDenali, strip);
                    break;
                case XPathNodeType.Element:
                    WriteElement(node, writer, toDenali, strip);
                    break;
                case XPathNodeType.Text:
                    writer.WriteString(node.Value);
                    break;
                case XPathNodeType.Whitespace:
                case XPathNodeType.SignificantWhitespace:
                    writer.WriteWhitespace(node.Value);
                    break;
                case XPathNodeType.Comment:
                    writer.WriteComment(node.Value);
                    break;
                case XPathNodeType.ProcessingInstruction:
                    writer.WriteProcessingInstruction(node.LocalName, node.Value);
                    break;
            }
        }

        private void WriteChildren(XPathNavigator node, XmlWriter writer, bool toDenali, bool strip)
        {
            XPathNavigator child = node.Clone();
            if (child.MoveToFirstChild())
            {
                do
                {
                    WriteNode(child, writer, toDenali, strip);
                } while (child.MoveToNext());
            }
        }

        private void WriteElement(XPathNavigator node, XmlWriter writer, bool toDenali, bool strip)
        {
            string prefix = node.Prefix;
            string localName = node.LocalName;
            string namespaceUri = node.NamespaceURI;
            string declaredNamespaceUri;
            bool isDeclared = _elementNamespaces.TryGetValue(localName, out declaredNamespaceUri);
            if (toDenali && namespaceUri == MapCoreNamespaceUri && localName == Base64LocalName)
            {
                prefix = CorePrefix;
                localName = DataLocalName;
                namespaceUri = CoreNamespaceUri;
            }
            else if (toDenali && isDeclared && declaredNamespaceUri == namespaceUri)
            {
                prefix = CorePrefix;
                namespaceUri = CoreNamespaceUri;
            }
            else if (!toDenali && namespaceUri == CoreNamespaceUri && localName == DataLocalName)
            {
                prefix = _prefixes[MapCoreNamespaceUri];
                localName = Base64LocalName;
                namespaceUri = MapCoreNamespaceUri;
            }
            else if (!toDenali && namespaceUri == CoreNamespaceUri && isDeclared)
            {
                prefix = _prefixes[declaredNamespaceUri];
                namespaceUri = declaredNamespaceUri;
            }
            else if (!toDenali && namespaceUri == CoreNamespaceUri && strip)
            {
                // A core element that no schema declares exists only in Denali.
                return;
            }

            writer.WriteStartElement(prefix, localName, namespaceUri);
            XPathNavigator attribute = node.Clone();
            if (attribute.MoveToFirstAttribute())
            {
                do
                {
                    WriteAttribute(attribute, writer, toDenali, strip);
                } while (attribute.MoveToNextAttribute());
            }
            WriteChildren(node, writer, toDenali, strip);
            writer.WriteEndElement();
        }

        private void WriteAttribute(XPathNavigator attribute, XmlWriter writer, bool toDenali, bool strip)
        {
            if (toDenali && attribute.NamespaceURI.Length == 0 && attribute.LocalName == OIdLocalName)
            {
                writer.WriteAttributeString(ModelPrefix, IdLocalName, ModelNamespaceUri, attribute.Value);
            }
            else if (!toDenali && attribute.NamespaceURI == ModelNamespaceUri && attribute.LocalName == IdLocalName)
            {
                writer.WriteAttributeString(OIdLocalName, attribute.Value);
            }
            else if (toDenali || !strip || attribute.NamespaceURI != ModelNamespaceUri)
            {
                writer.WriteAttributeString(attribute.Prefix, attribute.LocalName, attribute.NamespaceURI, attribute.Value);
            }
        }
    }
}
