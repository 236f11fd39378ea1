using System.IO;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using Xunit;

namespace Tests
{
    public class UnparsedTests : FormTest
    {
        [Fact]
        public void AfterAnOrchestrationAbortTheFormClosesEvenWhenTheSubmitFails()
        {
            WriteHistory("corr-u", "MRSRABORT", "timed out", true);
            Write("submitted/corr-u_Unparsed_BANK-jo.xml", "taken");
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            Assert.True(host.Submit());
            Assert.Equal(new[] { "Submit", "Warning" }, Captions);
            Assert.False(File.Exists(Path.Combine(Folder, UnparsedMessage)));
        }

        [Fact]
        public void HistoryListReadsEveryField()
        {
            WriteHistory("corr-u", "MRSRABORT", "timed out", true);
            FormHost host = OpenUnparsed(Uri(UnparsedMessage));

            UnparsedMessage.UnparsedMessage.HistoryDetail[] list = ((System.Collections.ArrayList)host.Call("GetHistoryList")).ToArray(typeof(UnparsedMessage.UnparsedMessage.HistoryDetail)) as UnparsedMessage.UnparsedMessage.HistoryDetail[];
            Assert.Equal(new[] { "MRSRABORT", "Open" }, System.Array.ConvertAll(list, h => h.Operation));
            Assert.Equal("Ann", list[0].IssuedTo);
            Assert.True(list[0].IsOrchestrationOp);
        }
    }
}
