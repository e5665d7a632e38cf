namespace Elnerex.Denali.X5Support
{
    /// <summary>
    /// This is the namespace and local name of an open element on a filter's ancestor stack.
    /// </summary>
    internal class X5XmlElement
    {
        private readonly string _namespaceUri;
        private readonly string _localName;

        public X5XmlElement(string namespaceUri, string localName)
        {
            _namespaceUri = namespaceUri;
            _localName = localName;
        }

        public string NamespaceUri
        {
            get { return _namespaceUri; }
        }

        public string LocalName
        {
            get { return _localName; }
        }

        public X5XmlElement Clone()
        {
            return new X5XmlElement(_namespaceUri, _localName);
        }
    }
}
