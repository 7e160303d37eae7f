// Stand-in for the system's shutdown command, which the launcher starts as shutdown.exe to reboot
// or shut down the machine. It only records what it was asked: it appends "shutdown <arguments>"
// to shutdown.log in its working directory, and prints the same.
using System;
using System.IO;

namespace Shutdown
{
    static class Program
    {
        static void Main(string[] args)
        {
            string line = "shutdown " + string.Join(" ", args);
            File.AppendAllText("shutdown.log", line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }
}
