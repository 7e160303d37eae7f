/*
 * Connects to an SFTP server using settings held in one static container, which XmlPersister loads
 * each time a controller is constructed. PingFileserver reports whether a connection opens.
 * DownloadFileFromFileServer copies one file from under the server root into the Cache folder
 * below UpdateManager.DOWNLOAD_FOLDER and returns the local path. Each call opens and disposes its
 * own client.
 */
using Renci.SshNet;
using System.IO;
using System.Net.Sockets;

namespace SmartwallLauncher
{
    class FileServerController
    {
        static FtpServerInfoContainer _ServerInfo = new FtpServerInfoContainer();

        public FileServerController()
        {
            LoadFtpInfo();
        }

        private void LoadFtpInfo()
        {
            XmlPersister.Load(string.Empty, "FtpServerInfo.xml", ref _ServerInfo, true, true);
        }

        public bool PingFileserver()
        {
            bool pingResponse = false;
            using (SftpClient client = new SftpClient(_ServerInfo.FtpServerAdress,
                _ServerInfo.FtpServerPort, _ServerInfo.Username, _ServerInfo.Password))
            {
                try
                {
                    // Only SocketException is caught, so other connection failures, such as
                    // rejected credentials, reach the caller.
                    client.Connect();
                    pingResponse = true;
                }
                catch (SocketException)
                {
                    pingResponse = false;
                }
            }
            return pingResponse;
        }


        public string DownloadFileFromFileServer(string filePathRelative)
        {
            string pathOnServer = Path.Combine(_ServerInfo.ServerRelativeRoot, filePathRelative);

            using (SftpClient client = new SftpClient(_ServerInfo.FtpServerAdress,
                _ServerInfo.FtpServerPort, _ServerInfo.Username, _ServerInfo.Password))
            {
                try
                {
                    client.Connect();
                }
                catch (SocketException)
                {
                    // An empty string tells the caller the server could not be reached.
                    return string.Empty;
                }

                string fileName = Path.GetFileName(pathOnServer);
                // Only the file name is kept, so two server files with the same name share one
                // cache path, and File.Create makes the later download replace the earlier.
                string path = Path.Combine(UpdateManager.DOWNLOAD_FOLDER, "Cache", fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                using (Stream fileStream = File.Create(path))
                {
                    client.DownloadFile(pathOnServer, fileStream);
                }

                return path;
            }
        }
    }

    public class FtpServerInfoContainer
    {
        public string FtpServerAdress = "192.168.0.101";
        public int FtpServerPort = 22;
        public string Username = "tester";
        public string Password = "password";
        public string ServerRelativeRoot = "";
    }
}
