// Stand-in for the programs that the launcher starts, built twice: as Smartwall.exe (the central
// application, another program) and as shutdown.exe (the system's shutdown command). It records
// how it was called: it appends "<name> <arguments>" to <name>.log beside itself (for shutdown.exe,
// that is the working directory, where Mono finds it), prints the same, and exits with the code in
// <NAME>_EXIT_CODE, such as SMARTWALL_EXIT_CODE (0 when it is unset).
using System;
using System.IO;

namespace Stubs
{
    static class Recorder
    {
        static int Main(string[] args)
        {
            string name = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
            string line = name + " " + string.Join(" ", args);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log"), line + Environment.NewLine);
            Console.WriteLine(line);
            return int.Parse(Environment.GetEnvironmentVariable(name.ToUpperInvariant() + "_EXIT_CODE") ?? "0");
        }
    }
}
