using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share ApplicationData, the working directory and the launcher's folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartwallLauncher.Tests
{
    /// <summary>Base of the tests: points ApplicationData (XDG_CONFIG_HOME) at a temporary folder, so no real licence is touched.</summary>
    public abstract class TestFolders
    {
        public static readonly string Config = NewFolder();

        static TestFolders()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "smartwall-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Makes a new working directory that holds the shutdown stand-in, and returns its shutdown.log.</summary>
        public static string NewWorkingDirectory()
        {
            Environment.CurrentDirectory = NewFolder();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shutdown.exe"), "shutdown.exe");
            return Path.GetFullPath("shutdown.log");
        }

        /// <summary>Waits up to ten seconds for <paramref name="file"/>, and returns its text.</summary>
        public static string WaitForFile(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(file);
        }
    }

    /// <summary>
    /// Runs the launcher as Program does, Main on its own UI thread, in a new AppDomain whose base
    /// is a copy of the launcher's folder: its singletons start anew, and an update may empty it.
    /// </summary>
    public class Launcher : MarshalByRefObject
    {
        /// <summary>Copies the launcher's files into <paramref name="folder"/> and starts it there.</summary>
        public static Launcher StartIn(string folder)
        {
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
            AppDomain domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder });
            Launcher l = (Launcher)domain.CreateInstanceFromAndUnwrap(
                Path.Combine(folder, Path.GetFileName(typeof(Launcher).Assembly.Location)), typeof(Launcher).FullName);
            l.Start();
            return l;
        }

        Main _Main;

        void Start()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                _Main = new Main();
                _Main.Shown += delegate { ready.Set(); };
                Application.Run(_Main);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
        }

        /// <summary>Runs <paramref name="f"/> (a lambda that captures nothing) in the launcher's domain.</summary>
        public T Run<T>(Func<T> f)
        {
            return f();
        }

        /// <summary>Queues <paramref name="a"/> (a lambda that captures nothing) on the launcher's UI thread.</summary>
        public void OnUiThread(Action a)
        {
            _Main.BeginInvoke(a);
        }

        /// <summary>Points UpdateManager's addresses at the stand-in update server.</summary>
        public void UseServer(string url)
        {
            UpdateManager.CONNECTION_CHECK_URL = url + "/generate_204";
            UpdateManager.SYSTEM_README_URL = url + "/README.md";
            UpdateManager.SYSTEM_DOWNLOAD_URL = url + "/master.zip";
        }

        public string Log
        {
            get { return (string)_Main.Invoke(new Func<string>(() => _Main.Controls[0].Text)); }
        }

        /// <summary>Waits up to a minute for <paramref name="line"/> in the log, and returns the log.</summary>
        public string WaitFor(string line)
        {
            for (int i = 0; i < 600 && !Log.Contains(line); i++)
                Thread.Sleep(100);
            return Log;
        }
    }
}
