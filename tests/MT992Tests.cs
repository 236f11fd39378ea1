using System.Text.RegularExpressions;
using Microsoft.Office.Interop.InfoPath.SemiTrust;
using Xunit;

namespace Tests
{
    public class MT992Tests : FormTest
    {
        [Fact]
        public void OpeningADocumentThatNamesNoFormServerIsRefused()
        {
            Write("sites/bas/Payments_Repair/Inbox/NoServer.xml", Regex.Replace(Read(RepairMessage), "<\\?mso-infoPathSolution[^>]*>", string.Empty));

            FormHost host = OpenMT992(Uri("sites/bas/Payments_Repair/Inbox/NoServer.xml"));

            Assert.False(host.Opened);
            Assert.Equal(new[] { "Error" }, Captions);
        }

        [Fact]
        public void ASecondSubmitAttemptNamesTheFileAfterTheEarlierSubmitsOnce()
        {
            WriteHistory("corr-1", "Submit", string.Empty, false);
            FormHost host = OpenMT992(Uri(RepairMessage));
            Assert.False(host.Submit());

            host.Set("/*/ns1:ModifiedMessage/ns0:MT992/Field20", "CXL1");
            Assert.True(host.Submit());
            Assert.Equal(new[] { "Submit", "Error", "Submit", "Submission Success" }, Captions);
            Assert.Contains("CXL1", Read("submitted/corr-1_Repair_BANK-jo1.xml"));
        }
    }
}
