/*
 * Folders and the local log that the setup window uses.
 */
using System;
using System.IO;

namespace TelleMex.Manager
{
    internal static class Paths
    {
        /// <summary>
        /// The ui folder beside the exe, holding setup.html.
        /// </summary>
        internal static string UiDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");

        /// <summary>
        /// Appends a time-stamped line to LocalApplicationData\TELLEMEX\setup.log; errors are ignored.
        /// </summary>
        internal static void LogLocal(string line)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELLEMEX");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "setup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
