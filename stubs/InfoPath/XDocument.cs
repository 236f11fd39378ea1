// Stand-in for InfoPath 2003's managed form object model (Microsoft.Office.Interop.InfoPath.SemiTrust):
// only the members that the MT992 and Unparsed forms call, with InfoPath's behaviour.
namespace Microsoft.Office.Interop.InfoPath.SemiTrust
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    [AttributeUsage(AttributeTargets.Class)]
    public class InfoPathNamespaceAttribute : Attribute
    {
        public InfoPathNamespaceAttribute(string selectionNamespaces)
        {
            SelectionNamespaces = selectionNamespaces;
        }

        public string SelectionNamespaces { get; private set; }
    }

    public enum InfoPathEventType
    {
        OnLoad,
        OnSaveRequest,
        OnSubmitRequest
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class InfoPathEventHandlerAttribute : Attribute
    {
        public InfoPathEventType EventType { get; set; }
        public string MatchPath { get; set; }
    }

    public enum XdCertificateStatus
    {
        xdCertificateStatusError,
        xdCertificateStatusNotTrusted,
        xdCertificateStatusRevoked,
        xdCertificateStatusExpired,
        xdCertificateStatusValid
    }

    /// <summary>The InfoPath application: here it holds the user that signs, the comment that
    /// the signing dialog would take, the certificate's status and whether the dialog is declined.</summary>
    public class Application
    {
        public string UserName = Environment.UserName;
        public string SignatureComment = string.Empty;
        public XdCertificateStatus CertificateStatus = XdCertificateStatus.xdCertificateStatusValid;
        public bool DeclineSigning;
    }

    public class Solution
    {
        public string URI { get; internal set; }
    }

    public class XDocument
    {
        internal readonly Application Application;

        internal XDocument(Application application, string uri, string xml, XmlDocument manifest, string selectionNamespaces)
        {
            Application = application;
            URI = uri;
            DOMDocument dom = new DOMDocument();
            dom.loadXML(xml);
            dom.setProperty("SelectionNamespaces", selectionNamespaces);
            DOM = dom;
            Match href = Regex.Match(xml, "<\\?mso-infoPathSolution[^>]*?\\bhref=\"([^\"]*)\"");
            Solution = new Solution { URI = href.Success ? href.Groups[1].Value : string.Empty };
            DataAdapters = new DataAdaptersCollection();
            DataObjects = new DataObjectsCollection();
            SignedDataBlocks = new SignedDataBlocksCollection();

            XmlNamespaceManager xsf = new XmlNamespaceManager(manifest.NameTable);
            xsf.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            // The dataObject's initOnLoad attribute is not read and no query runs here, unlike
            // InfoPath, which queries on open the data objects marked to load.
            foreach (XmlElement dataObject in manifest.SelectNodes("//xsf:dataObject", xsf))
            {
                XmlElement operation = (XmlElement)dataObject.SelectSingleNode(".//xsf:webServiceAdapter/xsf:operation", xsf);
                XmlElement input = (XmlElement)operation.SelectSingleNode("xsf:input/*", xsf);
                DataObject data = new DataObject(input);
                DataObjects.Add(dataObject.GetAttribute("name"), data);
                DataAdapters.Add(dataObject.GetAttribute("name"), new WebServiceAdapter2(operation.OuterXml, data));
            }
            foreach (XmlElement block in manifest.SelectNodes("//xsf:signedDataBlock", xsf))
            {
                SignedDataBlocks.Add(new SignedDataBlock(this, block.GetAttribute("data"), block.GetAttribute("signatureLocation")));
            }
        }

        public string URI { get; private set; }

        public Solution Solution { get; private set; }

        public IXMLDOMDocument2 DOM { get; private set; }

        public DataAdaptersCollection DataAdapters { get; private set; }

        public DataObjectsCollection DataObjects { get; private set; }

        public SignedDataBlocksCollection SignedDataBlocks { get; private set; }

        /// <summary>The form object, which the task pane calls.</summary>
        public object Extension { get; internal set; }

        public IXMLDOMDocument CreateDOM()
        {
            return new DOMDocument();
        }

        /// <summary>InfoPath asks to save a dirty form when it closes; the host never asks.</summary>
        public void SetDirty(bool dirty)
        {
        }

        internal XmlDocument Document { get { return ((DOMDocument)DOM).Document; } }

        internal XmlNamespaceManager Namespaces { get { return ((DOMDocument)DOM).Namespaces; } }

        /// <summary>Writes the main DOM to an http location (PUT) or a file.</summary>
        internal static void Write(string location, string xml)
        {
            if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.UploadString(location, "PUT", xml);
                }
            }
            else
            {
                File.WriteAllText(location.StartsWith("file:") ? new Uri(location).LocalPath : location, xml);
            }
        }

        internal static string Read(string location)
        {
            if (location.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return client.DownloadString(location);
                }
            }
            return File.ReadAllText(location.StartsWith("file:") ? new Uri(location).LocalPath : location);
        }
    }

    /// <summary>Items by name; null for a name that has none.</summary>
    public class NamedCollection<T> where T : class
    {
        private readonly Dictionary<string, T> items = new Dictionary<string, T>();

        internal void Add(string name, T item)
        {
            items[name] = item;
        }

        public T this[string name]
        {
            get
            {
                T item;
                return items.TryGetValue(name, out item) ? item : null;
            }
        }
    }

    public class DataAdaptersCollection : NamedCollection<object>
    {
    }

    public class DataObjectsCollection : NamedCollection<DataObject>
    {
    }

    /// <summary>A secondary data source: dfs:myFields with the query's input element under
    /// dfs:queryFields, and the last response under dfs:dataFields.</summary>
    public class DataObject
    {
        internal const string Dfs = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";

        internal DataObject(XmlElement input)
        {
            DOMDocument dom = new DOMDocument();
            XmlDocument document = dom.Document;
            XmlElement myFields = document.CreateElement("dfs", "myFields", Dfs);
            document.AppendChild(myFields);
            myFields.AppendChild(document.CreateElement("dfs", "queryFields", Dfs)).AppendChild(document.ImportNode(input, true));
            myFields.AppendChild(document.CreateElement("dfs", "dataFields", Dfs));
            DOM = dom;
        }

        public IXMLDOMDocument DOM { get; private set; }

        internal XmlElement QueryFields { get { return (XmlElement)((DOMDocument)DOM).Document.DocumentElement.FirstChild; } }

        internal XmlElement DataFields { get { return (XmlElement)((DOMDocument)DOM).Document.DocumentElement.LastChild; } }
    }

    public class WebServiceAdapter2
    {
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly DataObject dataObject;

        internal WebServiceAdapter2(string operation, DataObject dataObject)
        {
            Operation = operation;
            this.dataObject = dataObject;
        }

        /// <summary>The XML of the adapter's operation element: name, soapAction, serviceUrl.</summary>
        public string Operation { get; set; }

        public IXMLDOMNode OutputLocation
        {
            get { return DOMNode.Wrap(dataObject.DataFields, (DOMDocument)dataObject.DOM); }
        }

        /// <summary>Posts the query fields' element as a SOAP 1.1 request to the operation's
        /// current serviceUrl and puts the response body's element under dfs:dataFields.</summary>
        public void Query()
        {
            XmlDocument operation = new XmlDocument();
            operation.LoadXml(Operation);
            string body = "<soap:Envelope xmlns:soap=\"" + Soap + "\"><soap:Body>"
                + dataObject.QueryFields.FirstChild.OuterXml + "</soap:Body></soap:Envelope>";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(operation.DocumentElement.GetAttribute("serviceUrl"));
            request.Method = "POST";
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.UseNagleAlgorithm = false;
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + operation.DocumentElement.GetAttribute("soapAction") + "\"");
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            XmlDocument response = new XmlDocument();
            try
            {
                using (WebResponse webResponse = request.GetResponse())
                {
                    response.Load(webResponse.GetResponseStream());
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    response.Load(stream);
                }
            }

            XmlNamespaceManager ns = new XmlNamespaceManager(response.NameTable);
            ns.AddNamespace("soap", Soap);
            XmlElement result = (XmlElement)response.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);
            if (result == null || (result.LocalName == "Fault" && result.NamespaceURI == Soap))
            {
                throw new WebException(result == null ? "The Web service returned no response." : result.InnerText);
            }

            XmlElement dataFields = dataObject.DataFields;
            dataFields.RemoveAll();
            dataFields.AppendChild(dataFields.OwnerDocument.ImportNode(result, true));
        }
    }

    public class DocReturnEvent
    {
        public DocReturnEvent(bool returnStatus)
        {
            ReturnStatus = returnStatus;
        }

        public bool ReturnStatus { get; set; }
    }

    public class SaveEvent
    {
        private readonly XDocument document;
        private readonly string saveAsTarget;

        public SaveEvent(XDocument document, string saveAsTarget)
        {
            this.document = document;
            this.saveAsTarget = saveAsTarget;
            IsSaveAs = saveAsTarget != null;
        }

        public bool IsSaveAs { get; private set; }

        public bool IsCancelled { get; set; }

        public bool ReturnStatus { get; set; }

        /// <summary>Writes the main DOM to the document's location, or to the Save As target.</summary>
        public bool PerformSaveOperation()
        {
            XDocument.Write(IsSaveAs ? saveAsTarget : document.URI, document.DOM.xml);
            return true;
        }
    }
}
