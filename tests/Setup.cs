/*
 * Starts RennoRix.exe under mono as the installer does, with its own ipc and data folders: the
 * test plays the page through standard input and output, the installer through ipc files, and a
 * user through xdotool and a WM_DELETE_WINDOW message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleMex.Manager.Tests
{
    using Process = System.Diagnostics.Process;

    internal sealed class Setup : IDisposable
    {
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RennoRix.exe");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly BlockingCollection<string> _replies = new BlockingCollection<string>();
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "tellemex-test-" + Guid.NewGuid().ToString("N"));
        internal readonly Process Proc;

        /// <summary>
        /// Writes info.txt when info is given, then starts exe (the built one by default) under
        /// mono (or the given launcher) with Root as working folder and pathFirst put first on PATH.
        /// </summary>
        internal Setup(string info = null, string exe = null, string pathFirst = null, string mono = "mono")
        {
            Directory.CreateDirectory(Ipc);
            if (info != null) File.WriteAllText(Path.Combine(Ipc, "info.txt"), info);
            var start = new ProcessStartInfo(mono, "\"" + (exe ?? Exe) + "\" --setup \"" + Ipc + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Root
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            if (pathFirst != null) start.EnvironmentVariables["PATH"] = pathFirst + ":" + start.EnvironmentVariables["PATH"];
            Proc = Process.Start(start);
            Proc.OutputDataReceived += (s, e) => { if (e.Data != null) _replies.Add(e.Data); };
            Proc.BeginOutputReadLine();
        }

        internal string Ipc => Path.Combine(Root, "ipc");

        internal string Log
        {
            get
            {
                string log = Path.Combine(Root, "data", "TELLEMEX", "setup.log");
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        internal void Send(object message)
        {
            Proc.StandardInput.WriteLine(Json.Serialize(message));
            Proc.StandardInput.Flush();
        }

        /// <summary>
        /// The next reply of that type, skipping others; fails after 30 s.
        /// </summary>
        internal Dictionary<string, object> Reply(string type)
        {
            while (_replies.TryTake(out string line, 30000))
            {
                var reply = Json.Deserialize<Dictionary<string, object>>(line);
                if ((string)reply["type"] == type) return reply;
            }
            throw new TimeoutException("no " + type + " reply");
        }

        /// <summary>
        /// Sends a port check and returns the types of the replies that came before its answer,
        /// which are all that the earlier messages posted.
        /// </summary>
        internal List<string> Barrier()
        {
            Send(new { cmd = "checkPort", role = "web", port = "x" });
            var types = new List<string>();
            while (_replies.TryTake(out string line, 30000))
            {
                string type = (string)Json.Deserialize<Dictionary<string, object>>(line)["type"];
                if (type == "portCheck") return types;
                types.Add(type);
            }
            throw new TimeoutException("no portCheck reply");
        }

        internal string Read(string name) => File.ReadAllText(Path.Combine(Ipc, name));

        internal int Exit()
        {
            Assert.True(Proc.WaitForExit(30000), "still running");
            return Proc.ExitCode;
        }

        /// <summary>
        /// Runs xdotool on the test's display and returns what it printed.
        /// </summary>
        internal static string X(string args)
        {
            var x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = x.StandardOutput.ReadToEnd();
            x.WaitForExit();
            return output;
        }

        /// <summary>
        /// Asks the setup window to close, as the title bar's close button does.
        /// </summary>
        internal static void CloseWindow()
        {
            long window = long.Parse(X("search --sync --name TELLEMEX").Split('\n')[0]);
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
            var message = new long[24];
            message[0] = 33;
            message[3] = display.ToInt64();
            message[4] = window;
            message[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
            message[6] = 32;
            message[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
            XSendEvent(display, new IntPtr(window), false, IntPtr.Zero, message);
            XCloseDisplay(display);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] message);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        public void Dispose()
        {
            if (!Proc.HasExited) Proc.Kill();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
