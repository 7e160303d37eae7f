/*
 * Manages the launcher's files on disk. It removes a renamed old launcher, clears the install
 * folder while keeping protected files and folders, installs a downloaded system archive, and
 * keeps the Games folder in line with a licence. Installed games are found by walking Games down
 * to the first folders that hold files, and are stored as relative URI strings that licence keys
 * are compared with. ClearUnlicencedContent builds that list only when none exists, while
 * CheckForMissingContent rebuilds it. Both install paths extract below
 * UpdateManager.DOWNLOAD_FOLDER before copying into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SmartwallLauncher
{
    static class FilesManager
    {
        /// <summary>
        /// File names kept by the uninstall pass at any depth. A new list is built on each read.
        /// </summary>
        static List<string> filesNotToDelete
        {
            get
            {
                return new List<string>()
                {
                    "PINs.xml",
                    "BaseDepth.xml",
                    "ProjectorModule.exe.config",
                    "Settings.xml",
                    "PlayArea.xml",
                };
            }
        }

        /// <summary>
        /// Folder names the uninstall pass neither enters nor deletes, matched at any depth.
        /// </summary>
        static List<string> foldersNotToTouchWhenUninstalling
        {
            get
            {
                return new List<string>()
                {
                    ".git",
                    "Games",
                    "Modules",
                    "LocalMenu",
                };
            }
        }

        /// <summary>
        /// UninstallSystem renames the running launcher to this name so the delete pass skips it,
        /// and CheckAndRemoveOldLauncher deletes it on a later start.
        /// </summary>
        public static string NAME_FOR_OLD_LAUNCHER = "SmartwallLauncherOld.exe";

        public static string GAMES_FOLDER = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar + "Games";
        static List<string> installedGames;

        public static void CheckAndRemoveOldLauncher()
        {
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                + System.IO.Path.DirectorySeparatorChar + NAME_FOR_OLD_LAUNCHER;

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void UninstallSystem()
        {
            string currentFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string ownPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string newLauncherName = currentFolder + System.IO.Path.DirectorySeparatorChar + NAME_FOR_OLD_LAUNCHER;
            // The rename comes first because DeleteContentOfFolder then walks this same folder and
            // keeps only the renamed launcher.
            File.Move(ownPath, newLauncherName);

            DeleteContentOfFolder(currentFolder);
        }

        /// <summary>
        /// Deletes the unprotected files and subfolders of dir. It recurses into each unprotected
        /// subfolder and deletes that subfolder only if the recursion left it empty. Returns true
        /// when dir ends with no files and no subfolders, so a folder holding a kept file such as
        /// Settings.xml survives, along with each of its parents. Failed deletions are ignored and
        /// make the result false.
        /// </summary>
        private static bool DeleteContentOfFolder(string dir)
        {
            string[] files = Directory.GetFiles(dir);

            foreach (string f in files)
            {
                string fName = Path.GetFileName(f);
                // Besides the listed names, the renamed launcher and every .pdb file are kept.
                if (fName != NAME_FOR_OLD_LAUNCHER && !fName.EndsWith(".pdb") && !filesNotToDelete.Contains(fName))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            string[] dirs = Directory.GetDirectories(dir);

            foreach (string d in dirs)
            {
                string dName = Path.GetFileName(d);
                if (!foldersNotToTouchWhenUninstalling.Contains(dName))
                {
                    DirectoryInfo di = new DirectoryInfo(d);
                    // Attributes are reset so that a read-only folder does not block its deletion.
                    di.Attributes = FileAttributes.Normal;

                    if (DeleteContentOfFolder(di.FullName))
                    {
                        di.Delete(true);
                    }
                }
            }

            if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static void InstallSystem()
        {
            // Nothing happens unless the system archive has been downloaded.
            if (File.Exists(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + UpdateManager.SYSTEM_DOWNLOAD_FILENAME))
            {
                LauncherController.Instance.LogToUI("Installing new system.");
                // A leftover NewSys is removed first because ZipFile.ExtractToDirectory throws
                // when a target file already exists.
                if (Directory.Exists(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + "NewSys"))
                {
                    Directory.Delete(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + "NewSys", true);
                }
                ZipFile.ExtractToDirectory(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + UpdateManager.SYSTEM_DOWNLOAD_FILENAME, UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + "NewSys");

                // Only the contents of the named top folder inside the archive are copied into the
                // application base folder.
                CopyAll(new DirectoryInfo(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + "NewSys" + System.IO.Path.DirectorySeparatorChar + "Smartwall-master"), new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory));
                
                Directory.Delete(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + "NewSys", true);
                File.Delete(UpdateManager.DOWNLOAD_FOLDER + System.IO.Path.DirectorySeparatorChar + UpdateManager.SYSTEM_DOWNLOAD_FILENAME);
                LauncherController.Instance.LogToUI("Installation files removed.");
            }
        }

        /// <summary>
        /// Copies source into target recursively without overwriting. A file that already exists
        /// raises IOException, which is ignored, so the existing file stays as it was.
        /// </summary>
        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                try
                {
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), false);
                }
                catch (System.IO.IOException)
                {
                }
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Removes the whole Games folder with every installed game in it.
        /// </summary>
        public static void UninstallAllContent()
        {
            if (Directory.Exists(GAMES_FOLDER))
            {
                Directory.Delete(GAMES_FOLDER, true);
            }
        }

        /// <returns>Returns true if games where cleared</returns>
        public static bool ClearUnlicencedContent(Licence lic)
        {
            // Each installed entry that is not a key of the licence is deleted with its contents,
            // and emptied parents are removed up to Games. For example, with key "Games/A" and
            // installed entries "Games/A" and "Games/B/C", the code deletes Games/B/C and then the
            // now-empty Games/B, and returns true.
            bool res = false;

            // The list is built here only when none exists yet; CheckForMissingContent is the
            // method that rebuilds it.
            if (installedGames == null)
            {
                MapInstalledContent();
            }

            foreach (string path in installedGames)
            {
                if (!lic.GameLicences.Keys.Contains(path))
                {
                    // The path is the relative string from CheckFolder, so it resolves against the
                    // current working directory.
                    Directory.Delete(path, true);
                    res = true;

                    DeleteIfEmptyAndRepeatUpTree(Path.GetDirectoryName(path));
                }
            }

            return res;
        }

        /// <summary>
        /// Walks upward and deletes each folder that has no subfolders. It stops at an empty string
        /// or at a folder named games in any letter case, so after Games/B/C is removed, Games/B
        /// goes and the walk ends at Games.
        /// </summary>
        private static void DeleteIfEmptyAndRepeatUpTree(string folder)
        {
            // Stop deleting if reached games folder
            if(folder.Equals(string.Empty) || folder.ToLower().Equals("games"))
            {
                return;
            }

            if (Directory.GetDirectories(folder).Length == 0)
            {
                Directory.Delete(folder);

                DeleteIfEmptyAndRepeatUpTree(Path.GetDirectoryName(folder));
            }
        }

        public static bool CheckForMissingContent(Licence activeLicence)
        {
            // True when at least one licensed key has no matching installed entry; installed games
            // without a licence do not change the result.
            bool res = false;

            // Rebuilt on every call so the check reflects the disk as it is now.
            MapInstalledContent();

            foreach (string g in activeLicence.GameLicences.Keys)
            {
                if (!installedGames.Contains(g))
                {
                    res = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Replaces installedGames with a new list; a missing Games folder leaves it empty.
        /// </summary>
        private static void MapInstalledContent()
        {
            installedGames = new List<string>();
            if (Directory.Exists(GAMES_FOLDER))
            {
                CheckFolder(GAMES_FOLDER);
            }
        }

        /// <summary>
        /// A folder that directly holds any file counts as one game and its subfolders are not
        /// searched; otherwise each subfolder is searched. The entry is the path relative to
        /// GAMES_FOLDER as a URI. Since that base has no trailing slash, the result begins with the
        /// Games segment: for example, the app folder's Games\A\B becomes "Games/A/B".
        /// </summary>
        private static void CheckFolder(string path)
        {
            if (Directory.GetFiles(path).Length > 0)
            {
                Uri folderPath = new Uri(GAMES_FOLDER, UriKind.Absolute);
                Uri filePath = new Uri(path, UriKind.Absolute);

                installedGames.Add(folderPath.MakeRelativeUri(filePath).ToString());
            }
            else
            {
                foreach(string d in Directory.GetDirectories(path))
                {
                    CheckFolder(d);
                }
            }
        }

        /// <summary>
        /// Unzips <paramref name="zipPath"/> to <paramref name="destPath"/>. Deletes content in <paramref name="destPath"/> before before moving. Deletes <paramref name="zipPath"/> after completeion. Returns a byte with errorcodes.
        /// </summary>
        public static byte InstallFromZipFile(string zipPath, string destPath)
        {
            // Result codes are 0 for installed, 1 for an unreadable archive and 2 for a missing
            // archive.
            if (!File.Exists(zipPath))
            {
                return 2;
            }

            // Staging uses the last segment of destPath, so a destPath ending in Games\A\B stages
            // into Cache\B.
            string tempPath = Path.Combine(UpdateManager.DOWNLOAD_FOLDER, "Cache", Path.GetFileName(destPath));

            try
            {
                ZipFile.ExtractToDirectory(zipPath, tempPath);
            }
            catch (InvalidDataException)
            {
                return 1;
            }

            // The existing contents are emptied rather than the folder deleted, so destPath itself
            // stays in place.
            if (Directory.Exists(destPath))
            {
                string[] f = System.IO.Directory.GetFiles(destPath);
                foreach (string file in f)
                {
                    System.IO.File.Delete(file);
                }
                string[] d = System.IO.Directory.GetDirectories(destPath);
                foreach (string dir in d)
                {
                    Directory.Delete(dir, true);
                }
            }
            else
            {
                Directory.CreateDirectory(destPath);
            }

            // Unlike CopyAll, this copy lets an IOException propagate, and the staging folder and
            // zip are then left in place.
            CopyAllContentOfADirectory(new DirectoryInfo(tempPath), new DirectoryInfo(destPath));
            Directory.Delete(tempPath, true);
            File.Delete(zipPath);

            return 0;
        }

        private static void CopyAllContentOfADirectory(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), false);
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAllContentOfADirectory(diSourceSubDir, nextTargetSubDir);
            }
        }
    }
}
