/*
 * Drives the launcher's handling of the central application through the recording Smartwall.exe
 * and shutdown.exe. Each test starts a launcher in a fresh folder, then either boots it or queues
 * CentralShutdown with a chosen exit code. It then reads the launcher's log, the recorded command
 * lines and the files left behind. SMARTWALL_EXIT_CODE sets what the recorded Smartwall returns,
 * and each test that expects a shutdown first calls NewWorkingDirectory so shutdown.log lands in a
 * new folder.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace SmartwallLauncher.Tests
{
    public class CentralTests : TestFolders
    {
        [Fact]
        public void BootStartsSmartwallBesideTheLauncherAndItsExitCodeDecides()
        {
            string folder = NewFolder();
            string shutdownLog = NewWorkingDirectory();
            // Set before Run so the Smartwall process started during the boot inherits it, and
            // cleared once Run has returned so later tests get the default of 0.
            Environment.SetEnvironmentVariable("SMARTWALL_EXIT_CODE", "1");
            Launcher l = Launcher.StartIn(folder);

            // The lambda captures nothing, so it can run in the launcher's AppDomain; passing true
            // is expected to start Smartwall with UpdateNeeded, as the last assertion checks.
            Assert.True(l.Run(() => BootManager.BootCentralApplication(true)));
            Environment.SetEnvironmentVariable("SMARTWALL_EXIT_CODE", null);
            Assert.EndsWith("Central Started.", l.Log);
            // Exit code 1 is expected to end in a restart request; WaitForFile polls because
            // shutdown.log is written by a separate process.
            Assert.Equal("shutdown -r -t 5" + Environment.NewLine, WaitForFile(shutdownLog));
            Assert.Equal("Smartwall UpdateNeeded" + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "Smartwall.log")));
        }

        [Fact]
        public void BootWithoutSmartwallLogsItsAbsence()
        {
            string folder = NewFolder();
            Launcher l = Launcher.StartIn(folder);
            // Deleted after StartIn, since StartIn copies every file of the test's base directory,
            // Smartwall.exe included, into the folder.
            File.Delete(Path.Combine(folder, "Smartwall.exe"));

            Assert.False(l.Run(() => BootManager.BootCentralApplication(false)));
            Assert.EndsWith("Missing Smartwall.exe", l.Log);
        }

        [Fact]
        public void AnotherExitCodeRestartsSmartwall()
        {
            string folder = NewFolder();
            NewWorkingDirectory();
            Launcher l = Launcher.StartIn(folder);
            // This server is never started, so nothing listens at its address.
            l.UseServer(new Server("").Url);

            // Queued on the UI thread through Main.BeginInvoke; the test name treats 7 as an exit
            // code that is neither an update nor a shutdown, which should restart Smartwall.
            l.OnUiThread(() => LauncherController.Instance.CentralShutdown(7));

            Assert.Contains("Central stopped unexpectently, restarting...\r\nCentral Started.", l.WaitFor("Central Started."));
            // The restarted Smartwall gets no arguments, so its log line is the name followed by
            // one space.
            Assert.Equal("Smartwall " + Environment.NewLine, WaitForFile(Path.Combine(folder, "Smartwall.log")));
        }

        [Fact]
        public void ExitCode4WaitsForAConnectionThenUpdatesAndReboots()
        {
            string folder = NewFolder();
            Launcher l = UpdateTests.StartOldSystem(folder);

            using (Server server = new Server("system 2"))
            {
                l.UseServer(server.Url);
                l.OnUiThread(() => LauncherController.Instance.CentralShutdown(4));
                // With the server not yet started, three seconds must pass with no download and no
                // SmartwallSystem.zip in ApplicationData.
                Thread.Sleep(3000);
                Assert.DoesNotContain("Downloading", l.Log);
                Assert.False(File.Exists(Path.Combine(Config, "SmartwallSystem.zip")));

                // Only once the server listens may the update proceed; AssertUpdatedAndRebooted
                // then waits for it.
                server.Start();
                UpdateTests.AssertUpdatedAndRebooted(l, folder);
            }
        }
    }
}
