/*
 * Starts the central executable that sits beside the launcher as a hidden process and reports its
 * exit back to the controller. The process is kept in a static field, so no second one starts
 * while one is tracked. The Exited handler reads the exit code, clears that field and queues
 * LauncherController.CentralShutdown on the dispatcher, where the code picks the next step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SmartwallLauncher
{
    class BootManager
    {
        static Process _Central;

        public static bool BootCentralApplication(bool pendingUpdates)
        {
            bool res = false;
            if (_Central == null)
            {
                // Built from the launcher assembly's folder, not the working directory.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + System.IO.Path.DirectorySeparatorChar + "Smartwall.exe";
                if (File.Exists(path))
                {
                    ProcessStartInfo info = new ProcessStartInfo(path);
                    info.WindowStyle = ProcessWindowStyle.Hidden;
                    if (pendingUpdates)
                    {
                        info.Arguments = "UpdateNeeded";
                    }
                    try
                    {
                        _Central = Process.Start(info);
                        // Exited is raised only with this set, and the handler then clears
                        // _Central so that a later boot can start again.
                        _Central.EnableRaisingEvents = true;
                        _Central.Exited += CentralApplicationShutdownHandler;
                        LauncherController.Instance.LogToUI("Central Started.");
                        res = true;
                    }
                    catch (FileNotFoundException)
                    {

                    }
                }
                else
                {
                    LauncherController.Instance.LogToUI("Missing Smartwall.exe");
                }
            }

            return res;
        }

        private static void CentralApplicationShutdownHandler(object sender, System.EventArgs e)
        {
            Process p = sender as Process;
            int ret = p.ExitCode;
            p.Dispose();
            _Central = null;

            // Exited runs on a worker thread, so CentralShutdown, which touches the form, is
            // posted to the UI dispatcher without waiting.
            LauncherController.Instance.MainThread.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => LauncherController.Instance.CentralShutdown(ret)));
        }
    }
}
