/*
 * Stand-in, compiled only off Windows: Mono's shell execute never reaches xdg-open, so opening a
 * folder through the shell fails there. Inside namespace TelleMex.Manager the name Process binds
 * to this class; it hands an existing folder to xdg-open and everything else to the real Process.
 */
using System.Diagnostics;
using System.IO;

namespace TelleMex.Manager
{
    internal static class Process
    {
        public static System.Diagnostics.Process GetCurrentProcess() => System.Diagnostics.Process.GetCurrentProcess();

        /// <summary>
        /// Opens an existing folder with xdg-open when info asks for the shell.
        /// </summary>
        public static System.Diagnostics.Process Start(ProcessStartInfo info)
        {
            if (info.UseShellExecute && Directory.Exists(info.FileName))
                info = new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false };
            return System.Diagnostics.Process.Start(info);
        }
    }
}
