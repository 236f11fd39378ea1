// Stand-in for the InfoPath host program: opens a document with a form's code, fires the form's
// events as InfoPath does, and stands for the task pane with typed commands read from standard input.
//   mono Microsoft.Office.Interop.InfoPath.SemiTrust.exe FORM_ASSEMBLY DOCUMENT_URI [USER]
namespace Microsoft.Office.Interop.InfoPath.SemiTrust
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;

    public class FormHost
    {
        private FormHost(Application application, XDocument document, object form)
        {
            Application = application;
            XDocument = document;
            Form = form;
        }

        public Application Application { get; private set; }

        public XDocument XDocument { get; private set; }

        public object Form { get; private set; }

        /// <summary>False when the form's OnLoad refused the document.</summary>
        public bool Opened { get; private set; }

        /// <summary>Reads the document, creates the class that carries [InfoPathNamespace], calls
        /// _Startup and fires OnLoad with InfoPath's default ReturnStatus (true).</summary>
        public static FormHost Open(Assembly formAssembly, string documentUri, Application application)
        {
            Type formType = formAssembly.GetTypes().First(t => t.IsDefined(typeof(InfoPathNamespaceAttribute), false));
            InfoPathNamespaceAttribute namespaces = (InfoPathNamespaceAttribute)formType.GetCustomAttributes(typeof(InfoPathNamespaceAttribute), false)[0];
            XmlDocument manifest = new XmlDocument();
            using (Stream stream = formAssembly.GetManifestResourceStream("manifest.xsf"))
            {
                manifest.Load(stream);
            }

            XDocument document = new XDocument(application, documentUri, XDocument.Read(documentUri), manifest, namespaces.SelectionNamespaces);
            FormHost host = new FormHost(application, document, Activator.CreateInstance(formType));
            document.Extension = host.Form;
            host.Invoke(formType.GetMethod("_Startup"), application, document);
            DocReturnEvent e = new DocReturnEvent(true);
            host.Fire(InfoPathEventType.OnLoad, e);
            host.Opened = e.ReturnStatus;
            return host;
        }

        /// <summary>Fires OnSubmitRequest; true when the form would close.</summary>
        public bool Submit()
        {
            DocReturnEvent e = new DocReturnEvent(false);
            Fire(InfoPathEventType.OnSubmitRequest, e);
            return e.ReturnStatus;
        }

        /// <summary>Fires OnSaveRequest: a Save, or a Save As when a target is given.</summary>
        public SaveEvent Save(string saveAsTarget)
        {
            SaveEvent e = new SaveEvent(XDocument, saveAsTarget);
            Fire(InfoPathEventType.OnSaveRequest, e);
            return e;
        }

        /// <summary>Calls a public member of the form, as the task pane does.</summary>
        public object Call(string member, params object[] args)
        {
            PropertyInfo property = Form.GetType().GetProperty(member);
            return property != null ? property.GetValue(Form, null) : Invoke(Form.GetType().GetMethod(member), args);
        }

        /// <summary>Edits a field of the main DOM, as the user does in the view.</summary>
        public bool Set(string xpath, string value)
        {
            // A field set here fires no change events, unlike InfoPath, which raises
            // OnBeforeChange, OnValidate and OnAfterChange for handlers whose MatchPath covers the
            // edited node.
            IXMLDOMNode node = XDocument.DOM.selectSingleNode(xpath);
            if (node == null) return false;
            node.text = value;
            return true;
        }

        private void Fire(InfoPathEventType type, object e)
        {
            foreach (MethodInfo method in Form.GetType().GetMethods())
            {
                foreach (InfoPathEventHandlerAttribute handler in method.GetCustomAttributes(typeof(InfoPathEventHandlerAttribute), false))
                {
                    if (handler.EventType == type) Invoke(method, e);
                }
            }
        }

        private object Invoke(MethodInfo method, params object[] args)
        {
            try
            {
                return method.Invoke(Form, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>Runs one typed command and returns what the form gave back.</summary>
        public string Run(string line)
        {
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            if (words.Length == 0) return string.Empty;
            string rest = words.Length > 1 ? string.Join(" ", words.Skip(1)) : string.Empty;
            switch (words[0])
            {
                case "show":
                    return string.Format("user: {0}\nrole: {1}\ncapability: {2}\ncorrelation ID: {3}",
                        Call("UserName"), Call("Role"), Call("RoleCapability"), Call("CorrelationID"));
                case "original": return (string)Call("OriginalMessageXml");
                case "modified": return (string)Call("ModifiedMessageXml");
                case "errors": return (string)Call("ErrorsXml");
                case "set":
                    return Set(words[1], words.Length > 2 ? string.Join(" ", words.Skip(2)) : string.Empty) ? "set" : "no such field";
                case "sign":
                    Application.SignatureComment = rest;
                    XDocument.SignedDataBlocks[0].Sign();
                    return "signatures: " + XDocument.SignedDataBlocks[0].Signatures.Count;
                case "save":
                case "saveas":
                    SaveEvent e = Save(words[0] == "save" ? null : words[1]);
                    return "save handled: " + e.ReturnStatus;
                case "submit": return "form closes: " + Submit();
                case "history": return Lines((IEnumerable)Call("GetHistoryList"));
                case "bic": return Lines((IEnumerable)Call("GetBicList", words[1], words[2], words[3]));
                case "validate": return (string)Call("ValidateMessage");
                case "authenticate": return (string)Call("AuthenticateSignatures");
                case "print":
                    Call("AddPrintHistoryRecord", rest);
                    return "printed";
                default: return "commands: show, original, modified, errors, set XPATH VALUE, sign [COMMENT], save, saveas TARGET, submit, history, bic BIC INSTITUTION COUNTRY, validate, authenticate, print VIEW, quit";
            }
        }

        private static string Lines(IEnumerable items)
        {
            StringBuilder text = new StringBuilder();
            foreach (object item in items) text.AppendLine(item.ToString());
            return text.ToString().TrimEnd();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono Microsoft.Office.Interop.InfoPath.SemiTrust.exe FORM_ASSEMBLY DOCUMENT_URI [USER]");
                return 2;
            }
            Application application = new Application();
            if (args.Length > 2) application.UserName = args[2];
            FormHost host = Open(Assembly.LoadFrom(Path.GetFullPath(args[0])), args[1], application);
            Console.WriteLine(host.Opened ? "opened" : "the form refused to open the document");
            if (!host.Opened) return 1;

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Console.WriteLine(host.Run(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            host.Invoke(host.Form.GetType().GetMethod("_Shutdown"));
            return 0;
        }
    }
}
