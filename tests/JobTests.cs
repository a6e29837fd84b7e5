/*
 * One test for each job of the setup window, run through the built program as the installer
 * starts it, then the branches those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TelleMex.Manager.Tests
{
    /// <summary>
    /// Each fact starts the built program through a Setup in a using block, sends commands as
    /// anonymous objects, and then checks replies by name, files in the Ipc folder, the exit code
    /// and the window geometry.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Writes a shell script at folder/name that echoes its arguments into file, then marks it
        /// executable with chmod. The test can then read back how a program it replaces was called.
        /// </summary>
        private static string Script(string folder, string name, string file)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > " + file + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 s), for file to appear, then returns its
        /// trimmed text; if it never appears, ReadAllText throws FileNotFoundException and the test
        /// fails.
        /// </summary>
        private static string WaitFor(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.ReadAllText(file).Trim();
        }

        [Fact]
        public void StartShowsTheWindowAndCancelEndsIt()
        {
            using (var s = new Setup())
            {
                // The expectations here: while the window runs, alive.txt holds the process id and
                // the client area is 860x540. Cancel exits with 1, writes "closed" to cancel.txt
                // and removes alive.txt.
                s.Barrier();
                Assert.Equal(s.Proc.Id.ToString(), s.Read("alive.txt"));
                Assert.Contains("Geometry: 860x540", Setup.X("search --sync --name TELLEMEX getwindowgeometry"));
                s.Send(new { cmd = "cancel" });
                Assert.Equal(1, s.Exit());
                Assert.Equal("closed", s.Read("cancel.txt"));
                Assert.False(File.Exists(Path.Combine(s.Ipc, "alive.txt")));
            }
        }

        [Fact]
        public void PageLoadsFromTheUiCopy()
        {
            using (var s = new Setup())
            {
                s.Barrier();
                // The page is expected to load from a setup-ui copy under the data folder in Root,
                // not from the ui folder beside the exe.
                Assert.True(File.Exists(Path.Combine(s.Root, "data", "TELLEMEX", "setup-ui", "setup.html")));
                Assert.Contains("setup page loaded", s.Log);
            }
        }

        [Fact]
        public void MissingPageIsLoggedAndNoViewExitsWith3()
        {
            string bare = Path.Combine(Path.GetTempPath(), "tellemex-bare-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(bare, "ui"));
            File.Copy(Setup.Exe, Path.Combine(bare, "RennoRix.exe"));
            File.WriteAllText(Path.Combine(bare, "ui", "other.html"), "");
            using (var s = new Setup(exe: Path.Combine(bare, "RennoRix.exe")))
            {
                // Waiting for any "setup page" line keeps the assert from running before the load
                // has either succeeded or failed; other.html leaves ui present but without
                // setup.html.
                for (int i = 0; i < 100 && !s.Log.Contains("setup page"); i++) Thread.Sleep(100);
                Assert.Contains("setup page failed", s.Log);
            }
            Directory.Delete(Path.Combine(bare, "ui"), true);
            // With ui gone altogether, the program is expected to exit with 3 and write
            // "nowebview" to cancel.txt.
            using (var s = new Setup(exe: Path.Combine(bare, "RennoRix.exe")))
            {
                Assert.Equal(3, s.Exit());
                Assert.Equal("nowebview", s.Read("cancel.txt"));
            }
            Directory.Delete(bare, true);
        }

        [Fact]
        public void ReadyPostsInfoAndTheDefaultFolder()
        {
            // The text given to Setup carries the version and installerVersion that the info reply
            // must echo; a separate folder reply with the default C:\TELLEMEX follows it.
            using (var s = new Setup("version=1.4.0\ninstallerVersion=7\nexpectBytes=99\n"))
            {
                s.Send(new { cmd = "ready" });
                var info = s.Reply("info");
                Assert.Equal(new object[] { "1.4.0", "7", @"C:\TELLEMEX" }, new[] { info["version"], info["installerVersion"], info["dir"] });
                Assert.Equal(@"C:\TELLEMEX", s.Reply("folder")["dir"]);
            }
        }

        [Fact]
        public void TypedNewFolderGetsChecksAndPortOffers()
        {
            using (var s = new Setup())
            {
                // The trailing backslash is expected to be dropped from dir. A fresh folder has no
                // existing version, exactly these six check keys in this order, and web offered on
                // 3000 as free.
                s.Send(new { cmd = "typed", dir = @"C:\new\" });
                var folder = s.Reply("folder");
                Assert.EndsWith(@"C:\new", (string)folder["dir"]);
                Assert.Null(folder["existing"]);
                var checks = (Dictionary<string, object>)folder["checks"];
                Assert.Equal(new[] { "os", "osOk", "ramGb", "ramOk", "freeGb", "freeOk" }, checks.Keys);
                Assert.True((bool)checks["ramOk"]);
                var web = (Dictionary<string, object>)((Dictionary<string, object>)folder["ports"])["web"];
                Assert.Equal(new object[] { 3000, true }, new[] { web["port"], web["free"] });
            }
        }

        [Fact]
        public void TypedFolderReasonsAndExistingInstall()
        {
            // Root without the rights that pass over file modes lists folders as a user account does.
            string mono = Script(Path.Combine(Path.GetTempPath(), "tellemex-nodac"), "mono", "");
            // The echo line that Script wrote is replaced here; only its executable bit is kept,
            // so mono runs under setpriv as the comment above describes.
            File.WriteAllText(mono, "#!/bin/sh\nexec setpriv --bounding-set=-dac_override,-dac_read_search mono \"$@\"\n");
            using (var s = new Setup(mono: mono))
            {
                // The test relies on C:\busy resolving to Root/C:/busy, so the folders built here
                // are the ones the typed commands reach.
                Directory.CreateDirectory(Path.Combine(s.Root, "C:", "busy"));
                File.WriteAllText(Path.Combine(s.Root, "C:", "busy", "x.txt"), "");
                Directory.CreateDirectory(Path.Combine(s.Root, "C:", "old", "app"));
                File.WriteAllText(Path.Combine(s.Root, "C:", "old", "app", "VERSION.json"), "{\"version\":\"2.0.1\"}");
                // A relative path, a second colon after the drive, and a UNC share all get the
                // same full-path reason.
                foreach (string dir in new[] { "abc", @"D:\a:b", @"\\server\share" })
                {
                    s.Send(new { cmd = "typed", dir });
                    Assert.Equal("กรุณาระบุโฟลเดอร์แบบเต็ม เช่น D:\\TELLEMEX", s.Reply("folderBad")["reason"]);
                }
                s.Send(new { cmd = "typed", dir = @"C:\busy" });
                // A folder that already holds other files is refused; only the start of the reason
                // is fixed.
                Assert.StartsWith("โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว", (string)s.Reply("folderBad")["reason"]);
                Directory.CreateDirectory(Path.Combine(s.Root, "C:", "locked"));
                // chmod 000 makes locked unreadable; without the dropped capabilities, listing it
                // fails and the access reason comes back.
                System.Diagnostics.Process.Start("chmod", "000 " + Path.Combine(s.Root, "C:", "locked")).WaitForExit();
                s.Send(new { cmd = "typed", dir = @"C:\locked" });
                Assert.Equal("ไม่มีสิทธิ์เข้าถึงโฟลเดอร์นี้ กรุณาเลือกโฟลเดอร์อื่น", s.Reply("folderBad")["reason"]);
                // old/app/VERSION.json marks an existing install: its version is reported, and
                // ports is null, so no port offers are made.
                s.Send(new { cmd = "typed", dir = @"C:\old" });
                var old = s.Reply("folder");
                Assert.Equal("2.0.1", old["existing"]);
                Assert.Null(old["ports"]);
            }
        }

        [Fact]
        public void PickedFolderGetsTelleMexAppended()
        {
            using (var s = new Setup())
            {
                // The dialog opens at C:\Apps; the expected reply appends TELLEMEX with a forward
                // slash, which is the separator Path.Combine uses off Windows.
                s.Send(new { cmd = "folder", dir = @"C:\Apps" });
                Setup.X("search --sync --name \"Browse For Folder\"");
                Setup.X("key Return");
                Assert.EndsWith(@"C:\Apps/TELLEMEX", (string)s.Reply("folder")["dir"]);
                s.Send(new { cmd = "folder", dir = @"C:\Apps" });
                Setup.X("search --sync --name \"Browse For Folder\"");
                Setup.X("key Escape");
                // After Escape, no folder reply must arrive, so Barrier is expected to return
                // nothing.
                Assert.Empty(s.Barrier());
            }
        }

        [Fact]
        public void CheckPortReportsValidAndFree()
        {
            using (var s = new Setup())
            {
                // checkPort echoes role and the port text as sent, and adds valid and free; 8080
                // must be free on the test machine.
                s.Send(new { cmd = "checkPort", role = "web", port = "8080" });
                var check = s.Reply("portCheck");
                Assert.Equal(new object[] { "web", "8080", true, true }, new[] { check["role"], check["port"], check["valid"], check["free"] });
            }
        }

        [Fact]
        public void CheckPortRefusesTakenReservedBlockedAndOddPorts()
        {
            // Port 0 lets the OS choose a port that is free now; holding it open makes it taken.
            // Ports.IsFree binds IPAddress.Any, so the test relies on that bind clashing with this
            // loopback listener.
            var held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            string taken = ((IPEndPoint)held.LocalEndpoint).Port.ToString();
            using (var s = new Setup())
            {
                // 1883 is reserved for mqtt and 6000 is browser-blocked, so each is invalid for
                // web yet valid and free for mqtt. Every invalid case also reports free as false,
                // even for a port nobody holds.
                foreach (var c in new[] { Tuple.Create("web", taken, true, false), Tuple.Create("web", "1883", false, false),
                    Tuple.Create("mqtt", "1883", true, true), Tuple.Create("web", "6000", false, false),
                    Tuple.Create("mqtt", "6000", true, true), Tuple.Create("web", "abc", false, false) })
                {
                    s.Send(new { cmd = "checkPort", role = c.Item1, port = c.Item2 });
                    var check = s.Reply("portCheck");
                    Assert.Equal(new object[] { c.Item3, c.Item4 }, new[] { check["valid"], check["free"] });
                }
            }
            held.Stop();
        }

        [Fact]
        public void PortOfferSuggestsAnotherPortWhenTheDefaultIsTaken()
        {
            // Holding 3000, the web default, makes the folder reply report it as taken; the
            // offered suggest value, sent back unchanged, must then pass checkPort as free.
            var held = new TcpListener(IPAddress.Loopback, 3000);
            held.Start();
            using (var s = new Setup())
            {
                s.Send(new { cmd = "typed", dir = @"C:\new" });
                var web = (Dictionary<string, object>)((Dictionary<string, object>)s.Reply("folder")["ports"])["web"];
                Assert.False((bool)web["free"]);
                s.Send(new { cmd = "checkPort", role = "web", port = web["suggest"] });
                Assert.True((bool)s.Reply("portCheck")["free"]);
            }
            held.Stop();
        }

        [Fact]
        public void GoWritesPortsAndTheFolder()
        {
            using (var s = new Setup())
            {
                // A go with a blank dir is ignored, so the second go is the one written.
                s.Send(new { cmd = "go", dir = "  " });
                s.Send(new { cmd = "go", dir = @"D:\Apps\TELLEMEX", web = 8080, mqtt = 1883 });
                s.Barrier();
                // ports.txt is ASCII with CRLF and lists only web=8080; 1883 for mqtt brings no
                // line.
                Assert.Equal(Encoding.ASCII.GetBytes("web=8080\r\n"), File.ReadAllBytes(Path.Combine(s.Ipc, "ports.txt")));
                // go.txt holds the folder as UTF-16LE; Encoding.Unicode.GetBytes adds no BOM, so
                // the file must have none either.
                Assert.Equal(Encoding.Unicode.GetBytes(@"D:\Apps\TELLEMEX"), File.ReadAllBytes(Path.Combine(s.Ipc, "go.txt")));
            }
            using (var s = new Setup())
            {
                s.Send(new { cmd = "go", dir = "  " });
                s.Barrier();
                Assert.False(File.Exists(Path.Combine(s.Ipc, "go.txt")));
                s.Send(new { cmd = "go", dir = @"D:\TELLEMEX", web = 3000, mqtt = "1883" });
                s.Barrier();
                Assert.True(File.Exists(Path.Combine(s.Ipc, "go.txt")));
                // With 3000 for web and 1883 for mqtt, no ports.txt is written at all, even when
                // mqtt is sent as a string.
                Assert.False(File.Exists(Path.Combine(s.Ipc, "ports.txt")));
            }
        }

        [Fact]
        public void StateChangesComeBackWithCopied()
        {
            // Only app and parts count toward expectBytes=1000, including files in subfolders:
            // (200 + 300) / 1000 gives copied 0.5, and other's 400 bytes are left out.
            using (var s = new Setup("expectBytes=1000"))
            {
                string inst = Path.Combine(s.Root, "inst");
                foreach (var sub in new[] { "app", "parts", "other" }) Directory.CreateDirectory(Path.Combine(inst, sub, "x"));
                File.WriteAllBytes(Path.Combine(inst, "app", "x", "a"), new byte[200]);
                File.WriteAllBytes(Path.Combine(inst, "parts", "b"), new byte[300]);
                File.WriteAllBytes(Path.Combine(inst, "other", "c"), new byte[400]);
                s.Send(new { cmd = "ready" });
                s.Send(new { cmd = "go", dir = inst });
                // The spaces around "=" are trimmed, and only the first "=" splits, so file reads
                // "a=b".
                File.WriteAllText(Path.Combine(s.Ipc, "state.txt"), "step = copy\nfile=a=b\n");
                var state = s.Reply("state");
                Assert.Equal(new object[] { "copy", "a=b", 0.5m }, new[] { state["step"], state["file"], state["copied"] });
                File.WriteAllText(Path.Combine(s.Ipc, "state.txt"), "step=failed\ncode=12\n");
                // Replies still showing copy can arrive before the failed state, so they are
                // skipped; code comes back as the string "12".
                while ((string)(state = s.Reply("state"))["step"] == "copy") { }
                Assert.Equal("12", state["code"]);
            }
        }

        [Fact]
        public void ClosingTheWindowFollowsTheInstall()
        {
            using (var s = new Setup())
            {
                // Closing before go acts like cancel.
                s.Barrier();
                Setup.CloseWindow();
                Assert.Equal(1, s.Exit());
                Assert.Equal("closed", s.Read("cancel.txt"));
            }
            using (var s = new Setup())
            {
                s.Send(new { cmd = "go", dir = Path.Combine(s.Root, "inst") });
                File.WriteAllText(Path.Combine(s.Ipc, "state.txt"), "step=copy");
                s.Reply("state");
                // During copy, neither closing nor cancel ends the process. Once the step is
                // failed, closing exits with 1, writes "closed" to finished.txt and writes no
                // cancel.txt.
                Setup.CloseWindow();
                s.Send(new { cmd = "cancel" });
                s.Barrier();
                Assert.False(s.Proc.HasExited);
                File.WriteAllText(Path.Combine(s.Ipc, "state.txt"), "step=failed");
                while ((string)s.Reply("state")["step"] != "failed") { }
                Setup.CloseWindow();
                Assert.Equal(1, s.Exit());
                Assert.Equal("closed", s.Read("finished.txt"));
                Assert.False(File.Exists(Path.Combine(s.Ipc, "cancel.txt")));
            }
        }

        [Fact]
        public void FinishWritesTheChoiceAndOpensTheManager()
        {
            using (var s = new Setup())
            {
                string started = Path.Combine(s.Root, "started.txt");
                // The fake RennoRix.exe under Root/TELLEMEX/Manager records its arguments. Finish
                // must exit with 0, write only desktopIcon=1, and start it with --window.
                Script(Path.Combine(s.Root, "TELLEMEX", "Manager"), "RennoRix.exe", started);
                s.Send(new { cmd = "finish", openManager = true, desktopIcon = true });
                Assert.Equal(0, s.Exit());
                Assert.Equal("desktopIcon=1", s.Read("finished.txt"));
                Assert.Equal("--window", WaitFor(started));
            }
        }

        [Fact]
        public void SupportBundleOpensTheLogsFolder()
        {
            string bin = Path.Combine(Path.GetTempPath(), "tellemex-bin-" + Guid.NewGuid().ToString("N"));
            string opened = Path.Combine(bin, "opened.txt");
            Script(bin, "xdg-open", opened);
            using (var s = new Setup(pathFirst: bin))
            {
                string logs = Path.Combine(s.Root, "inst", "logs");
                Directory.CreateDirectory(logs);
                s.Send(new { cmd = "go", dir = Path.Combine(s.Root, "inst") });
                s.Send(new { cmd = "supportBundle" });
                Assert.Equal(logs, WaitFor(opened));
            }
            Directory.Delete(bin, true);
        }

        [Fact]
        public void ScaleFollowsThePageHeight()
        {
            using (var s = new Setup())
            {
                // With dpr 1, a page height of 700 gives a 700-high client area. With dpr 2 the
                // width must pass 860, which needs a zoom above 0.5 in WindowSize.Fit, and stay at
                // most 1280.
                s.Send(new { cmd = "scale", h = 700, dpr = 1 });
                s.Barrier();
                Assert.Contains("Geometry: 860x700", Setup.X("search --sync --name TELLEMEX getwindowgeometry"));
                s.Send(new { cmd = "scale", h = 700, dpr = 2 });
                s.Barrier();
                string size = Setup.X("search --sync --name TELLEMEX getwindowgeometry").Split(new[] { "Geometry: " }, StringSplitOptions.None)[1];
                Assert.InRange(int.Parse(size.Split('x')[0]), 861, 1280);
            }
        }
    }
}
