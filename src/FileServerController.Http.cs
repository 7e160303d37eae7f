/*
 * Talks to a fixed HTTP file server. It asks whether a file exists by reading a response header.
 * It downloads files into UpdateManager's download folder, each under a random name. A download
 * runs only when UpdateManager's shared connectivity check passes. Otherwise the method returns an
 * empty path, and UpdateManager's callers test for that empty path to detect a failed download.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace SmartwallLauncher
{
    class FileServerController
    {
        private string _Url = "http://10.42.0.1/";

        public bool ProvidFileExists(string filename)
        {
            string url = Path.Combine(_Url, "IsFileAvailable", filename);
            using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
            {
                // Boolean.Parse throws if the "found" header is missing or holds anything other
                // than true or false.
                string code = response.GetResponseHeader("found");
                return Boolean.Parse(code);
            }
        }

        public bool PingFileserver()
        {
            // Reachability is judged by UpdateManager's general internet probe, not by contacting
            // this server.
            return UpdateManager.CheckInternetConnection();
        }

        public void UploadFileToFileserver(string path)
        {

        }

        public string DownloadFileFromFileServer(string fileToDownload)
        {
            string result = string.Empty;
            if (PingFileserver())
            {
                string url = Path.Combine(_Url, "GetFile", fileToDownload);

                using (WebClient wc = new WebClient())
                {
                    // A random name avoids clashes between downloads. Callers get this path back
                    // and must move or delete the file.
                    result = Path.Combine(UpdateManager.DOWNLOAD_FOLDER, Path.GetRandomFileName());
                    wc.DownloadFile(url, result);
                }
            }

            return result;
        }
    }
}
