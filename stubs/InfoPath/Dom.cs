// Stand-in for the MSXML DOM that InfoPath hands to form code: the members the forms call,
// with MSXML's semantics, handed on to System.Xml.
namespace Microsoft.Office.Interop.InfoPath.SemiTrust
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Xml;

    public interface IXMLDOMNode
    {
        string text { get; set; }
        string xml { get; }
        string nodeName { get; }
        IXMLDOMNode firstChild { get; }
        IXMLDOMNamedNodeMap attributes { get; }
        bool hasChildNodes();
        IXMLDOMNode selectSingleNode(string xpath);
        IXMLDOMNodeList selectNodes(string xpath);
    }

    public interface IXMLDOMElement : IXMLDOMNode
    {
    }

    public interface IXMLDOMNodeList : IEnumerable
    {
        int length { get; }
        IXMLDOMNode this[int index] { get; }
    }

    public interface IXMLDOMNamedNodeMap
    {
        int length { get; }
        IXMLDOMNode this[int index] { get; }
        IXMLDOMNode getNamedItem(string name);
    }

    public interface IXMLDOMDocument : IXMLDOMNode
    {
        IXMLDOMElement documentElement { get; }
        bool validateOnParse { get; set; }
        bool preserveWhiteSpace { get; set; }
        bool loadXML(string xml);
    }

    public interface IXMLDOMDocument2 : IXMLDOMDocument
    {
        void setProperty(string name, object value);
    }

    public interface IXMLDOMDocument3 : IXMLDOMDocument2
    {
    }

    public class DOMNode : IXMLDOMElement
    {
        internal readonly XmlNode Node;
        private readonly DOMDocument owner;

        internal DOMNode(XmlNode node, DOMDocument owner)
        {
            Node = node;
            this.owner = owner;
        }

        internal DOMDocument Owner { get { return owner ?? (DOMDocument)this; } }

        internal static IXMLDOMNode Wrap(XmlNode node, DOMDocument owner)
        {
            return node == null ? null : new DOMNode(node, owner);
        }

        public string text
        {
            get { return Node.InnerText; }
            set
            {
                if (Node is XmlAttribute) Node.Value = value;
                else Node.InnerText = value;
            }
        }

        public string xml { get { return Node.OuterXml; } }

        public string nodeName { get { return Node.Name; } }

        public IXMLDOMNode firstChild { get { return Wrap(Node.FirstChild, Owner); } }

        public IXMLDOMNamedNodeMap attributes { get { return Node.Attributes == null ? null : new NamedNodeMap(Node.Attributes, Owner); } }

        public bool hasChildNodes()
        {
            return Node.HasChildNodes;
        }

        public IXMLDOMNode selectSingleNode(string xpath)
        {
            return Wrap(Node.SelectSingleNode(xpath, Owner.Namespaces), Owner);
        }

        public IXMLDOMNodeList selectNodes(string xpath)
        {
            List<IXMLDOMNode> nodes = new List<IXMLDOMNode>();
            foreach (XmlNode node in Node.SelectNodes(xpath, Owner.Namespaces))
            {
                nodes.Add(Wrap(node, Owner));
            }
            return new NodeList(nodes);
        }
    }

    public class DOMDocument : DOMNode, IXMLDOMDocument3
    {
        internal XmlNamespaceManager Namespaces;

        public DOMDocument() : this(new XmlDocument())
        {
        }

        internal DOMDocument(XmlDocument document) : base(document, null)
        {
            Namespaces = new XmlNamespaceManager(document.NameTable);
        }

        internal XmlDocument Document { get { return (XmlDocument)Node; } }

        /// <summary>
        /// With no root element this still returns a wrapper around null, whose members then throw,
        /// whereas MSXML gives null.
        /// </summary>
        public IXMLDOMElement documentElement { get { return (IXMLDOMElement)new DOMNode(Document.DocumentElement, this); } }

        /// <summary>
        /// The flag is only stored and loadXML never validates, whereas MSXML validates against the
        /// document's DTD or schema on load when it is true.
        /// </summary>
        public bool validateOnParse { get; set; }

        public bool preserveWhiteSpace
        {
            get { return Document.PreserveWhitespace; }
            set { Document.PreserveWhitespace = value; }
        }

        public bool loadXML(string xml)
        {
            try
            {
                Document.LoadXml(xml);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>Binds the prefixes of "xmlns:p=\"uri\" ..." for every XPath on this document.</summary>
        public void setProperty(string name, object value)
        {
            // Any other property name is silently ignored, whereas MSXML acts on names such as
            // SelectionLanguage.
            if (name != "SelectionNamespaces") return;
            Namespaces = new XmlNamespaceManager(Document.NameTable);
            foreach (Match m in Regex.Matches((string)value, "xmlns:([\\w.-]+)=\"([^\"]*)\""))
            {
                Namespaces.AddNamespace(m.Groups[1].Value, m.Groups[2].Value);
            }
        }
    }

    internal class NodeList : IXMLDOMNodeList
    {
        private readonly List<IXMLDOMNode> nodes;

        internal NodeList(List<IXMLDOMNode> nodes)
        {
            this.nodes = nodes;
        }

        public int length { get { return nodes.Count; } }

        public IXMLDOMNode this[int index] { get { return nodes[index]; } }

        public IEnumerator GetEnumerator()
        {
            return nodes.GetEnumerator();
        }
    }

    internal class NamedNodeMap : IXMLDOMNamedNodeMap
    {
        private readonly XmlAttributeCollection attributes;
        private readonly DOMDocument owner;

        internal NamedNodeMap(XmlAttributeCollection attributes, DOMDocument owner)
        {
            this.attributes = attributes;
            this.owner = owner;
        }

        public int length { get { return attributes.Count; } }

        public IXMLDOMNode this[int index] { get { return DOMNode.Wrap(attributes[index], owner); } }

        public IXMLDOMNode getNamedItem(string name)
        {
            return DOMNode.Wrap(attributes.GetNamedItem(name), owner);
        }
    }
}
