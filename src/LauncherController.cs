/*
 * Drives the launcher from startup until the central process exits. Start checks the licence,
 * prunes unlicensed games, asks UpdateManager for updates and boots the central process. On exit,
 * CentralShutdown turns the exit code into a shutdown, reboot, update or restart. Work that needs
 * the network can wait in a queue until a background poll sees a connection, and the queue is then
 * drained on the UI dispatcher. All UI calls go through MainThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace SmartwallLauncher
{
    class LauncherController
    {
        static LauncherController _Instance;

        /// <summary>
        /// Created lazily. Main's constructor makes the first access, so the dispatcher captured
        /// here belongs to the form's thread.
        /// </summary>
        public static LauncherController Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LauncherController();
                }
                return _Instance;
            }
        }

        Queue<Action> _ActionsWaitingForinternet = new Queue<Action>();
        Task _WaitForConnection;

        bool _ThereWasUnlicencedContent = false;

        /// <summary>
        /// Set by CentralShutdown before an update; EndUpdateSmartwall acts on it.
        /// </summary>
        AfterUpdate WhatToDoAfterUpdate = AfterUpdate.REBOOT_PC;

        Main _UI;
        public Dispatcher MainThread;

        private LauncherController()
        {
            MainThread = Dispatcher.CurrentDispatcher;
        }

        public void Start(Main ui)
        {
            _UI = ui;
            LogToUI("Checking for old launcher.");
            FilesManager.CheckAndRemoveOldLauncher();

            LogToUI("Retrieving Licence.");
            LicenceManager.FetchLicence();
            LicenceManager.CleanLicence();

            LogToUI("Checking Licence access.");
            // Unless the licence key matches this machine, startup stops here and the central
            // process is not booted.
            if (!LicenceManager.CheckLicenceID())
            {
                LogToUI("Licence is invalid, please contact your retailer.");
                return;
            }

            _ThereWasUnlicencedContent = LicenceManager.DeleteUnlicencedContent();
            if(_ThereWasUnlicencedContent)
            {
                LogToUI("Some licences have expired.");
            }

            LogToUI("Checking for updates.");
            int pendingUpdateCode = UpdateManager.CheckForUpdates();

            // As this code reads the update codes, 1 or 3 mean a system update, other values above
            // 1 a content update, and the rest mean up to date.
            if(pendingUpdateCode == 1 || pendingUpdateCode == 3)
            {
                LogToUI("There are system updates.");
            }
            else if(pendingUpdateCode > 1)
            {
                LogToUI("There are content updates.");
            }
            else
            {
                LogToUI("Smartwall is up to date.");
            }

            LogToUI("Booting system.");

            // Any code above zero starts the central process with its update argument. If it
            // cannot be started, the same path as exit code 3 runs.
            if (BootManager.BootCentralApplication(pendingUpdateCode> 0))
            {
                _UI.HideView();
            }
            else
            {
                CantralMissing();
            }
        }

        private void CantralMissing()
        {
            CentralShutdown(3);
        }

        /// <summary>
        /// Runs on the UI thread. Code 0 shuts the PC down and 1 restarts it after five seconds.
        /// Codes 2 and 3 record a shutdown or a restart for after the update and then start
        /// updating, and 4 first waits for internet. Any other code boots the central process
        /// again.
        /// </summary>
        public void CentralShutdown(int exitCode)
        {
            _UI.ShowView();
            switch (exitCode)
            {
                case 0:
                    {
                        Process.Start("shutdown.exe", "-s -t 5");
                        break;
                    }
                case 1:
                    {
                        Process.Start("shutdown.exe", "-r -t 5");
                     break;
                    }
                case 2:
                    {
                        WhatToDoAfterUpdate = AfterUpdate.SHUTDOWN_PC;
                        StartUpdateSmartwall();
                        break;
                    }
                case 3:
                    {
                        WhatToDoAfterUpdate = AfterUpdate.REBOOT_PC;
                        StartUpdateSmartwall();
                        break;
                    }
                case 4:
                    {
                        WhatToDoAfterUpdate = AfterUpdate.REBOOT_PC;
                        AwaitInternetConnection(StartUpdateSmartwall, "Missing core files");
                        break;
                    }
                default:
                    {
                        RebootCentralApplication();
                        break;
                    }
            }
        }

        private void StartUpdateSmartwall()
        {
            int uptCode = UpdateManager.CheckForUpdates();

            // Codes above 1 only log a message here; the system update runs for 1 and 3.
            if (uptCode > 1)
            {
                _UI.LogToUI("Updating content.");
            }

            if (uptCode == 1 || uptCode == 3)
            {
                _UI.LogToUI("Updating core system.");
                UpdateManager.UpdateSystem();
            }
        }

        public void EndUpdateSmartwall()
        {
            switch (WhatToDoAfterUpdate)
            {
                case AfterUpdate.REBOOT_PC:
                    Process.Start("shutdown.exe", "-r -t 5");
                    break;
                case AfterUpdate.SHUTDOWN_PC:
                    Process.Start("shutdown.exe", "-s -t 5");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// When online, the action runs at once. Otherwise it is queued and, if no poll is running,
        /// one background task checks every two seconds and then calls ConnectionRestored
        /// synchronously on the UI thread.
        /// </summary>
        private void AwaitInternetConnection(Action actionInWait, string reason = "")
        {
            if (CheckInternetConnection())
            {
                actionInWait.Invoke();
            }
            else
            {
                _ActionsWaitingForinternet.Enqueue(actionInWait);

                if(_WaitForConnection == null)
                {
                    _WaitForConnection = Task.Factory.StartNew(() =>
                    {
                        while (true)
                        {
                            if (CheckInternetConnection())
                            {
                                MainThread.Invoke(ConnectionRestored);
                                return;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                    });
                }
            }
        }

        private void ConnectionRestored()
        {
            // This is cleared before draining, so an action that finds the connection gone again
            // starts a new poll instead of waiting forever.
            _WaitForConnection = null;

            // Only the actions queued at this moment run, and one re-queued during the loop waits
            // for the next restore. For example, with 2 queued, exactly two Dequeue calls happen.
            int noOfActionsWaiting = _ActionsWaitingForinternet.Count;
            for (int i = 0; i < noOfActionsWaiting; i++)
            {
                _ActionsWaitingForinternet.Dequeue().Invoke();
            }
        }

        private bool CheckInternetConnection()
        {
            return UpdateManager.CheckInternetConnection();
        }

        private void RebootCentralApplication()
        {
            _UI.LogToUI("Central stopped unexpectently, restarting...");
            int uptCode = UpdateManager.CheckForUpdates();
            BootManager.BootCentralApplication(uptCode > 0);
        }

        public void LogToUI(string message)
        {
            // Invoke blocks the calling thread until the UI has applied the message; when called
            // on the UI thread it runs inline.
            MainThread.Invoke(() => _UI.LogToUI(message), DispatcherPriority.Normal);
        }

        public void AppendToUI(string toAdd)
        {
            MainThread.Invoke(() => _UI.AppendLog(toAdd), DispatcherPriority.Normal);
        }

        public void ChangeLastLineInLog(string newLine)
        {
            MainThread.Invoke(() => _UI.ChangeLastLine(newLine), DispatcherPriority.Normal);
        }
    }
}
