using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using InfoPathApplication = Microsoft.Office.Interop.InfoPath.SemiTrust.Application;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a copy of tests/site served by the site stand-in on a free port, opens
    /// documents through the host's opening code, and answers the forms' modal windows from a
    /// Windows Forms timer that ticks inside their modal loops, recording their captions.
    /// </summary>
    public abstract class FormTest : IDisposable
    {
        /// <summary>
        /// These paths are relative to Folder. Uri turns them into URLs on this test's server, and
        /// Path.Combine(Folder, path) turns them into local paths, which the tests use to open a
        /// document offline.
        /// </summary>
        protected const string RepairMessage = "sites/bas/Payments_Repair/Inbox/MT992_1.xml";
        protected const string BlankMessage = "sites/bas/Templates/MT992.xml";
        protected const string UnparsedMessage = "sites/bas/Unparsed/Unparsed_1.xml";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder and never shares files with another test.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "mrsr-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Captions = new List<string>();
        /// <summary>
        /// Tests show this user name as the signer in the authenticate report and as IssuedTo in
        /// the history; the form's own user, BANK\jo, comes from the site instead.
        /// </summary>
        protected readonly InfoPathApplication InfoPath = new InfoPathApplication { UserName = "Jo Bloggs", SignatureComment = "checked" };
        /// <summary>
        /// Answer gives this result to a modal form whose type is named SubmitDialog. Tests set it
        /// to Cancel or No to take the other paths.
        /// </summary>
        protected DialogResult SubmitAnswer = DialogResult.Yes;
        private readonly int port;
        private readonly MrsrService.Site site;
        private Timer timer;

        protected FormTest()
        {
            // The port must be known before the copy, because Write puts it into every copied
            // file.
            port = FreePort();
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Substring drops the source folder and its separator, so
                // ".../site/sites/bas/Templates/MT992.xml" is written as
                // "sites/bas/Templates/MT992.xml".
                Write(file.Substring(source.Length + 1), File.ReadAllText(file));
            }
            // The server starts only after all files are in place, so its first request already
            // sees the full site.
            site = new MrsrService.Site(Folder, port);
            site.Start();
        }

        protected static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back and then released. Tests
            // also use this to get a URL where nothing listens.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        protected string Uri(string path)
        {
            return "http://127.0.0.1:" + port + "/" + path;
        }

        protected string Read(string path)
        {
            return File.ReadAllText(Path.Combine(Folder, path));
        }

        protected bool Exists(string path)
        {
            return File.Exists(Path.Combine(Folder, path));
        }

        protected void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
            File.WriteAllText(Path.Combine(Folder, path), text.Replace("127.0.0.1:8080", "127.0.0.1:" + port));
        }

        /// <summary>The site's history records, as "Operation/Role/IsAccept" for each.</summary>
        protected string[] History()
        {
            // No file means no records yet. For example, opening the blank template writes none.
            if (!Exists("history.xml")) return new string[0];
            // Each record must have Operation, Role and IsAccept elements, or Element(...).Value
            // throws; both the server's records and WriteHistory's record have all three.
            return XElement.Load(Path.Combine(Folder, "history.xml")).Elements()
                .Select(h => h.Element("Operation").Value + "/" + h.Element("Role").Value + "/" + h.Element("IsAccept").Value).ToArray();
        }

        /// <summary>Starts history.xml with one record, as an earlier submit or the repair
        /// orchestration (an MRSRABORT record with its reason) writes it.</summary>
        protected void WriteHistory(string correlationId, string operation, string description, bool orchestration)
        {
            // The record gets ID 1, so the server numbers the next record it adds 2.
            // bool.ToString() gives "True" or "False", and lowering it gives the XML booleans
            // "true" or "false".
            Write("history.xml", "<History><HistoryDetail><ID>1</ID><CorrelationID>" + correlationId + "</CorrelationID><Description>" + description
                + "</Description><Operation>" + operation + "</Operation><Role>System</Role><IsAccept>false</IsAccept><IssuedTo>Ann</IssuedTo><IsOrchestrationOp>"
                + orchestration.ToString().ToLower() + "</IsOrchestrationOp></HistoryDetail></History>");
        }

        protected FormHost OpenMT992(string uri)
        {
            return Open(typeof(MT992.MT992), uri);
        }

        protected FormHost OpenUnparsed(string uri)
        {
            return Open(typeof(UnparsedMessage.UnparsedMessage), uri);
        }

        private FormHost Open(Type form, string uri)
        {
            // The timer is made once, on the first Open of a test, and is reused by every later
            // Open.
            if (timer == null)
            {
                // Timer here is the Windows Forms timer, which ticks on the UI thread's message
                // loop, so it also fires while a modal dialog runs its own loop.
                timer = new Timer { Interval = 50 };
                timer.Tick += delegate { Answer(); };
                timer.Start();
            }
            return FormHost.Open(form.Assembly, uri, InfoPath);
        }

        private void Answer()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                // Modeless forms and forms already given a result are skipped, so a dialog that is
                // still closing is neither recorded twice nor answered again.
                if (!form.Modal || form.DialogResult != DialogResult.None) continue;
                Captions.Add(form.Text);
                // Setting DialogResult on a modal form closes it. The type is matched by name
                // only, so any class named SubmitDialog gets SubmitAnswer.
                form.DialogResult = form.GetType().Name == "SubmitDialog" ? SubmitAnswer : DialogResult.OK;
            }
        }

        public void Dispose()
        {
            // Cleanup order: the timer stops first so it answers nothing more, then the listener
            // closes, then the folder is deleted.
            if (timer != null) timer.Dispose();
            site.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
