using Renci.SshNet;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;

namespace SmartwallLauncher
{
    class LauncherController
    {
        private static LauncherController _Instance;
         
        public static LauncherController Instance {
            get {

                if ( _Instance == null ) {
                    _Instance = new LauncherController();
                }
                return _Instance;
            }
        }

        private MainWindow _MainWindow = new MainWindow();
        private LauncherController()
        {
            _MainWindow.Show();
            CheckForUpdates();
        }

        private void CheckForUpdates()
        {
            FilesManager.InstallSystem();

            try {
#if NDEBUG 
                int result = UpdateManager.CheckForUpdates();

                if (result != 0)
                {
                    if (result == 1)
                    {
                        LogLine("Update for system available.");
                    }
                    else if (result == 2)
                    {
                        LogLine("Update for content available.");
                    }
                    else if (result == 3)
                    {
                        LogLine("Update for system and content available.");
                    }
                    BeginUpdateSmartwall();
                }
                else
                {
                    UIMessageBox unavailable = new UIMessageBox();
                    if (result == 0)
                    {
                        LogToUI("No internet connection.");
                        unavailable.SetUp("Information", "No internet connection found.", ImageLoader.GetMediaItem(ImageLoader.System.FATAL_ERROR));
                    }
                    else
                    {
                        LogToUI("Unable to check for updates.");
                        unavailable.SetUp("Information", "Unable to check for updates." + Environment.NewLine + "Advised to check for updates of the system and content manually.", ImageLoader.GetMediaItem(ImageLoader.System.WARNING));
                    }
                    unavailable.AddButton("Launch offline", EndUpdateSmartwall);
                    unavailable.AddButton("Abort", OnCloseRequest);
                    unavailable.ShowDialog();
                }
#else
                EndUpdateSmartwall();
#endif
            }
            catch (Exception e)
            {
                LogLine(e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        private void BeginUpdateSmartwall()
        {
            LogLine("installing system");
            FilesManager.InstallSystem();
            LogLine("installed system");

            LogLine("updating games");
            UpdateManager.CheckConnectionToFileServer();
            foreach (string folder in FilesManager.GetAllContentFolders())
            {
                UpdateManager.UpdateGame(folder);
            }

            LogLine("updated games");
        }

        public void EndUpdateSmartwall()
        {
            LogLine("Launching system...");
            Process p = Process.Start(FilesManager.SYSTEM_FILE_LOCATION);

            p.WaitForExit();

            LogLine("Game closed.");
            Thread.Sleep(2000);
            OnCloseRequest();
        }

        public void OnCloseRequest()
        {
            Environment.Exit(0);
        }

        public void LogToUI(string line)
        {
            _MainWindow.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(
                    delegate () {
                        _MainWindow.AddLineToLog(line);
                    }
            ));
        }

        public void ChangeLastLineInLog(string newLine)
        {
            _MainWindow.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(
                    delegate () {
                        _MainWindow.ChangeLastLine(newLine);
                    }
            ));
        }

        #region calls from other thread

        /// <summary>
        /// Adds a line to the information log.
        /// This method contains a dispatcher.
        /// </summary>
        /// <param name="informationText"></param>
        private void LogLine(string informationText)
        {
            _MainWindow.Dispatcher.Invoke(
                DispatcherPriority.Normal,
                new Action(
                    delegate ()
                    {
                        _MainWindow.AddLineToLog(informationText);
                    }
            ));
        }

        #endregion
    }
}
