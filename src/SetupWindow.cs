/*
 * Runs the setup dialog. A WebView2 page, served from a local copy of the UI folder, sends JSON
 * commands, and the form answers with folder, system and port checks. Choices reach the installer
 * only as files in the _ipc folder: ports.txt and go.txt start the install, cancel.txt or
 * finished.txt end it, and alive.txt holds this process id while the window is open. After go, a
 * timer polls state.txt and forwards each change to the page, adding a copy fraction measured from
 * bytes on disk. The static ExitCode tells the caller how the window ended: 0 finished, 1
 * cancelled or closed, 3 no WebView2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TelleMex.Manager
{
    internal sealed class SetupWindow : Form
    {
        private const string Host = "setup.tellemex";
        /// <summary>
        /// Folder shared with the installer for every exchange file; when it is null, Write logs
        /// nothing and returns false, and ReadKv resolves the bare file name instead.
        /// </summary>
        private readonly string _ipc;
        /// <summary>
        /// Install folder sent with go; PollState measures copy progress under it, and
        /// supportBundle opens its logs subfolder, using C:\TELLEMEX while it is still null.
        /// </summary>
        private string _dir;
        // ขนาดไฟล์ที่คาดไว้ (info.txt) — ใช้วัดความคืบหน้าตอน copy
        private long _expect;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(14, 18, 48)
        };
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Started only after go.txt is written; each tick reads state.txt every 700 ms, and every
        /// 3000 ms once the step is done or failed.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 700 };
        /// <summary>
        /// Signature of the last state.txt content posted, so polls that find nothing new send
        /// nothing outside the copy step.
        /// </summary>
        private string _lastState = "";

        /// <summary>
        /// Starts at 1, so any close other than finish or the WebView2 failure path reports
        /// cancellation.
        /// </summary>
        public static int ExitCode { get; private set; } = 1;

        public SetupWindow(string ipc)
        {
            _ipc = ipc;
            // Publishes this process id for as long as the window exists; FormClosed deletes the
            // file again.
            Write("alive.txt", Process.GetCurrentProcess().Id.ToString());
            Text = "ติดตั้ง TELLEMEX";
            ClientSize = new Size(860, 540);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.Manual;
            // Fit runs once the handle exists and again on every DPI change, keeping the 860x540
            // layout.
            HandleCreated += (s, e) => WindowSize.Fit(this, 860, 540);
            DpiChanged += (s, e) => WindowSize.Fit(this, 860, 540);
            // A missing or unreadable icon file is ignored and the default icon stays.
            try { Icon = new Icon(Path.Combine(Paths.UiDir, "tellemex.ico")); } catch { }

            Controls.Add(_web);
            // WebView2 setup is asynchronous, so it runs in Load; any failure from creating the
            // environment through navigation lands in the catch below.
            Load += async (s, e) =>
            {
                try
                {
                    // profile แยกจาก installer เสมอ
                    var env = await CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(Path.GetTempPath(), "tellemex-setup-webview"));
                    await _web.EnsureCoreWebView2Async(env);
                    var wv = _web.CoreWebView2;
                    wv.Settings.AreDevToolsEnabled = false;
                    wv.Settings.AreDefaultContextMenusEnabled = false;
                    wv.Settings.IsStatusBarEnabled = false;
                    // Serves the page from ReadableUiCopy's folder under the virtual host, with
                    // cross-origin requests denied.
                    wv.SetVirtualHostNameToFolderMapping(Host, ReadableUiCopy(),
                        CoreWebView2HostResourceAccessKind.DenyCors);
                    wv.NavigationCompleted += (o, a) =>
                    {
                        if (!a.IsSuccess) Paths.LogLocal("setup page failed: " + a.WebErrorStatus);
                        else Paths.LogLocal("setup page loaded");
                    };
                    wv.NavigationStarting += (o, a) =>
                    {
                        // Cancels every navigation outside the virtual host, including links the
                        // page itself follows.
                        if (!a.Uri.StartsWith("https://" + Host + "/")) a.Cancel = true;
                    };
                    // Marking popups handled means no new window ever opens.
                    wv.NewWindowRequested += (o, a) => a.Handled = true;
                    // Every page message reaches OnMessage as a JSON string.
                    wv.WebMessageReceived += (o, a) => OnMessage(a.TryGetWebMessageAsString());
                    wv.Navigate("https://" + Host + "/setup.html");
                }
                catch (Exception ex)
                {
                    Paths.LogLocal("setup webview: " + ex);
                    // The flag is set before Close so that FormClosing skips writing
                    // cancel.txt=closed, which leaves nowebview as the reason and ExitCode at 3.
                    _fallback = true; // ให้ installer ใช้หน้าต่างสำรองเอง (exit 3)
                    Write("cancel.txt", "nowebview");
                    ExitCode = 3;
                    Close();
                }
            };
            _poll.Tick += (s, e) => PollState();
            // Close is refused while the install has started and state.txt reports a step other
            // than done or failed; if state.txt has no step yet, the close goes ahead and
            // finished.txt=closed is written.
            FormClosing += (s, e) =>
            {
                // ระหว่างทำงาน (ยังไม่จบ/พัง) ไม่ยอมปิด
                if (_started && !_finished && ReadState().TryGetValue("step", out string st)
                    && st != "done" && st != "failed") { e.Cancel = true; return; }
                // ปิดก่อนเลือก (รวม X/Alt+F4) = cancel
                if (!_started && !_fallback) Write("cancel.txt", "closed");
                // ปิดค้างตอนลงของ = ยกเลิก
                if (_started && !_finished) Write("finished.txt", "closed");
            };
            FormClosed += (s, e) =>
            {
                // Removing alive.txt marks the window as gone; any error is ignored.
                try { if (_ipc != null) File.Delete(Path.Combine(_ipc, "alive.txt")); } catch { }
            };
        }

        // คัดลอก UI ไป LocalAppData แล้วให้ App Container อ่านได้; ถ้าพังใช้โฟลเดอร์เดิม
        private static string ReadableUiCopy()
        {
            // Fixed per-user target; the whole tree is deleted first so that files removed from
            // UiDir do not linger from an earlier copy.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELLEMEX", "setup-ui");
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                foreach (string f in Directory.GetFiles(Paths.UiDir, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(dir, f.Substring(Paths.UiDir.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(f, to, true);
                }
                // ให้ App Container อ่านได้
                var acl = Directory.GetAccessControl(dir);
                foreach (string sid in new[] { "S-1-15-2-1", "S-1-15-2-2" }) // ALL_APPLICATION_PACKAGES / ALL_RESTRICTED_*
                    acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(sid),
                        System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                // The rule inherits to subfolders and files, so one ACL change on the root covers
                // the whole copied tree.
                Directory.SetAccessControl(dir, acl);
                return dir;
            }
            catch (Exception ex)
            {
                Paths.LogLocal("setup ui copy: " + ex.Message);
                // Any failure while copying or setting the ACL falls back to serving the original
                // UiDir directly.
                return Paths.UiDir;
            }
        }

        /// <summary>
        /// The default write is UTF-8 without a byte-order mark; the three-argument overload lets
        /// go.txt and ports.txt choose their own encodings.
        /// </summary>
        private bool Write(string name, string text)
        {
            return Write(name, text, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Returns false, after logging, when the write throws or there is no _ipc folder; go turns
        /// that result into failure code 99 on the page.
        /// </summary>
        private bool Write(string name, string text, System.Text.Encoding enc)
        {
            if (_ipc == null) return false;
            try { File.WriteAllText(Path.Combine(_ipc, name), text, enc); return true; }
            catch (Exception e) { Paths.LogLocal("ipc write " + name + ": " + e.Message); return false; }
        }

        /// <summary>
        /// Parses key=value lines and trims both sides. Lines without '=' or starting with it are
        /// skipped, and a later duplicate key overwrites an earlier one. A missing or unreadable
        /// file yields an empty dictionary. For example, ' step = copy ' gives step=copy and
        /// 'a=b=c' gives a=b=c.
        /// </summary>
        private Dictionary<string, string> ReadKv(string name)
        {
            var d = new Dictionary<string, string>();
            try
            {
                string p = Path.Combine(_ipc ?? "", name);
                if (!File.Exists(p)) return d;
                foreach (string line in File.ReadAllLines(p))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch { }
            return d;
        }
        private Dictionary<string, string> ReadState() => ReadKv("state.txt");

        /// <summary>
        /// Sends o as JSON to the page; before the WebView2 core exists this does nothing, and
        /// errors are ignored.
        /// </summary>
        private void Post(object o)
        {
            try { _web.CoreWebView2?.PostWebMessageAsJson(_json.Serialize(o)); } catch { }
        }

        /// <summary>
        /// Window height for page height h: null, NaN or anything up to 540 gives 540; larger
        /// values are rounded up and capped at 4000, so 612.3 gives 613 and 9000 gives 4000.
        /// </summary>
        internal static int SetupHeight(double? h)
        {
            return !h.HasValue || !(h.Value > 540) ? 540 : (int)Math.Ceiling(Math.Min(h.Value, 4000));
        }

        private bool _started;
        private bool _finished;
        private bool _fallback; // WebView2 ใช้ไม่ได้ — installer ใช้หน้าต่างสำรอง
        /// <summary>
        /// Page scale from the previous scale message; it starts at 0, so the first message is
        /// compared against 0.
        /// </summary>
        private double _lastPageScale;

        /// <summary>
        /// Reads h as a double with invariant culture; a missing, null or non-numeric value yields
        /// null.
        /// </summary>
        internal static double? PageHeight(Dictionary<string, object> m)
        {
            if (!m.TryGetValue("h", out object o) || o == null) return null;
            try { return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        /// <summary>
        /// Reads dpr the same way as PageHeight reads h, with null for a missing, null or
        /// non-numeric value.
        /// </summary>
        internal static double? PageScale(Dictionary<string, object> m)
        {
            if (!m.TryGetValue("dpr", out object o) || o == null) return null;
            try { return Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        /// <summary>
        /// Messages that are not a JSON object with a string cmd are dropped, and unknown commands
        /// fall through the switch with no effect.
        /// </summary>
        private void OnMessage(string raw)
        {
            Dictionary<string, object> m;
            try { m = _json.Deserialize<Dictionary<string, object>>(raw); } catch { return; }
            if (!(m != null && m.TryGetValue("cmd", out object o) && o is string cmd)) return;
            switch (cmd)
            {
                case "scale":
                    double? sc = PageScale(m);
                    if (!sc.HasValue) break;
                    // Divides out the current zoom to get the page's own scale: dpr 1.5 at zoom
                    // 1.25 gives 1.2.
                    double pageScale = sc.Value / _web.ZoomFactor;
                    bool sameScale = Math.Abs(pageScale - _lastPageScale) < 0.01;
                    _lastPageScale = pageScale;
                    double zoom = WindowSize.Fit(this, 860, SetupHeight(PageHeight(m)), null, pageScale, 540, sameScale);
                    // Zoom is applied only when it differs by more than 0.01, so repeated messages
                    // leave it alone.
                    if (Math.Abs(_web.ZoomFactor - zoom) > 0.01)
                        _web.ZoomFactor = zoom;
                    break;

                // Reads info.txt, posts the version strings and offers C:\TELLEMEX with its checks
                // as the starting folder.
                case "ready":
                    var info = ReadKv("info.txt");
                    // A missing or non-numeric expectBytes leaves _expect at 0, which turns off
                    // the copied fraction in PollState.
                    _expect = info.TryGetValue("expectBytes", out string eb) && long.TryParse(eb, out long en) ? en : 0;
                    Post(new Dictionary<string, object>
                    {
                        ["type"] = "info", ["version"] = info.TryGetValue("version", out string v) ? v : "",
                        ["installerVersion"] = info.TryGetValue("installerVersion", out string iv) ? iv : "",
                        ["dir"] = "C:\\TELLEMEX"
                    });
                    // The default folder goes straight to SendFolderInfo, skipping OfferFolder's
                    // validation.
                    SendFolderInfo("C:\\TELLEMEX");
                    break;

                case "folder":      // ปุ่มเลือก
                    // A cancelled dialog posts nothing back; a picked folder is validated with
                    // picked=true, which may append TELLEMEX.
                    using (var dlg = new FolderBrowserDialog { Description = "เลือกโฟลเดอร์ที่จะติดตั้ง TELLEMEX" })
                    {
                        dlg.SelectedPath = m["dir"] as string ?? "C:\\";
                        if (dlg.ShowDialog(this) == DialogResult.OK) OfferFolder(dlg.SelectedPath, true);
                    }
                    break;

                case "typed":
                    // Typed paths are validated without the automatic TELLEMEX suffix for folders
                    // that are not installs.
                    OfferFolder(m.TryGetValue("dir", out object td) ? td as string : null, false);
                    break;

                case "checkPort":
                    // Role defaults to web when absent, and any role other than mqtt is checked as
                    // the web port.
                    string role = m.TryGetValue("role", out object rl) ? rl as string : "web";
                    string p = m.TryGetValue("port", out object pv) ? Convert.ToString(pv) : null;
                    // pnum is parsed only after Actions.IsPort accepts the text; otherwise the
                    // port is reported as neither valid nor free.
                    bool portOk = Actions.IsPort(p), blocked = false;
                    int pnum = portOk ? int.Parse(p) : 0;
                    if (portOk)
                    {
                        int def = role == "mqtt" ? 1883 : 3000;
                        // A port is rejected if it is in the reserved list but is not this role's
                        // own default, or, for any role other than mqtt, if Ports.IsBrowserBlocked
                        // says so. For example, web 1883 and mqtt 3000 are rejected, while web
                        // 3000 passes the list.
                        blocked = pnum != def && Ports.Reserved.Contains(pnum)
                                  || (role != "mqtt" && Ports.IsBrowserBlocked(pnum));
                    }
                    // free is checked only for valid ports, so an invalid port never reports free.
                    Post(new Dictionary<string, object>
                    {
                        ["type"] = "portCheck", ["role"] = role, ["port"] = p,
                        ["valid"] = portOk && !blocked, ["free"] = portOk && !blocked && Ports.IsFree(pnum)
                    });
                    break;

                case "go":
                    // A blank dir ignores the message, and nothing starts.
                    _dir = m["dir"] as string;
                    if (string.IsNullOrWhiteSpace(_dir)) break;
                    // พอร์ตเลือกเอง → ไฟล์ที่ Pascal อ่าน (Actions.IsPort เดียวกัน — ไม่รับค่าแปลก → default)
                    var portLines = new List<string>();
                    // Only web and mqtt ports that parse and differ from their defaults are
                    // written, one name=value line each, and default choices leave ports.txt
                    // unwritten; web 8080 with mqtt 1883 writes just web=8080.
                    foreach (var kv in new[] { Tuple.Create("web", 3000), Tuple.Create("mqtt", 1883) })
                    {
                        string name = kv.Item1; int def = kv.Item2;
                        if (m.TryGetValue(name, out object ov) && Actions.IsPort(Convert.ToString(ov))
                            && int.Parse(Convert.ToString(ov)) != def)
                            portLines.Add(name + "=" + int.Parse(Convert.ToString(ov)));
                    }
                    // ports.txt is written before go.txt, so its lines are already on disk when
                    // go.txt appears; a failed write reports failed with code 99 and does not
                    // start.
                    if (portLines.Count > 0 && !Write("ports.txt", string.Join("\r\n", portLines) + "\r\n", System.Text.Encoding.ASCII))
                    {
                        Post(new Dictionary<string, object> { ["type"] = "state", ["step"] = "failed", ["code"] = "99" });
                        break;
                    }
                    // go.txt holds the folder as UTF-16 little-endian text without a byte-order
                    // mark.
                    if (!Write("go.txt", _dir, new System.Text.UnicodeEncoding(false, false)))
                    {
                        Post(new Dictionary<string, object> { ["type"] = "state", ["step"] = "failed", ["code"] = "99" });
                        break;
                    }
                    // From here on, FormClosing blocks closes during an install and writes
                    // finished.txt=closed instead of cancel.txt.
                    _started = true;
                    _poll.Start();
                    break;

                case "cancel":
                    Close(); // exit 1
                    break;

                case "finish":
                    // Setting this first lets the following Close pass FormClosing without writing
                    // the closed markers.
                    _finished = true;
                    bool openManager = m.TryGetValue("openManager", out object om) && om is true;
                    bool desktopIcon = m.TryGetValue("desktopIcon", out object dk) && dk is true;
                    // finished.txt carries the desktop icon choice as 1 or 0; flags that are
                    // absent or not booleans count as false.
                    Write("finished.txt", "desktopIcon=" + (desktopIcon ? 1 : 0));
                    if (openManager)
                    {
                        // The manager is looked for under Program Files whatever folder was
                        // chosen, and it is started only if it exists; launch errors are ignored.
                        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            "TELLEMEX", "Manager", "RennoRix.exe");
                        try { if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe, "--window") { UseShellExecute = true }); } catch { }
                    }
                    // Set before Close so the caller sees 0.
                    ExitCode = 0;
                    Close();
                    break;

                case "supportBundle":
                    // Opens the logs folder through the shell; failures such as a missing folder
                    // are ignored.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(_dir ?? "C:\\TELLEMEX", "logs"))
                    { UseShellExecute = true }); } catch { }
                    break;
            }
        }

        // ตรวจโฟลเดอร์ที่ผู้ใช้เลือก/พิมพ์ — พาธเต็มเท่านั้น;
        // เลือกจากปุ่มแล้วไม่ใช่โฟลเดอร์ติดตั้งเดิม → ต่อท้าย TELLEMEX
        private void OfferFolder(string raw, bool picked)
        {
            // Strips surrounding spaces, quotes and trailing backslashes, so "D:\Data\" in quotes
            // becomes D:\Data.
            string dir = (raw ?? "").Trim().Trim('"').TrimEnd('\\'), why = null;
            if (dir.Length == 2 && dir[1] == ':') dir += "\\";   // ปุ่มเลือกคืน "E:" ไม่ใช่ root path
            // Requires a path rooted at a drive letter, and rejects brackets, wildcards, invalid
            // path characters and any colon after the drive; D:\a:b and \\server\share both fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(dir, @"^[A-Za-z]:\\")
                || dir.IndexOfAny(new[] { '[', ']', '*', '?' }) >= 0
                || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || dir.IndexOf(':', 2) >= 0)
                why = "กรุณาระบุโฟลเดอร์แบบเต็ม เช่น D:\\TELLEMEX";
            if (why == null)
            {
                // GetFullPath collapses . and .. segments, so D:\x\..\y becomes D:\y; if it
                // throws, the same full-path message is used.
                try { dir = Path.GetFullPath(dir); }
                catch { why = "กรุณาระบุโฟลเดอร์แบบเต็ม เช่น D:\\TELLEMEX"; }
            }
            if (why == null)
            {
                string root = Path.GetPathRoot(dir);
                // A whole drive such as E:\ always gets TELLEMEX appended.
                bool bareRoot = string.Equals(dir.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                bool existing = string.Equals(Path.GetFileName(dir.TrimEnd('\\')), "TELLEMEX", StringComparison.OrdinalIgnoreCase)
                    || File.Exists(Path.Combine(dir, ".tellemex-install")) || File.Exists(Path.Combine(dir, "app", "VERSION.json"));
                // A picked folder that has no install markers and is not named TELLEMEX gets the
                // suffix, so picking D:\Apps yields D:\Apps\TELLEMEX, while typing D:\Apps keeps
                // it.
                if (bareRoot || (picked && !existing)) dir = Path.Combine(dir, "TELLEMEX");
                dir = dir.TrimEnd('\\');   // ตัด \ ท้ายออก
                // The Windows folder, at index 0, is refused together with everything under it;
                // the profile, its parent, both Program Files folders and ProgramData are refused
                // only as exact matches.
                string[] blocked = { Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\'),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'),
                    Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\')),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) };
                // Checks run in order and the first failing one supplies the message: drive not
                // ready, the Windows folder, another system folder, then a non-empty folder
                // without install markers, or one this account cannot list. An empty folder or an
                // earlier install is accepted.
                if (!new DriveInfo(root).IsReady) why = "ไม่พบไดรฟ์ " + root.TrimEnd('\\');
                else if (string.Equals(dir, blocked[0], StringComparison.OrdinalIgnoreCase)
                         || dir.StartsWith(blocked[0] + "\\", StringComparison.OrdinalIgnoreCase))
                    why = "ติดตั้งในโฟลเดอร์ของ Windows ไม่ได้ กรุณาเลือกโฟลเดอร์อื่น";
                else if (blocked.Any(f => !string.IsNullOrEmpty(f) && string.Equals(dir, f.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    why = "ติดตั้งในโฟลเดอร์ระบบไม่ได้ กรุณาเลือกโฟลเดอร์อื่น";
                else try
                {
                    if (Directory.Exists(dir)
                        && !File.Exists(Path.Combine(dir, ".tellemex-install"))
                        && !File.Exists(Path.Combine(dir, "app", "VERSION.json"))
                        && Directory.EnumerateFileSystemEntries(dir).Any())
                        why = "โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว กรุณาเลือกโฟลเดอร์ว่าง หรือเติม \\TELLEMEX ต่อท้าย";
                }
                catch (UnauthorizedAccessException) { why = "ไม่มีสิทธิ์เข้าถึงโฟลเดอร์นี้ กรุณาเลือกโฟลเดอร์อื่น"; }
            }
            if (why != null)
            {
                // The reply echoes the raw input, not the normalized path, together with the
                // reason.
                Post(new Dictionary<string, object> { ["type"] = "folderBad", ["dir"] = raw ?? "", ["reason"] = why });
                return;
            }
            // Only a path that passed every check gets here, normalized and without a trailing
            // backslash.
            SendFolderInfo(dir);
        }

        private void SendFolderInfo(string dir)
        {
            // Stays null when app\VERSION.json is absent or unreadable; otherwise it is the file's
            // version, or empty when the version key is missing. A null value is what adds port
            // offers to the reply.
            string existing = null;
            try
            {
                string ver = Path.Combine(dir, "app", "VERSION.json");
                if (File.Exists(ver))
                    existing = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(ver))
                        .TryGetValue("version", out object v) ? v as string : "";
            }
            catch { }
            // Values not yet read when a query throws keep these defaults, and build 0, RAM 0 and
            // free 0 each fail their check.
            string os = "Windows"; double ram = 0, free = 0; int build = 0;
            try
            {
                using (var sys = new System.Management.ManagementObjectSearcher(
                    "SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
                    foreach (System.Management.ManagementObject o in sys.Get())
                    {
                        os = (o["Caption"] as string ?? "Windows").Replace("Microsoft ", "");
                        int.TryParse(o["BuildNumber"] as string, out build);
                    }
                // Bytes are converted to GiB and rounded to one decimal, so 8,589,934,592 bytes
                // gives 8.0.
                using (var sys = new System.Management.ManagementObjectSearcher(
                    "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    foreach (System.Management.ManagementObject o in sys.Get())
                        ram = Math.Round(Convert.ToDouble(o["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024), 1);
                // Free space is measured on the chosen folder's drive, also in GiB to one decimal.
                string root = Path.GetPathRoot(dir);
                if (!string.IsNullOrEmpty(root))
                    free = Math.Round(new DriveInfo(root).AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);
            }
            catch { }
            // The thresholds are build at least 17763, RAM at least 3.5 GiB and at least 10 GiB
            // free; port offers go only to new installs.
            Post(new Dictionary<string, object>
            {
                ["type"] = "folder", ["dir"] = dir, ["existing"] = existing,
                ["checks"] = new { os = os, osOk = build >= 17763, ramGb = ram, ramOk = ram >= 3.5, freeGb = free, freeOk = free >= 10 },
                ["ports"] = existing == null ? new { web = PortOffer(3000), mqtt = PortOffer(1883), lan = Ports.LanAddress() } : null
            });
        }

        /// <summary>
        /// Reports whether the default port is free, with Ports.Suggest's alternative only when it
        /// is taken and null when it is free.
        /// </summary>
        internal static Dictionary<string, object> PortOffer(int def)
        {
            bool free = Ports.IsFree(def);
            return new Dictionary<string, object> { ["port"] = def, ["free"] = free, ["suggest"] = free ? null : Ports.Suggest(def) };
        }

        // อ่าน state.txt → ส่งหน้า; ระหว่าง copy วัด bytes เพิ่ม
        private void PollState()
        {
            var s = ReadState();
            // Joins all keys and values into one string, so any change in state.txt shows up as a
            // new signature.
            string sig = string.Join("|", s.Select(kv => kv.Key + "=" + kv.Value));
            // During copy, with a known size, progress is the bytes under app and parts divided by
            // expectBytes and capped at 1: 300 MB of 1200 MB gives 0.25.
            double copied = -1;
            if (s.TryGetValue("step", out string st) && st == "copy" && _expect > 0)
                copied = Math.Min(1, (double)FolderBytes(_dir) / _expect);
            // An unchanged state is skipped, but during copy every tick posts so the fraction
            // keeps moving.
            if (sig == _lastState && copied < 0) return;
            _lastState = sig;
            var o = new Dictionary<string, object> { ["type"] = "state" };
            foreach (var kv in s) o[kv.Key] = kv.Value;
            if (copied >= 0) o["copied"] = copied;
            Post(o);
            // After done or failed, polling slows to every 3 seconds and keeps running until the
            // window closes.
            if (st == "done" || st == "failed") _poll.Interval = 3000;
        }

        // นับเฉพาะ app+parts
        private static long FolderBytes(string dir)
        {
            // Sums file lengths recursively under app and parts only; a missing folder adds
            // nothing, and an enumeration error drops that folder's total for this tick.
            long b = 0;
            foreach (string sub in new[] { "app", "parts" })
                try
                {
                    string p = Path.Combine(dir, sub);
                    if (Directory.Exists(p)) b += new DirectoryInfo(p).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                }
                catch { }
            return b;
        }
    }
}
