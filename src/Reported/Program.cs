using System;
using System.Windows.Forms;

namespace ReportedApp
{
    internal static class Program
    {
        // --selftest <file.png> saves pictures of the pages and closes by itself
        [STAThread]
        private static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--selftest");
            // A --selftest with no file after it gives null, as when the flag is absent.
            string selfTest = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
            Application.EnableVisualStyles();
            Application.Run(new MainForm(selfTest));
        }
    }
}
