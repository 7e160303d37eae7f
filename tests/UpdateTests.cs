/*
 * Exercises UpdateManager against the python3 HTTP server and the recording shutdown.exe.
 * CheckForUpdates compares the README.md beside the launcher with the server's. A game update must
 * leave the local version alone when its file server can't be reached. A system update must
 * replace the launcher's files, keep settings and games, and request a restart. CentralTests also
 * uses StartOldSystem and AssertUpdatedAndRebooted, so their expectations cover both exit codes
 * that lead to an update.
 */
using System;
using System.IO;
using Xunit;

namespace SmartwallLauncher.Tests
{
    public class UpdateTests : TestFolders
    {
        [Fact]
        public void CheckForUpdatesComparesTheServersReadmeWithTheLaunchersOwn()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "README.md"), "system 1");
            Launcher l = Launcher.StartIn(folder);

            using (Server server = new Server("system 1"))
            {
                l.UseServer(server.Url);
                // Before Start nothing listens, and the expected result is 0.
                Assert.Equal(0, l.Run(() => UpdateManager.CheckForUpdates()));
                server.Start();
                // The same README text on both sides still gives 0.
                Assert.Equal(0, l.Run(() => UpdateManager.CheckForUpdates()));
                File.WriteAllText(Path.Combine(folder, "README.md"), "system 0");
                // Only the local README changed; differing text gives 1.
                Assert.Equal(1, l.Run(() => UpdateManager.CheckForUpdates()));
            }
        }

        [Fact]
        public void AGameUpdateGivesUpWhenTheFileServerIsUnreachable()
        {
            string folder = NewFolder();
            // Port 1 on loopback, where nothing is expected to answer, so the game update cannot
            // connect.
            File.WriteAllText(Path.Combine(folder, "FtpServerInfo.xml"), "<FtpServerInfoContainer>"
                + "<FtpServerAdress>127.0.0.1</FtpServerAdress><FtpServerPort>1</FtpServerPort></FtpServerInfoContainer>");
            // The game's version file is placed under ApplicationData, not beside the launcher.
            string game = Path.Combine(Config, "Games", "Unreachable");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "VersionFile.txt"), "1");
            Launcher l = Launcher.StartIn(folder);

            l.Run(() => { UpdateManager.UpdateGame(Path.Combine("Games", "Unreachable")); return 0; });
            // The version file still reads 1, so the failed update overwrote nothing.
            Assert.Equal("1", File.ReadAllText(Path.Combine(game, "VersionFile.txt")));
        }

        /// <summary>
        /// Prepares a launcher's folder with an old system, and a working directory with the
        /// shutdown stand-in, and starts the launcher there.
        /// </summary>
        internal static Launcher StartOldSystem(string folder)
        {
            File.WriteAllText(Path.Combine(folder, "README.md"), "system 1");
            // Settings.xml and the Games tree must survive the update while Old.dll must go, as
            // AssertUpdatedAndRebooted checks.
            File.WriteAllText(Path.Combine(folder, "Settings.xml"), "<settings/>");
            File.WriteAllText(Path.Combine(folder, "Old.dll"), "old");
            Directory.CreateDirectory(Path.Combine(folder, "Games", "Cat", "A"));
            File.WriteAllText(Path.Combine(folder, "Games", "Cat", "A", "game.exe"), "game");
            NewWorkingDirectory();
            return Launcher.StartIn(folder);
        }

        /// <summary>Checks that the launcher in <paramref name="folder"/> holds the new system and asked for a reboot.</summary>
        internal static void AssertUpdatedAndRebooted(Launcher l, string folder)
        {
            string log = l.WaitFor("Core System updated.");
            // The progress bar is a run of | characters in brackets, padded with spaces; anything
            // may come between "Download complete." and "Core System updated.".
            Assert.Matches(@"Downloading system: \[\|+ *\]\r\nDownload complete\.(.|\r\n)*Core System updated\.", log);
            // The launcher is expected to leave SmartwallLauncherOld.exe, which the next start
            // removes, as LicenceTests checks.
            Assert.True(File.Exists(Path.Combine(folder, "SmartwallLauncherOld.exe")));
            Assert.False(File.Exists(Path.Combine(folder, "Old.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "Settings.xml")));
            Assert.True(File.Exists(Path.Combine(folder, "Games", "Cat", "A", "game.exe")));
            Assert.Equal("system 2", File.ReadAllText(Path.Combine(folder, "README.md")));
            Assert.True(File.Exists(Path.Combine(folder, "Modules", "Module.dll")));
            // The downloaded zip and the NewSys extraction folder in ApplicationData must both be
            // gone afterwards.
            Assert.False(File.Exists(Path.Combine(Config, "SmartwallSystem.zip")));
            Assert.False(Directory.Exists(Path.Combine(Config, "NewSys")));
            // Relative path: shutdown.log is in the working directory that StartOldSystem created.
            Assert.Equal("shutdown -r -t 5" + Environment.NewLine, WaitForFile("shutdown.log"));
        }

        [Fact]
        public void ExitCode3UpdatesTheSystemAndReboots()
        {
            string folder = NewFolder();
            Launcher l = StartOldSystem(folder);

            // Started before the exit code is sent, unlike the exit code 4 test, so the update can
            // go ahead at once.
            using (Server server = new Server("system 2").Start())
            {
                l.UseServer(server.Url);
                l.OnUiThread(() => LauncherController.Instance.CentralShutdown(3));
                AssertUpdatedAndRebooted(l, folder);
            }
        }
    }
}
