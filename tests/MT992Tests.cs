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
    }
}
