/*
 * Tests for the unparsed-message form: each test arranges inbox, checkout and history files, opens
 * the form through OpenUnparsed, drives it with Run, Call, Set, Save or Submit, then checks the
 * files, the recorded dialog Captions and History(). Files are written before opening so the
 * opened form sees them.
 */
using System.Collections;
using System.Linq;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using Xunit;
using Unparsed = UnparsedMessage.UnparsedMessage;

namespace Tests
{
    public class UnparsedTests : FormTest
    {
        [Fact]
        public void OpensAMessageFromTheUnparsedInboxWithTheUnparsedRole()
        {
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            Assert.True(host.Opened);
            // The show output is four newline-separated lines; corr-u is the correlation token
            // held in the UnparsedMessage fixture, as the test that strips it shows.
            Assert.Equal("user: BANK\\jo\nrole: Unparsed\ncapability: Unparsed\ncorrelation ID: corr-u", host.Run("show"));
            // History entries read operation/role/flag; opening records exactly one.
            Assert.Equal(new[] { "Open/Unparsed/false" }, History());
            Assert.Empty(Captions);
        }

        [Fact]
        public void OutsideTheUnparsedInboxTheRoleIsOfflineAndSubmitIsRefused()
        {
            // Same content in another folder, so location is the only difference, and it alone
            // changes the role to Offline.
            Write("sites/bas/Elsewhere/Unparsed_1.xml", Read(UnparsedMessage));
            FormHost host = OpenUnparsed(Uri("sites/bas/Elsewhere/Unparsed_1.xml"));

            Assert.Equal("Offline", host.Call("Role"));
            Assert.False(host.Submit());
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void AMessageWithoutACorrelationTokenOrCheckedOutToAnotherUserIsRefused()
        {
            // First case: a checkout file naming another user blocks opening.
            Write(UnparsedMessage + ".checkout", "BANK\\ann");
            Assert.False(OpenUnparsed(Uri(UnparsedMessage)).Opened);

            // The checkout is blanked first so that only the missing token causes the second
            // refusal; each refusal adds one Error caption.
            Write(UnparsedMessage + ".checkout", string.Empty);
            Write(UnparsedMessage, Read(UnparsedMessage).Replace("corr-u", string.Empty));
            Assert.False(OpenUnparsed(Uri(UnparsedMessage)).Opened);
            Assert.Equal(new[] { "Error", "Error" }, Captions);
        }

        [Fact]
        public void SavesOverTheInboxFile()
        {
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));
            host.Set("/*/ns1:ModifiedMessage", "{4::20:X:21:Z-}");

            // Save(null) writes back to the inbox path itself, so the edited text appears in that
            // file.
            Assert.True(host.Save(null).ReturnStatus);
            Assert.Contains("{4::20:X:21:Z-}", Read(UnparsedMessage));
            Assert.Equal(new[] { "Open/Unparsed/false", "Save/Unparsed/false" }, History());
        }

        [Fact]
        public void SubmitsASignedMessageAndDeletesTheInboxCopy()
        {
            // Set before opening; with No, submit still succeeds and shows both captions below.
            SubmitAnswer = System.Windows.Forms.DialogResult.No;
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            Assert.True(host.Submit());

            Assert.Equal(new[] { "Submit", "Submission Success" }, Captions);
            // The submitted name joins correlation ID, role and user with underscores, the user's
            // backslash becoming a dash: corr-u, Unparsed, BANK\jo give
            // corr-u_Unparsed_BANK-jo.xml.
            Assert.Contains("<SignatureValue>", Read("submitted/corr-u_Unparsed_BANK-jo.xml"));
            Assert.Equal("Submit/Unparsed/false", History().Last());
            Assert.False(Exists(UnparsedMessage));
        }

        [Fact]
        public void ASignatureEditedSinceOpeningStopsTheSubmit()
        {
            // A first session signs and saves, so the second session opens a file that already
            // carries a signature.
            FormHost signer = OpenUnparsed(Uri(UnparsedMessage));
            signer.Run("sign");
            signer.Save(null);
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));
            // Overwrites the second child under the first signature entry.
            host.Set("/*/ns1:signatures1/*/*[2]", "AAAA");

            Assert.False(host.Submit());
            Assert.Equal(new[] { "Error" }, Captions);
            Assert.False(Exists("submitted/corr-u_Unparsed_BANK-jo.xml"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AfterAnOrchestrationAbortTheFormClosesAndDeletesTheInboxCopyOnce(bool submitFails)
        {
            // The abort record adds a Warning caption; Submit still returns true and the inbox
            // copy is removed.
            WriteHistory("corr-u", "MRSRABORT", "timed out", true);
            if (submitFails)
            {
                // A file already at the target name means no Submission Success caption follows.
                Write("submitted/corr-u_Unparsed_BANK-jo.xml", "taken");
            }
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            Assert.True(host.Submit());
            Assert.Equal(submitFails ? new[] { "Submit", "Warning" } : new[] { "Submit", "Warning", "Submission Success" }, Captions);
            Assert.False(Exists(UnparsedMessage));
        }

        [Fact]
        public void PrintWritesARecordThatTheHistoryListShowsWithEveryField()
        {
            WriteHistory("corr-u", "MRSRABORT", "timed out", true);
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));
            host.Run("print Raw");

            Unparsed.HistoryDetail[] list = ((ArrayList)host.Call("GetHistoryList")).Cast<Unparsed.HistoryDetail>().ToArray();
            // The list holds the abort record first, then this session's Open and the Print(Raw)
            // that "print Raw" produced.
            Assert.Equal(new[] { "MRSRABORT", "Open", "Print(Raw)" }, list.Select(h => h.Operation));
            Assert.Equal("Ann", list[0].IssuedTo);
            Assert.True(list[0].IsOrchestrationOp);
        }

        [Fact]
        public void LooksUpBics()
        {
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            // Three search arguments return one match.
            Assert.Equal(new[] { "EXAMDEFF" }, ((ArrayList)host.Call("GetBicList", "ex", "example", "DE")).Cast<Unparsed.BicDetail>().Select(b => b.Bic));
        }

        [Fact]
        public void AuthenticateAndValidateGiveTheirFixedAnswers()
        {
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));
            // The authenticate answer depends on whether a signature exists yet.
            Assert.Equal("There are no signatures on the message data to authenticate.", host.Run("authenticate"));
            host.Run("sign");
            Assert.Equal("Cannot authenticate signatures on an unparsed message.", host.Run("authenticate"));
            Assert.Equal("Cannot validate an unparsed message.", host.Run("validate"));
        }

        [Fact]
        public void ShowsTheMessagesAndTheErrors()
        {
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            // The original lacks the colon after tag 21, the modified text has it, and errors
            // names tag 21.
            Assert.Equal("{4::20:X:21Y-}", host.Run("original"));
            Assert.Equal("{4::20:X:21:Y-}", host.Run("modified"));
            Assert.Equal("tag 21 has no ':'", host.Run("errors"));
        }
    }
}
