/*
 * MT992Tests drive the MT992 form end to end against the copied site: each test opens a document,
 * acts through FormHost (Set, Run, Call, Save, Submit), and checks the site folder, the history
 * records and the captions of the dialogs the base class answered. The repair message has
 * correlation ID corr-1 and Field20 CXL//1, which the server's ValidateMessage rejects with T26. A
 * test that needs validation to pass therefore first sets Field20 to CXL1, while the reject and
 * abort paths submit CXL//1 unchanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using Xunit;

namespace Tests
{
    public class MT992Tests : FormTest
    {
        /// <summary>
        /// This is the modified message's Field20, the reference that the server's Validate checks
        /// for slashes.
        /// </summary>
        private const string Field20 = "/*/ns1:ModifiedMessage/ns0:MT992/Field20";

        [Fact]
        public void OpensAnInboxMessageWithTheRoleOfItsInbox()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));

            Assert.True(host.Opened);
            // The user BANK\jo comes from the site, not from the InfoPath user name, and the
            // Repair role comes from the message's inbox.
            Assert.Equal("user: BANK\\jo\nrole: Repair\ncapability: Repair\ncorrelation ID: corr-1", host.Run("show"));
            // Opening writes one record; its IsAccept is false because the server stores false
            // when no isAccept is sent.
            Assert.Equal(new[] { "Open/Repair/false" }, History());
            Assert.Empty(Captions);
        }

        [Fact]
        public void CreatesANewMessageWithANewCorrelationIdAndTheFirstCreateRole()
        {
            FormHost host = OpenMT992(Uri(BlankMessage));

            string id = (string)host.Call("CorrelationID");
            Assert.True(host.Opened);
            Assert.Equal("Create", host.Call("Role"));
            // The template has no correlation ID of its own, so Create makes a GUID and also
            // writes it into the document's CorrelationToken.
            Assert.True(Guid.TryParse(id, out Guid unused));
            Assert.Equal(id, host.XDocument.DOM.selectSingleNode("/*/ns1:CorrelationToken").text);
            Assert.Empty(History());

            Assert.True(host.Submit());
            Assert.Equal(new[] { "Submission Success" }, Captions);
            // The file is named correlation ID, role and user, with the backslash of BANK\jo
            // written as a hyphen.
            Assert.True(Exists("submitted/" + id + "_Create_BANK-jo.xml"));
            // The template stays after the submit, whereas a submitted inbox message is deleted.
            Assert.True(Exists(BlankMessage));
        }

        [Fact]
        public void OutsideAnInboxTheOpenIsRefusedAndFromAFileTheSubmit()
        {
            Write("sites/MT992_1.xml", Read(RepairMessage));
            // The same message copied outside an Inbox folder is refused, and one Error dialog is
            // shown.
            Assert.False(OpenMT992(Uri("sites/MT992_1.xml")).Opened);
            Assert.Equal(new[] { "Error" }, Captions);

            // A local path instead of a URL opens in the Offline role, where the submit is refused
            // with a second Error.
            FormHost offline = OpenMT992(Path.Combine(Folder, RepairMessage));
            Assert.True(offline.Opened);
            Assert.Equal("Offline", offline.Call("Role"));
            Assert.False(offline.Submit());
            Assert.Equal(new[] { "Error", "Error" }, Captions);
        }

        [Fact]
        public void AMessageCheckedOutToAnotherUserIsRefused()
        {
            // The server trims the checkout file's text. The open still succeeds when the name
            // differs from BANK\jo only in case, but fails for another user.
            Write(RepairMessage + ".checkout", "bank\\JO");
            Assert.True(OpenMT992(Uri(RepairMessage)).Opened);

            Write(RepairMessage + ".checkout", "BANK\\ann");
            Assert.False(OpenMT992(Uri(RepairMessage)).Opened);
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void SavesOverTheInboxFileAndRefusesSaveAsOutsideCreate()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));
            host.Set(Field20, "CXL1");

            // Save(null) writes over the inbox file in the site and adds a Save record.
            Assert.True(host.Save(null).ReturnStatus);
            Assert.Contains("<Field20>CXL1</Field20>", Read(RepairMessage));
            Assert.Equal(new[] { "Open/Repair/false", "Save/Repair/false" }, History());

            // Saving under a new name outside the Create role shows an Error and writes no file.
            host.Save(Path.Combine(Folder, "copy.xml"));
            Assert.False(Exists("copy.xml"));
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void CreateSavesAsWithABlankTokenAndKeepsItsId()
        {
            FormHost host = OpenMT992(Uri(BlankMessage));

            host.Save(Path.Combine(Folder, "new.xml"));

            // The saved copy holds an empty CorrelationToken, while the open document keeps its
            // ID.
            Assert.Contains("<ns1:CorrelationToken></ns1:CorrelationToken>", Read("new.xml"));
            Assert.Equal(host.Call("CorrelationID"), host.XDocument.DOM.selectSingleNode("/*/ns1:CorrelationToken").text);
            Assert.Equal(new[] { "Save/Create/false" }, History());
        }

        [Fact]
        public void SubmitsAnAcceptedMessageSignedOnce()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));
            host.Set(Field20, "CXL1");
            WebServiceAdapter2 validator = (WebServiceAdapter2)host.XDocument.DataAdapters["ValidateMessage"];
            string operation = validator.Operation;
            // serviceUrl is pointed at a free port where nothing listens, so the ValidateMessage
            // call fails.
            validator.Operation = Regex.Replace(operation, "serviceUrl=\"[^\"]*\"", "serviceUrl=\"http://127.0.0.1:" + FreePort() + "/\"");
            Assert.False(host.Submit());
            // A failed validation leaves no signature behind and keeps the stored errors as they
            // were.
            Assert.Equal(0, host.XDocument.SignedDataBlocks[0].Signatures.Count);
            Assert.Equal("<SWIFT_ERROR><ParseError>stored</ParseError></SWIFT_ERROR>", host.Run("errors"));

            // With the original URL restored and Field20 set to CXL1, validation passes and the
            // same host submits.
            validator.Operation = operation;
            Assert.True(host.Submit());

            Assert.Equal(new[] { "Submit", "Error", "Submit", "Submission Success" }, Captions);
            // Exactly one SignatureValue appears, so the failed first attempt added no signature.
            Assert.Single(Regex.Matches(Read("submitted/corr-1_Repair_BANK-jo.xml"), "<SignatureValue>"));
            // Answering Yes in the submit dialog accepts the message, recorded as IsAccept true.
            Assert.Equal(new[] { "Open/Repair/false", "Submit/Repair/true" }, History());
            Assert.Contains("<IssuedTo>Jo Bloggs</IssuedTo>", Read("history.xml"));
            // After the submit the message is deleted from its inbox.
            Assert.False(Exists(RepairMessage));
        }

        [Fact]
        public void ARejectIsSubmittedWithoutValidationAndACancelNotAtAll()
        {
            // Cancel in the submit dialog stops the submit before anything is signed.
            SubmitAnswer = DialogResult.Cancel;
            FormHost host = OpenMT992(Uri(RepairMessage));
            Assert.False(host.Submit());
            Assert.Equal(0, host.XDocument.SignedDataBlocks[0].Signatures.Count);

            // No rejects the message, which is submitted without validation even though Field20 is
            // still CXL//1, and recorded with IsAccept false.
            SubmitAnswer = DialogResult.No;
            Assert.True(host.Submit());
            Assert.Equal(new[] { "Submit", "Submit", "Submission Success" }, Captions);
            Assert.Contains("CXL//1", Read("submitted/corr-1_Repair_BANK-jo.xml"));
            Assert.Equal("Submit/Repair/false", History().Last());
        }

        [Fact]
        public void AfterAnOrchestrationAbortTheMessageIsSubmittedUnvalidated()
        {
            // An orchestration MRSRABORT record for corr-1 makes the submit show a Warning instead
            // of validating, so CXL//1 is submitted unchanged.
            WriteHistory("corr-1", "MRSRABORT", "timed out", true);
            FormHost host = OpenMT992(Uri(RepairMessage));

            Assert.True(host.Submit());

            Assert.Equal(new[] { "Submit", "Warning" }, Captions);
            Assert.Contains("CXL//1", Read("submitted/corr-1_Repair_BANK-jo.xml"));
            Assert.False(Exists(RepairMessage));
        }

        [Fact]
        public void SignaturesAddedRemovedOrChangedSinceOpeningStopTheSubmit()
        {
            FormHost twice = OpenMT992(Uri(RepairMessage));
            // Two signatures added in one session stop the submit.
            twice.Run("sign");
            twice.Run("sign");
            Assert.False(twice.Submit());

            // Clearing, signing once and saving writes a once-signed message to the inbox, so the
            // next three hosts open with one signature.
            twice.Set("/*/ns1:signatures1", string.Empty);
            twice.Run("sign");
            twice.Save(null);
            FormHost removed = OpenMT992(Uri(RepairMessage));
            removed.Set("/*/ns1:signatures1", string.Empty);
            Assert.False(removed.Submit());

            FormHost replaced = OpenMT992(Uri(RepairMessage));
            replaced.Set("/*/ns1:signatures1", string.Empty);
            replaced.Run("sign another comment");
            Assert.False(replaced.Submit());

            FormHost edited = OpenMT992(Uri(RepairMessage));
            // This overwrites the second element of each signature. Like the removed and replaced
            // signatures, it fails a check made before the submit dialog, so only Error captions
            // appear.
            edited.Set("/*/ns1:signatures1/*/*[2]", "AAAA");
            Assert.False(edited.Submit());
            Assert.Equal(new[] { "Error", "Error", "Error", "Error" }, Captions);
        }

        [Fact]
        public void ADeclinedSigningOrAnInvalidCertificateStopsTheSubmit()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));
            host.Set(Field20, "CXL1");
            // Declining to sign, or an expired certificate, gives an Error after the submit
            // dialog, and nothing reaches the submitted folder.
            InfoPath.DeclineSigning = true;
            Assert.False(host.Submit());

            InfoPath.DeclineSigning = false;
            InfoPath.CertificateStatus = XdCertificateStatus.xdCertificateStatusExpired;
            Assert.False(host.Submit());
            Assert.Equal(new[] { "Submit", "Error", "Submit", "Error" }, Captions);
            Assert.False(Exists("submitted/corr-1_Repair_BANK-jo.xml"));
        }

        [Fact]
        public void OpeningADocumentThatNamesNoFormServerIsRefused()
        {
            // Removing the mso-infoPathSolution processing instruction leaves a document that
            // names no form server.
            Write("sites/bas/Payments_Repair/Inbox/NoServer.xml", Regex.Replace(Read(RepairMessage), "<\\?mso-infoPathSolution[^>]*>", string.Empty));

            FormHost host = OpenMT992(Uri("sites/bas/Payments_Repair/Inbox/NoServer.xml"));

            Assert.False(host.Opened);
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void ASecondSubmitAttemptNamesTheFileAfterTheEarlierSubmitsOnce()
        {
            // One earlier Submit record for corr-1 makes the file name end in jo1. The first
            // attempt fails validation on CXL//1.
            WriteHistory("corr-1", "Submit", string.Empty, false);
            FormHost host = OpenMT992(Uri(RepairMessage));
            Assert.False(host.Submit());

            host.Set(Field20, "CXL1");
            Assert.True(host.Submit());
            Assert.Equal(new[] { "Submit", "Error", "Submit", "Submission Success" }, Captions);
            Assert.Contains("CXL1", Read("submitted/corr-1_Repair_BANK-jo1.xml"));
        }

        [Fact]
        public void ValidateGivesTheErrorsAsHtml()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));
            // With Field21 empty, the HTML shows an XML validation error, and Field20's T26 error
            // as code, message and value. The empty conditional rule fields still get their
            // headings, and no label has a doubled colon.
            host.Set("/*/ns1:ModifiedMessage/ns0:MT992/Field21", string.Empty);
            string html = host.Run("validate");
            Assert.Contains("<b>XML Validation Error:</b>", html);
            Assert.Contains("<td>T26: The field must not start or end with a slash", html);
            Assert.Contains("<td>CXL//1</td>", html);
            Assert.Contains("<b>Conditional Rule Number:</b>", html);
            Assert.DoesNotContain("::", html);

            host.Set("/*/ns1:ModifiedMessage/ns0:MT992/Field21", "PAY1");
            host.Set(Field20, "CXL1");
            // With both fields fixed the server returns an empty string, and validate shows
            // nothing.
            Assert.Equal(string.Empty, host.Run("validate"));
        }

        [Fact]
        public void ValidateGivesAParseErrorAsHtml()
        {
            // The form always sends well-formed XML, so a validator that answers with a parse error
            // stands in for the service here.
            HttpListener validator = new HttpListener();
            validator.Prefixes.Add("http://127.0.0.1:" + FreePort() + "/");
            validator.Start();
            // BeginGetContext is called only once, so this listener answers just the first
            // request. The SWIFT_ERROR document is sent escaped, as the text of
            // ValidateMessageResult.
            validator.BeginGetContext(result =>
            {
                HttpListenerResponse response = validator.EndGetContext(result).Response;
                byte[] body = Encoding.UTF8.GetBytes("<Envelope xmlns=\"http://schemas.xmlsoap.org/soap/envelope/\"><Body><ValidateMessageResponse xmlns=\"http://microsoft.com/webservices/Solutions/FinancialServices/SWIFT/MRSR\"><ValidateMessageResult>&lt;SWIFT_ERROR&gt;&lt;ParseError&gt;bad block 4&lt;/ParseError&gt;&lt;/SWIFT_ERROR&gt;</ValidateMessageResult></ValidateMessageResponse></Body></Envelope>");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }, null);
            FormHost host = OpenMT992(Uri(RepairMessage));
            WebServiceAdapter2 adapter = (WebServiceAdapter2)host.XDocument.DataAdapters["ValidateMessage"];
            adapter.Operation = Regex.Replace(adapter.Operation, "serviceUrl=\"[^\"]*\"", "serviceUrl=\"" + validator.Prefixes.First() + "\"");

            Assert.Equal("<b>Parse Error:</b><br>\r\n<table width=\"100%\" style=\"margin-left: 2em\">\r\n<colhead><col width=\"40%\"><col width=\"60%\"></colhead>\r\n<tr>\r\n<td colspan=2><b>Message:</b></td>\r\n</tr>\r\n<tr>\r\n<td colspan=2>bad block 4</td>\r\n</tr>\r\n</table>\r\n<p>\r\n", host.Run("validate"));
            validator.Close();
        }

        [Fact]
        public void AuthenticatesTheSignaturesAgainstTheMessage()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));
            Assert.Equal("There are no signatures on the message data to authenticate.", host.Run("authenticate"));

            host.Run("sign");
            // The server ends each report line with CRLF, which Trim removes.
            Assert.Equal("Signature 1 by Jo Bloggs: authentic", host.Run("authenticate").Trim());

            host.Set(Field20, "CXL2");
            // After the change the signed ModifiedMessage no longer matches the signature.
            Assert.Equal("Signature 1 by Jo Bloggs: NOT authentic", host.Run("authenticate").Trim());
        }

        [Fact]
        public void PrintWritesARecordThatTheHistoryListShows()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));

            // Printing the Summary view writes a Print(Summary) record, and the server returns
            // corr-1's records ordered by ID.
            host.Run("print Summary");

            MT992.MT992.HistoryDetail[] list = ((ArrayList)host.Call("GetHistoryList")).Cast<MT992.MT992.HistoryDetail>().ToArray();
            Assert.Equal(new[] { "Open", "Print(Summary)" }, list.Select(h => h.Operation));
            Assert.Equal(new[] { "corr-1", "corr-1" }, list.Select(h => h.CorrelationID));
        }

        [Fact]
        public void LooksUpBics()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));

            // The arguments are bic, institution and country. The server matches the BIC by prefix
            // and the institution by substring, both ignoring case, and the country exactly when
            // given. Here "exbk" in "gb" gives two branches in file order.
            Assert.Equal(new[] { "XXX", "MAN" }, ((ArrayList)host.Call("GetBicList", "exbk", string.Empty, "gb")).Cast<MT992.MT992.BicDetail>().Select(b => b.Branch));
            // An empty BIC prefix and country match every entry, so the institution alone picks
            // the single Frankfurt entry.
            Assert.Equal("Frankfurt", ((ArrayList)host.Call("GetBicList", string.Empty, "kredit", string.Empty)).Cast<MT992.MT992.BicDetail>().Single().City);
        }

        [Fact]
        public void ShowsTheMessagesAndTheErrors()
        {
            FormHost host = OpenMT992(Uri(RepairMessage));

            // The original message keeps its own urn:mt992 namespace and empty Field21, while the
            // modified one uses the BizTalk MT992 namespace.
            Assert.Equal("<ns0:MT992 xmlns:ns0=\"urn:mt992\">\n<Field20>CXL//1</Field20>\n<Field21></Field21>\n</ns0:MT992>", host.Run("original"));
            Assert.StartsWith("<ns0:MT992 xmlns:ns0=\"http://schemas.microsoft.com/BizTalk/Solutions/FinancialServices/SWIFT/Category9/MT992\">\n<Field20>CXL//1</Field20>\n", host.Run("modified"));
            Assert.Equal("<SWIFT_ERROR><ParseError>stored</ParseError></SWIFT_ERROR>", host.Run("errors"));
        }
    }
}
