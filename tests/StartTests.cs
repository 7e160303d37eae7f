/*
 * Checks the start-up log when there is no licence, and the ten-line limit of Main's log box.
 */
using System.IO;
using Xunit;

namespace SmartwallLauncher.Tests
{
    public class StartTests : TestFolders
    {
        [Fact]
        public void WithoutALicenceTheLauncherStopsAtTheLicenceCheck()
        {
            // With no LicenceKey in ApplicationData, start-up should stop after the licence check;
            // the log begins with an empty line.
            File.Delete(Path.Combine(Config, "LicenceKey"));
            Launcher l = Launcher.StartIn(NewFolder());

            Assert.Equal("\r\nChecking for old launcher.\r\nRetrieving Licence.\r\nChecking Licence access."
                + "\r\nLicence is invalid, please contact your retailer.", l.Log);
        }

        [Fact]
        public void LogToUIKeepsTheLastTenLinesAndChangeLastLineRewritesOnlyTheLast()
        {
            Main m = new Main();
            for (int i = 0; i < 12; i++)
                m.LogToUI("line " + i);
            m.ChangeLastLine("last");

            Assert.Equal("line 2\r\nline 3\r\nline 4\r\nline 5\r\nline 6\r\nline 7\r\nline 8\r\nline 9\r\nline 10\r\nlast",
                m.Controls[0].Text);
        }
    }
}
