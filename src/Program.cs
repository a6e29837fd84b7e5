/*
 * Starts the setup window: RennoRix.exe --setup <ipc folder> runs SetupWindow on that folder and
 * returns SetupWindow.ExitCode as the process exit code.
 */
using System;
using System.Windows.Forms;

namespace TelleMex.Manager
{
    internal static class Program
    {
        /// <summary>
        /// Runs the window until it closes; without --setup and a folder, ipc stays null.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string ipc = args.Length > 1 && args[0] == "--setup" ? args[1] : null;
            Application.EnableVisualStyles();
            Application.Run(new SetupWindow(ipc));
            return SetupWindow.ExitCode;
        }
    }
}
