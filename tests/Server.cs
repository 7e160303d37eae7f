/*
 * Serves update files over HTTP from a temporary folder by running python3's http.server bound to
 * 127.0.0.1. The constructor only picks a port and writes the files. A Server that is never
 * started therefore gives an address with nothing listening, which the tests use as an unreachable
 * update server. Start launches the process and waits until the port accepts connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SmartwallLauncher.Tests
{
    /// <summary>
    /// The stand-in update server: python3's static HTTP server on 127.0.0.1, serving a folder with
    /// the connection check's file, the system's README.md and the system zip.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public readonly string Folder = TestFolders.NewFolder();
        public readonly string Url;
        readonly int _Port;
        Process _Process;

        public Server(string readme)
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so python3 can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + _Port;

            // The connection check fetches this file, which can stay empty.
            File.WriteAllText(Path.Combine(Folder, "generate_204"), "");
            File.WriteAllText(Path.Combine(Folder, "README.md"), readme);
            // The zip holds a Smartwall-master folder at its root, because CreateFromDirectory is
            // told to include the base directory's name.
            string system = Path.Combine(TestFolders.NewFolder(), "Smartwall-master");
            Directory.CreateDirectory(Path.Combine(system, "Modules"));
            File.WriteAllText(Path.Combine(system, "README.md"), readme);
            File.WriteAllText(Path.Combine(system, "Modules", "Module.dll"), "module");
            ZipFile.CreateFromDirectory(system, Path.Combine(Folder, "master.zip"), CompressionLevel.NoCompression, true);
        }

        public Server Start()
        {
            _Process = Process.Start(new ProcessStartInfo("python3",
                "-m http.server " + _Port + " --bind 127.0.0.1 --directory \"" + Folder + "\"") { UseShellExecute = false });
            // Tries up to 100 connects, 100 ms apart, about ten seconds in all; if none succeeds,
            // Start still returns.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", _Port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return this;
        }

        public void Dispose()
        {
            // On a server that was never started there is no process, and Dispose does nothing.
            if (_Process != null)
                _Process.Kill();
        }
    }
}
