/*
 * Entry point that builds the launcher form, whose constructor runs startup, and then runs its
 * message loop.
 */
using System;
using System.Windows.Forms;

namespace SmartwallLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Main m = new Main();

            Application.Run(m);
        }
    }
}
