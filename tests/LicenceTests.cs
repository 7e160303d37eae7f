/*
 * Checks how LicenceManager reads and prunes the saved licence, and the content clean-up that
 * follows from it. SaveLicence writes a BinaryFormatter-serialised Licence straight to LicenceKey
 * in the temporary ApplicationData that all test classes share. Each test that needs a licence
 * therefore rewrites the file first. Some calls run directly in the test's domain and others
 * through Launcher.Run in the launcher's own domain.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace SmartwallLauncher.Tests
{
    public class LicenceTests : TestFolders
    {
        static readonly string LicenceFile = Path.Combine(Config, "LicenceKey");

        /// <summary>Saves, as the launcher does, a licence for another machine with one expired game.</summary>
        static void SaveLicence()
        {
            // The summary above marks this key as another machine's, so CheckLicenceID is expected
            // to refuse it.
            Licence lic = new Licence { Key = "0123456789ABCDEF" };
            lic.GameLicences.Add("Games/Cat/A", DateTime.Now.AddDays(30));
            // Expired one day ago, so of these three entries only two should survive FetchLicence.
            lic.GameLicences.Add("Games/Cat/Expired", DateTime.Now.AddDays(-1));
            lic.GameLicences.Add("Games/Other/B", DateTime.Now.AddDays(30));
            using (FileStream fs = File.Create(LicenceFile))
                new BinaryFormatter().Serialize(fs, lic);
        }

        [Fact]
        public void TheOldLauncherBesideTheLauncherIsRemovedAtStart()
        {
            string folder = NewFolder();
            // Any content will do; only the file's presence matters.
            File.WriteAllText(Path.Combine(folder, "SmartwallLauncherOld.exe"), "old");

            Launcher.StartIn(folder);

            Assert.False(File.Exists(Path.Combine(folder, "SmartwallLauncherOld.exe")));
        }

        [Fact]
        public void TheSavedLicenceLosesItsExpiredGamesAndItsKeyIsRefused()
        {
            SaveLicence();

            // FetchLicence is expected to return the count of games kept and to rewrite the file
            // without the expired one, as the deserialisation below shows.
            Assert.Equal(2, LicenceManager.FetchLicence());
            Assert.False(LicenceManager.CheckLicenceID());
            using (FileStream fs = File.OpenRead(LicenceFile))
            {
                Licence saved = (Licence)new BinaryFormatter().Deserialize(fs);
                Assert.Equal(new[] { "Games/Cat/A", "Games/Other/B" }, saved.GameLicences.Keys);
            }
        }

        [Fact]
        public void ACorruptLicenceFileLeavesNoLicence()
        {
            // Plain text instead of a serialised object: FetchLicence must report 0 games rather
            // than fail.
            File.WriteAllText(LicenceFile, "not a licence");

            Assert.Equal(0, LicenceManager.FetchLicence());
            Assert.False(LicenceManager.CheckLicenceID());
        }

        [Fact]
        public void GamesThatTheLicenceDoesNotHoldAreDeletedWithTheirEmptyCategory()
        {
            SaveLicence();
            string folder = NewFolder();
            // Games/Cat/A is licensed, Games/Cat/Expired has expired, and Games/Lone/C is not in
            // the licence at all.
            foreach (string game in new[] { "Games/Cat/A", "Games/Cat/Expired", "Games/Lone/C" })
            {
                Directory.CreateDirectory(Path.Combine(folder, game));
                File.WriteAllText(Path.Combine(folder, game, "game.exe"), "game");
            }
            // The Games tree is looked up relative to the working directory here, so it is pointed
            // at the folder that holds it.
            Environment.CurrentDirectory = folder;

            Launcher l = Launcher.StartIn(folder);

            Assert.True(l.Run(() => LicenceManager.DeleteUnlicencedContent()));
            Assert.True(File.Exists(Path.Combine(folder, "Games/Cat/A/game.exe")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Games/Cat/Expired")));
            // Removing Lone/C leaves Games/Lone empty, so the category goes too; Games/Cat stays
            // because A remains.
            Assert.False(Directory.Exists(Path.Combine(folder, "Games/Lone")));

            // Run needs a return value, hence the 0.
            l.Run(() => { FilesManager.UninstallAllContent(); return 0; });
            Assert.False(Directory.Exists(Path.Combine(folder, "Games")));
        }

        [Fact]
        public void WithoutAGamesFolderNothingIsDeletedAndTheLicencedGamesAreMissing()
        {
            SaveLicence();
            Launcher l = Launcher.StartIn(NewFolder());

            // No Games folder is created in the new folder, so nothing is deleted and the licensed
            // games count as missing.
            Assert.False(l.Run(() => LicenceManager.DeleteUnlicencedContent()));
            Assert.True(l.Run(() => LicenceManager.CheckForMissingContent()));
        }
    }
}
