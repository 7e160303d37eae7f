using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows;

namespace SmartwallLauncher
{
    class Updater
    {
        static Task _Update;
        public static bool NeedsUpdates = false;
        
        public static void CheckForUpdates()
        {
            LauncherController.Instance.LogToUI("Checking version");
            var info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.FileName = "C:\\Program Files\\Git\\bin\\git.exe";
            info.Arguments = "remote -v update";
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var p = Process.Start(info);
            // Standard output is read to its end before standard error, and both before
            // WaitForExit, so git cannot block on a full output pipe while the launcher waits.
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Close();
            LauncherController.Instance.LogToUI("Fetched remote references.");
            // The same start info is reused, so the program, folder, window and redirection settings
            // carry over from the fetch.
            info.Arguments = "status -uno";
            p = Process.Start(info);
            output = p.StandardOutput.ReadToEnd();
            error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Close();
            // Any stderr text is logged as a failure and ends the check.
            if (!string.IsNullOrEmpty(error))
            {
                LauncherController.Instance.LogToUI("Failed to check versions.");
                return;
            }

            // Lines are split on "\n" with empty lines dropped, so a trailing "\r" stays on each
            // line; a status output with fewer than two lines counts as up to date.
            var results = output.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // check if we are behind
            if (results.Length > 1 && (results[1].Contains("Your branch is behind") || results[1].Contains("diverged")))
            {
                NeedsUpdates = true;
                LauncherController.Instance.LogToUI("Updates are availible.");
            }
            else
            {
                NeedsUpdates = false;
                LauncherController.Instance.LogToUI("Smartwall is up to date.");
            }
        }

        /// <summary>
        /// Begin an update of Smartwall from its git remote
        /// </summary>
        /// <param name="callback">A function to call on completion.</param>
        /// <param name="mainThread">The dispatcher of the main thread to allow captureing output.</param>
        public static void BeginUpdate(Action<int> callback, Dispatcher mainThread)
        {
            if (_Update == null)
            {
                _Update = Task.Factory.StartNew(() => { UpdateSmartwall(callback, mainThread); });
            }
            else if (_Update.IsCompleted || _Update.IsCanceled || _Update.IsFaulted)
            {
                _Update = Task.Factory.StartNew(() => { UpdateSmartwall(callback, mainThread); });
            }
        }

        private static void UpdateSmartwall(Action<int> callback, Dispatcher callingThread)
        {
            var info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.FileName = "C:\\Program Files\\Git\\bin\\git.exe";
            info.Arguments = "pull -X theirs";
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var p = Process.Start(info);
            p.OutputDataReceived += OutputDataRecieve;
            // Stdout is read asynchronously into the log while stderr is read synchronously, which
            // keeps the two pipes from blocking each other.
            p.BeginOutputReadLine();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Close();
            // exitCode is 1 only when git wrote nothing to stderr and 0 otherwise, so callers get
            // 1 for a quiet pull and 0 for any stderr text.
            int exitCode = 0;
            if (string.IsNullOrEmpty(error))
            {
                exitCode = 1;
            }

            // When local edits block the pull, they are committed and the pull is retried by
            // recursion; a commit that fails ends the update through the callback instead.
            if (error.Contains("files would be overwritten") && CommitChanges())
            {
                UpdateSmartwall(callback, callingThread);
            }
            else
            {
                // The callback is queued on the caller's dispatcher so it runs on that thread
                // rather than on the task's worker thread.
                callingThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => callback.Invoke(exitCode)));
            }
        }

        /// <returns>Returns true if the changes were committed</returns>
        private static bool CommitChanges()
        {
            var info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.FileName = "C:\\Program Files\\Git\\bin\\git.exe";
            info.Arguments = "add -A";
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var p = Process.Start(info);
            p.OutputDataReceived += OutputDataRecieve;
            p.BeginOutputReadLine();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Close();

            info = new ProcessStartInfo();
            info.CreateNoWindow = false;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.FileName = "C:\\Program Files\\Git\\bin\\git.exe";
            info.Arguments = "commit -m settingupdate";
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            p = Process.Start(info);
            p.OutputDataReceived += OutputDataRecieve;
            p.BeginOutputReadLine();
            error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            bool committed = p.ExitCode == 0;
            p.Close();
            return committed;
        }

        /// <summary>
        /// The event fires with null Data once the stream closes, and that call is skipped.
        /// </summary>
        private static void OutputDataRecieve(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data == null) return;
            LauncherController.Instance.LogToUI(outLine.Data);
        }
    }
}
