/*
 * Decides whether updates are needed, applies them, and reports progress through
 * LauncherController. CheckForUpdates first runs a connectivity probe, then returns a sum of
 * flags. The system path compares a remote README with the local copy. It then downloads an
 * archive asynchronously, and the completion handler reinstalls through FilesManager. Game updates
 * compare integer version files with copies fetched through FileServerController and reinstall
 * with DownloadAndInstall. The static WebClient field and the progress counter are shared between
 * the download start, its progress callback and its completion handler.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace SmartwallLauncher
{
    static class UpdateManager
    {

        /// <summary>
        /// The result adds 1 for a system update and 2 for a content update, so system only gives 1
        /// and both give 3. A result of 0 means either offline or no update. CheckForContentUpdates
        /// returns false here, so only 0 or 1 can come back.
        /// </summary>
        public static int CheckForUpdates()
        {
            if (!CheckInternetConnection()) return 0;

            int result = 0;

            if (CheckForSystemUpdates())
                result += 1;
            if (CheckForContentUpdates())
                result += 2;

            return result;
        }

        public static bool CheckInternetConnection()
        {
            bool isAvailable = false;
            try
            {
                // Opening the stream without an exception counts as connected; the body is never
                // read. Any exception, such as a DNS failure, a timeout or an HTTP error status,
                // gives false.
                using (var client = new WebClient())
                {
                    using (var stream = client.OpenRead(CONNECTION_CHECK_URL))
                    {
                        isAvailable = true;
                    }
                }
            }
            catch
            {
                isAvailable = false;
            }

            return isAvailable;
        }

        #region version info retrieval


        /// <summary>
        /// Reports an update when the remote README is non-empty and the local README is missing or
        /// differs from it. The comparison is exact string equality, so even a line-ending
        /// difference counts as an update.
        /// </summary>
        private static bool CheckForSystemUpdates()
        {
            bool update = false;
            try
            {
                WebRequest request = WebRequest.Create(SYSTEM_README_URL);
                string result;
                using (WebResponse response = request.GetResponse())
                {
                    // Get the response stream.
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        // Open the stream using a StreamReader for easy access.
                        using (StreamReader reader = new StreamReader(dataStream))
                        {
                            // Read the content.
                            result = reader.ReadToEnd();
                        }
                    }
                }

                // An empty remote response is treated as no update, not as a difference.
                if (!String.IsNullOrEmpty(result))
                {
                    
                    if ( File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md")) )
                    {
                        string s = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.md"));

                        if (!s.Equals(result))
                            update = true;
                    } else
                    update = true;
                }
            }
            catch(WebException)
            {

            }
            catch (Exception)
            {
                // A failure reading the local README also reports no update.
                update = false;
            }

            return update;
        }

        private static bool CheckForContentUpdates()
        {
            bool update = false;


            return update;
        }
        #endregion


        /// <summary>
        /// Only starts the asynchronous download and returns. The rest of the work continues in
        /// EndDownloadSystemFiles.
        /// </summary>
        public static void UpdateSystem()
        {
            StartDownloadSystemFiles();
        }

        private static void DoneUpdateSystem()
        {
            LauncherController.Instance.LogToUI("Core System updated.");
            // EndUpdateSmartwall blocks until the launched system process exits, then calls
            // Environment.Exit, so this call does not return.
            LauncherController.Instance.EndUpdateSmartwall();
        }

        public static void UpdateContent()
        {

        }

        #region Downloading file style

        /// <summary>
        /// Created in StartDownloadSystemFiles and disposed in EndDownloadSystemFiles. Starting a
        /// second download before the first completes would overwrite this field.
        /// </summary>
        static WebClient wc = null;

        /// <summary>
        /// The per-user application data folder. It receives the system archive and is also the
        /// root that game folders and version files are resolved against.
        /// </summary>
        public static string DOWNLOAD_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public static string SYSTEM_DOWNLOAD_FILENAME = "SmartwallSystem.zip";
        /// <summary>
        /// Only reachability of this URL matters for the connectivity check.
        /// </summary>
        public static string CONNECTION_CHECK_URL = "http://google.com/generate_204";
        public static string SYSTEM_README_URL = "https://files.example/Smartwall/master/README.md";
        public static string SYSTEM_DOWNLOAD_URL = "https://files.example/Smartwall/archive/master.zip";

        static private void StartDownloadSystemFiles()
        {
            // Writes the empty ten-slot bar as a new last log line. DownloadProgressCallback later
            // replaces that line in place.
            LauncherController.Instance.LogToUI("Downloading system: [          ]");
            wc = new WebClient();
            // Sends a browser-like user-agent string built from the OS and runtime version
            // strings.
            wc.Headers.Add("user-agent", String.Format("Chrome/18.0.1025.133(compatible; MSIE 6.0; {0}; .NET CLR {1};)", Environment.OSVersion.VersionString, Environment.Version));
            wc.DownloadProgressChanged += DownloadProgressCallback;
            wc.DownloadFileCompleted += EndDownloadSystemFiles;
            // The third argument is the user-state object handed back in the completion event's
            // UserState. The handler never reads it.
            wc.DownloadFileAsync(new Uri(SYSTEM_DOWNLOAD_URL), DOWNLOAD_FOLDER + Path.DirectorySeparatorChar + SYSTEM_DOWNLOAD_FILENAME, "bc8e8f3f5d9e819d17e6e04e90896c67631c45e9");
        }

        /// <summary>
        /// The bar segment count (0 to 10) last drawn. The log is redrawn only when the count
        /// changes, which limits dispatcher calls.
        /// </summary>
        static volatile int _PrevousPercentageLines = 0;
        static object _DownloadProgressLockObject = new object();

        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            StringBuilder bar = new StringBuilder();
            int nrOfLines;
            // When the total size is unknown (-1), the bar cycles every 1,000,000 bytes. For
            // example, 2,350,000 bytes gives 23.5, truncated to 23, and 23 % 10 = 3 segments. With
            // a known size, 47% gives 4 segments.
            if (e.TotalBytesToReceive == -1)
            {
                nrOfLines = (int)(e.BytesReceived / 100000f) % 10;
            }
            else
            {
                nrOfLines = e.ProgressPercentage / 10;
            }

            // The lock makes the compare and the update of the shared counter atomic if progress
            // events overlap.
            lock(_DownloadProgressLockObject)
            {
                if (_PrevousPercentageLines != nrOfLines )
                {
                    _PrevousPercentageLines = nrOfLines;
                    bar.Append('|', nrOfLines);
                    bar.Append(' ', 10 - nrOfLines);
                    // For example, 4 segments renders "[||||      ]" in place of the previous last
                    // line.
                    LauncherController.Instance.ChangeLastLineInLog("Downloading system: [" + bar.ToString() + "]");
                }
            }
        }

        private static void EndDownloadSystemFiles(object sender, AsyncCompletedEventArgs e)
        {
            // Disposed first so the client is released on both the success and the error path.
            wc.Dispose();
            if (e.Error == null)
            {
                LauncherController.Instance.LogToUI("Download complete.");
                LauncherController.Instance.LogToUI("Cleaning up old installation.");
                // The old installation is removed before installing again. On the error branch the
                // system is not launched, and the error is only logged.
                FilesManager.UninstallSystem();
                FilesManager.InstallSystem();
                DoneUpdateSystem();
            }
            else
            {
                LauncherController.Instance.LogToUI(e.Error.ToString());
            }
        }
        #endregion


        #region file server style

        /// <summary>
        /// A single controller instance is shared by the connection check, DownloadAndInstall and
        /// UpdateGame.
        /// </summary>
        private static FileServerController _FileServer = new FileServerController();

        public static bool CheckConnectionToFileServer()
        {

            return _FileServer.PingFileserver();
        }

        /// <summary>
        /// Downloads one file and installs it under DOWNLOAD_FOLDER. A name without an extension is
        /// treated as a folder that holds a same-named zip.
        /// </summary>
        public static void DownloadAndInstall(string fileToDownload, string destinationOfFile)
        {
            Console.WriteLine("Downloading from file server...");

            if (Path.GetExtension(fileToDownload).Equals(string.Empty))
            {
                // For example, "Pong" becomes Path.Combine("Pong", "Pong.zip").
                fileToDownload = Path.Combine(fileToDownload, Path.GetFileName(fileToDownload) + ".zip");
            }




            string p = _FileServer.DownloadFileFromFileServer(fileToDownload);
            // An empty path means the server check failed, so the method returns without
            // installing anything.
            if (p.Equals(String.Empty))
            {
                Console.WriteLine("Failed to download file from server.");
                return;
            }
            
            Console.WriteLine("Installing file");
            destinationOfFile = Path.Combine(DOWNLOAD_FOLDER, destinationOfFile);

            // Tests the possibly rewritten name, so folder-style names always take the zip route.
            if (Path.GetExtension(fileToDownload).Equals(".zip"))
            {
                FilesManager.InstallFromZipFile(p, destinationOfFile);
            } else
            {
                if (!Directory.Exists(destinationOfFile))
                    Directory.CreateDirectory(destinationOfFile);

                // The copy keeps the random temporary name from the download and overwrites any
                // file with that name. The temporary file is then removed.
                File.Copy(p, Path.Combine(destinationOfFile, Path.GetFileName(p)), true);
                File.Delete(p);
            }

            Console.WriteLine("Done");
        }

        #endregion

        /// <summary>
        /// The same file name is used both for the local copy inside each game folder and for the
        /// remote path on the file server.
        /// </summary>
        static string _VersionFileName = "VersionFile.txt";

        /// <summary>
        /// A missing or non-integer local version forces a full reinstall. Otherwise the remote
        /// version is fetched and a reinstall happens only when the local version is lower: local 3
        /// with remote 5 reinstalls, while local 5 with remote 3 or 5 does nothing.
        /// </summary>
        public static void UpdateGame(string pathOfGame)
        {
            Console.WriteLine("Get local version");
            string versionPath = Path.Combine(DOWNLOAD_FOLDER, pathOfGame, _VersionFileName);

            if (!File.Exists(versionPath))
            {
                Console.WriteLine("there is no version or the game is not installed at all");
                DownloadAndInstall(pathOfGame, pathOfGame);
                return;
            }

            string lVersion = File.ReadAllText(versionPath);
            int lVersionNumber = 0;

            if (!Int32.TryParse(lVersion, out lVersionNumber))
            {
                Console.WriteLine("version number is currupted");
                DownloadAndInstall(pathOfGame, pathOfGame);
                return;
            }

            Console.WriteLine("local version " + lVersionNumber);

            Console.WriteLine("Get remote version");
            string rPath = _FileServer.DownloadFileFromFileServer(Path.Combine(pathOfGame, _VersionFileName));
            // A failed download yields empty text, which TryParse rejects, so the update stops at
            // the next check.
            string rVersion = rPath.Equals(String.Empty) ? String.Empty : File.ReadAllText(rPath);
            int rVersionNumber = 0;

            if ( !Int32.TryParse(rVersion, out rVersionNumber))
            {
                Console.WriteLine("somthing wrong with the download");
                return;
            }

            Console.WriteLine("remote version " + rVersionNumber);

            if ( lVersionNumber < rVersionNumber)
            {
                Console.WriteLine("Newer version online");
                DownloadAndInstall(pathOfGame, pathOfGame);
            }

            // Removes the downloaded remote version file. This line is reached only when the
            // remote version parsed.
            File.Delete(rPath);

        }
    }
}
