/*
 * Stand-in, compiled only off Windows: the WebView2 runtime exists only there. It does the host's
 * part plainly (user data folder, a virtual host mapped to a folder, navigation events) and plays
 * the page through the console: once a page has loaded, each line of standard input is raised on
 * the UI thread as a WebMessageReceived, and each PostWebMessageAsJson is one line of standard
 * output.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    internal class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;

        /// <summary>
        /// Creates the core at once; the environment holds nothing the stand-in needs.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    internal enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    internal enum CoreWebView2WebErrorStatus { Unknown }

    internal sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Creates the user data folder, as the runtime does.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    internal sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    internal sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    internal sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    internal sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString() => _message;
    }

    internal sealed class CoreWebView2
    {
        private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        private readonly Control _view;
        private string _host, _folder;
        private Thread _page;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067
        /// <summary>
        /// Never raised: the console page opens no windows.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Serves host from folder, which must exist.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind)
        {
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
            _host = host;
            _folder = folder;
        }

        /// <summary>
        /// Succeeds when uri names a file under the mapped folder; the first success starts
        /// reading the page's messages from standard input.
        /// </summary>
        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            string prefix = "https://" + _host + "/";
            bool ok = _host != null && uri.StartsWith(prefix) && File.Exists(Path.Combine(_folder, uri.Substring(prefix.Length)));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
            if (!ok || _page != null) return;
            _page = new Thread(ReadPage) { IsBackground = true };
            _page.Start();
        }

        /// <summary>
        /// Raises each input line as a page message on the UI thread, until input ends or the
        /// window is gone.
        /// </summary>
        private void ReadPage()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string message = line;
                try { _view.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)))); }
                catch (InvalidOperationException) { return; }
            }
        }

        /// <summary>
        /// Writes json as one line of standard output.
        /// </summary>
        public void PostWebMessageAsJson(string json)
        {
            lock (Output) Output.WriteLine(json);
        }
    }
}
