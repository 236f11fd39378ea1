// Stand-in for the BAS site and its message-repair (MRSR) web service, which the forms' template
// came from. It serves the documents of a site folder (GET, PUT) and answers the web service's SOAP
// operations from that folder's files: settings.xml, bic.xml, history.xml and the submitted folder.
//   mono MrsrService.exe SITE_FOLDER PORT
namespace MrsrService
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public class Site
    {
        private static readonly XNamespace Mrsr = "http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly string[] HistoryFields = { "ID", "CorrelationID", "Description", "Operation", "Role", "UserName", "IsAccept", "IsError", "IssuedBy", "IssuedTo", "IsOrchestrationOp", "TimeGenerated", "Comments" };
        private static readonly string[] BicFields = { "Address", "Bic", "Branch", "Chips", "City", "Country", "Flag", "Institution", "Location", "NatId", "Subtype", "Tag", "ZipCode" };
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private readonly object historyLock = new object();

        public Site(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono MrsrService.exe SITE_FOLDER PORT");
                Environment.Exit(2);
            }
            Site site = new Site(args[0], int.Parse(args[1]));
            site.Start();
            Console.WriteLine("serving {0} on http://127.0.0.1:{1}/", site.folder, args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(Accept, null);
        }

        private void Accept(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return;
            }
            listener.BeginGetContext(Accept, null);
            Handle(context);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string text;
            try
            {
                string path = FilePath(context.Request.Url.AbsolutePath);
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                        if (!File.Exists(path))
                        {
                            response.StatusCode = 404;
                            text = "not found";
                            break;
                        }
                        text = File.ReadAllText(path);
                        break;
                    case "PUT":
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, body);
                        response.StatusCode = 201;
                        text = string.Empty;
                        break;
                    default:
                        text = Answer(body, response);
                        break;
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                text = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>Answers a SOAP 1.1 request as XResponse/XResult, or with a SOAP fault.</summary>
        private string Answer(string body, HttpListenerResponse response)
        {
            XElement result;
            string operation = "?";
            try
            {
                XElement request = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
                operation = request.Name.LocalName;
                Func<string, string> parameter = name => request.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault() ?? string.Empty;
                result = new XElement(Mrsr + (operation + "Result"), Perform(operation, parameter));
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message)))).ToString();
            }
            return new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Mrsr + (operation + "Response"), result))).ToString(SaveOptions.DisableFormatting);
        }

        private object Perform(string operation, Func<string, string> parameter)
        {
            Func<XElement> settings = () => XElement.Load(Path.Combine(folder, "settings.xml"));
            switch (operation)
            {
                case "GetUserName":
                    return (string)settings().Element("UserName");
                case "GetUnparsedInboxName":
                    return (string)settings().Element("UnparsedInboxName");
                case "GetRoleList":
                    return settings().Elements("Role").Select(r => new XElement(Mrsr + "MrsrRole",
                        new XElement(Mrsr + "Name", (string)r.Attribute("Name")), new XElement(Mrsr + "Capability", (string)r.Attribute("Capability"))));
                case "GetLTIdentifierList":
                    return settings().Elements("LTIdentifier").Select(i => new XElement(Mrsr + "string", i.Value));
                case "GetCheckoutUserName":
                    string checkout = FilePath(new Uri(parameter("messagePath")).AbsolutePath) + ".checkout";
                    return File.Exists(checkout) ? File.ReadAllText(checkout).Trim() : string.Empty;
                case "DeleteMessage":
                    string message = FilePath(new Uri(parameter("messagePath")).AbsolutePath);
                    if (!File.Exists(message)) return "The message " + parameter("messagePath") + " does not exist.";
                    File.Delete(message);
                    File.Delete(message + ".checkout");
                    return string.Empty;
                case "SubmitMessage":
                    string submitted = Path.Combine(folder, "submitted", Path.GetFileName(parameter("messageFileName")));
                    if (File.Exists(submitted)) return "A message named " + parameter("messageFileName") + " was submitted already.";
                    Directory.CreateDirectory(Path.GetDirectoryName(submitted));
                    File.WriteAllText(submitted, parameter("messageXml"));
                    Console.WriteLine("submitted {0} as {1}, isAccept {2}", parameter("messageFileName"), parameter("role"), parameter("isAccept"));
                    return string.Empty;
                case "AddBasicHistoryRecord":
                case "AddSubmitHistoryRecord":
                    AddHistoryRecord(parameter);
                    return string.Empty;
                case "GetHistoryList":
                    return History().Elements("HistoryDetail").Where(h => (string)h.Element("CorrelationID") == parameter("correlationId"))
                        .OrderBy(h => (int)h.Element("ID"))
                        .Select(h => new XElement(Mrsr + "HistoryDetail", HistoryFields.Select(f => new XElement(Mrsr + f, (string)h.Element(f) ?? DefaultValue(f)))));
                case "GetBicList":
                    return XElement.Load(Path.Combine(folder, "bic.xml")).Elements("BicDetail")
                        .Where(b => ((string)b.Element("Bic")).StartsWith(parameter("bic"), StringComparison.OrdinalIgnoreCase)
                            && ((string)b.Element("Institution")).IndexOf(parameter("institution"), StringComparison.OrdinalIgnoreCase) >= 0
                            && (parameter("country").Length == 0 || string.Equals((string)b.Element("Country"), parameter("country"), StringComparison.OrdinalIgnoreCase)))
                        .Select(b => new XElement(Mrsr + "BicDetail", BicFields.Select(f => new XElement(Mrsr + f, (string)b.Element(f) ?? string.Empty))));
                case "ValidateMessage":
                    return Validate(parameter("messageXml"));
                case "AuthenticateSignatures":
                    return Authenticate(parameter("messageXml"));
                default:
                    throw new InvalidOperationException("Unknown operation " + operation);
            }
        }

        private static string DefaultValue(string field)
        {
            return field.StartsWith("Is") && !field.StartsWith("Issued") ? "false" : string.Empty;
        }

        private string FilePath(string urlPath)
        {
            return Path.Combine(folder, Uri.UnescapeDataString(urlPath).TrimStart('/'));
        }

        private XElement History()
        {
            string path = Path.Combine(folder, "history.xml");
            return File.Exists(path) ? XElement.Load(path) : new XElement("History");
        }

        private void AddHistoryRecord(Func<string, string> parameter)
        {
            lock (historyLock)
            {
                XElement history = History();
                int id = history.Elements("HistoryDetail").Select(h => (int)h.Element("ID")).DefaultIfEmpty(0).Max() + 1;
                string isAccept = parameter("isAccept");
                history.Add(new XElement("HistoryDetail",
                    new XElement("ID", id),
                    new XElement("CorrelationID", parameter("correlationId")),
                    new XElement("Description", string.Empty),
                    new XElement("Operation", parameter("operation")),
                    new XElement("Role", parameter("role")),
                    new XElement("UserName", parameter("userName")),
                    new XElement("IsAccept", isAccept.Length == 0 ? "false" : isAccept),
                    new XElement("IsError", "false"),
                    new XElement("IssuedBy", parameter("issuedBy")),
                    new XElement("IssuedTo", parameter("issuedTo")),
                    new XElement("IsOrchestrationOp", "false"),
                    new XElement("TimeGenerated", DateTime.Now.ToString("s")),
                    new XElement("Comments", parameter("comments"))));
                history.Save(Path.Combine(folder, "history.xml"));
            }
        }

        /// <summary>Empty when the message passes; else a SWIFT_ERROR document: a ParseError, an
        /// XmlValidationError for each missing mandatory field, a BreValidationError for each
        /// reference field that starts or ends with '/' or holds '//'.</summary>
        private static string Validate(string messageXml)
        {
            XElement errors = new XElement("SWIFT_ERROR");
            XElement message = null;
            try
            {
                message = XElement.Parse(messageXml);
            }
            catch (XmlException ex)
            {
                errors.Add(new XElement("ParseError", ex.Message));
            }
            if (message != null)
            {
                Func<string, string> field = name => message.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value.Trim()).FirstOrDefault() ?? string.Empty;
                foreach (string name in new[] { "Field20", "Field21", "Field11S" }.Where(n => field(n).Length == 0))
                {
                    errors.Add(new XElement("XmlValidationError", string.Format("The mandatory field {0} of {1} is missing or empty.", name, message.Name.LocalName)));
                }
                foreach (string name in new[] { "Field20", "Field21" })
                {
                    string value = field(name);
                    if (value.StartsWith("/") || value.EndsWith("/") || value.Contains("//"))
                    {
                        errors.Add(new XElement("BreValidationError", new XAttribute("ErrorCode", "T26"), new XAttribute("MessageType", message.Name.LocalName),
                            new XElement("ErrorMessage", new XAttribute("Value", "The field must not start or end with a slash '/' and must not contain two consecutive slashes '//'.")),
                            new XElement("ElementName", new XAttribute("Value", name)),
                            new XElement("SequenceName", new XAttribute("Value", message.Name.LocalName)),
                            new XElement("ElementValue", new XAttribute("Value", value)),
                            new XElement("RuleName", new XAttribute("Value", "ReferenceSlashRule")),
                            new XElement("PolicyName", new XAttribute("Value", message.Name.LocalName + "Policy")),
                            new XElement("ConditionalRuleName", new XAttribute("Value", string.Empty)),
                            new XElement("ConditionalRuleNumber", new XAttribute("Value", string.Empty))));
                    }
                }
            }
            return errors.HasElements ? errors.ToString(SaveOptions.DisableFormatting) : string.Empty;
        }

        /// <summary>Checks each signature under signatures1 against the ModifiedMessage, loaded as
        /// a document of its own, and reports each signer as authentic or not.</summary>
        private static string Authenticate(string messageXml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(messageXml);
            XmlElement modified = document.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == "ModifiedMessage");
            XmlElement signatures = document.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == "signatures1");
            if (modified == null || signatures == null) return "The message has no signed data.";
            StringBuilder report = new StringBuilder();
            int ndx = 0;
            foreach (XmlElement signature in signatures.ChildNodes.OfType<XmlElement>())
            {
                XmlDocument data = new XmlDocument();
                data.PreserveWhitespace = true;
                data.LoadXml(modified.OuterXml);
                SignedXml signedXml = new SignedXml(data);
                bool authentic;
                try
                {
                    signedXml.LoadXml(signature);
                    authentic = signedXml.CheckSignature();
                }
                catch (Exception)
                {
                    authentic = false;
                }
                XmlElement signer = signature.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == "Signer");
                report.AppendFormat("Signature {0} by {1}: {2}\r\n", ++ndx, signer == null ? "an unknown signer" : signer.GetAttribute("IssuedTo"), authentic ? "authentic" : "NOT authentic");
            }
            return report.ToString();
        }
    }
}
