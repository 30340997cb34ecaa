/*
 * Checks a second setup program, Setup.exe, packed by a Python script. It covers silent install,
 * its slash-style switches, window-driven install through clicks and keys, uninstall, and the
 * /sweep mode that deletes a folder and then its own exe. Packed runs the script on a payload
 * folder whose executable carries the name in Name. The tests read the install folder, an
 * install.json record, shortcut files and the DouyinCollector registry key.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // The setup of src/Program.cs, packed with src/pack-setup.py.
    public class SetupTests : Helpers
    {
        const string Name = "抖音采集器";
        static readonly string Built = Path.Combine(Bin, "Setup.exe");

        string Packed()
        {
            App(P("payload", Name + ".exe"));
            Directory.CreateDirectory(P("payload", "sub"));
            File.WriteAllText(P("payload", "sub", "data.txt"), "data");
            // The script is found by going two folders up from Run and then into src.
            string script = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Run)), "src", "pack-setup.py");
            // Each argument is quoted so paths with spaces or the non-ASCII name reach python3
            // whole.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + Built + "\" \"" + P("payload") + "\" \"" + P("setup.exe") + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return P("setup.exe");
        }

        /// <summary>
        /// The desktop shortcut lives under Home, while the Start Menu shortcut sits in a Name
        /// folder.
        /// </summary>
        string Desktop => Path.Combine(Home, "Desktop", Name + ".lnk");
        string StartMenu => P(Name, Name + ".lnk");

        [Fact]
        public void SilentInstallPutsEverythingInPlace()
        {
            string exe = Packed(), d = P("D");
            // Silent output is exactly "OK " plus the folder and a newline. /run also starts the
            // installed app, which is why ran.txt is waited for below rather than checked at once.
            var r = Exec(exe, "/silent", "/dir=" + d, "/run");
            Assert.Equal((0, "OK " + d + "\n"), r);
            Assert.Equal("data", File.ReadAllText(P("D", "sub", "data.txt")));
            Assert.Equal(File.ReadAllBytes(P("payload", Name + ".exe")), File.ReadAllBytes(P("D", Name + ".exe")));
            // The uninstaller, named 卸载.exe, is a byte copy of Setup.exe itself.
            Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(P("D", "卸载.exe")));
            // install.json may begin with a byte-order mark. installed_at allows only digits,
            // dashes, spaces and colons.
            Assert.Matches("^\uFEFF?\\{\"app\":\"" + Name + "\",\"version\":\"1.0.0\",\"installed_at\":\"[-0-9 :]+\"\\}$", File.ReadAllText(P("D", "install.json")));
            Assert.Contains("TargetPath=" + P("D", Name + ".exe"), File.ReadAllText(Desktop));
            Assert.True(File.Exists(StartMenu));
            var reg = Registry("DouyinCollector");
            Assert.Equal(Name + " v1.0.0", reg["DisplayName"]);
            Assert.Equal(d, reg["InstallLocation"]);
            Assert.Equal("\"" + P("D", "卸载.exe") + "\"", reg["UninstallString"]);
            WaitFor(() => File.Exists(P("D", "ran.txt")));

            File.Delete(Desktop);
            // /q and -d= are accepted in place of /silent and /dir=. Reinstalling over our own
            // folder succeeds, and /nodesktop leaves the desktop shortcut out. The old ran.txt is
            // gone, and the app is not run without /run.
            r = Exec(exe, "/q", "-d=" + d, "/nodesktop");
            Assert.Equal(0, r.Code);
            Assert.False(File.Exists(Desktop));
            Assert.False(File.Exists(P("D", "ran.txt")));
            Assert.True(File.Exists(P("D", Name + ".exe")));

            Directory.CreateDirectory(P("Docs"));
            File.WriteAllText(P("Docs", "mine.txt"), "mine");
            r = Exec(exe, "/silent", "/dir=" + P("Docs"));
            Assert.Equal(1, r.Code);
            Assert.Contains("ERR 安装位置里已有别的文件", r.Out);
            // The refused folder is left with exactly its one original file.
            Assert.Equal(new[] { P("Docs", "mine.txt") }, Directory.GetFileSystemEntries(P("Docs")));
        }

        [Fact]
        public void TheBuiltExeAloneIsNoSetup()
        {
            var r = Exec(Built, "/silent");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("ERR ", r.Out);
            // Without a packed payload the exe fails with exit code 1 and the payload-marker
            // message.
            Assert.Contains("找不到负载标记", r.Out);
        }

        [Fact]
        public void WindowInstallsWhereTheUserPicks()
        {
            string exe = Packed(), title = Name + " 安装程序", desk = Path.Combine(Home, "Desktop");
            using (var p = Start(exe))
            {
                Click(title, 120, 115);
                // Clearing the path field and clicking install is refused. Return dismisses the
                // message, and no log has been written in tmp.
                Keys(title, "ctrl+a", "BackSpace");
                Click(title, 440, 258);
                Keys("", "Return");
                Assert.False(File.Exists(P("tmp", "dc-setup.log")));

                Click(title, 495, 118);
                // The folder browser picks the Desktop folder, and the later click at (116, 152)
                // results in no desktop shortcut being made.
                Click("Browse For Folder", 80, 70);
                Click("Browse For Folder", 175, 296);
                Click(title, 116, 152);
                Click(title, 440, 258);
                Keys(Name, "Return");
                Assert.Equal(0, Finish(p).Code);
            }
            Assert.True(File.Exists(Path.Combine(desk, Name + ".exe")));
            Assert.True(File.Exists(Path.Combine(desk, "install.json")));
            Assert.False(File.Exists(Desktop));
            WaitFor(() => File.Exists(Path.Combine(desk, "ran.txt")));

            using (var p = Start(exe))
            {
                Click(title, 295, 258);
                // Clicking at (295, 258) ends the setup with exit code 2 and installs nothing.
                Assert.Equal(2, Finish(p).Code);
            }

            // Closing while the install runs leaves the dialog open until the install is done.
            using (var p = Start(exe))
            {
                Click(title, 440, 258, 295, 258);
                Keys(Name, "Return");
                Assert.Equal(0, Finish(p).Code);
            }
            // With no folder chosen, the install lands under Home/.local/share/Programs/Name.
            Assert.True(File.Exists(Path.Combine(Home, ".local", "share", "Programs", Name, "install.json")));
        }

        [Fact]
        public void UninstallRemovesTheFolderThroughASweeper()
        {
            string exe = Packed(), d = P("D");
            Assert.Equal(0, Exec(exe, "/silent", "/dir=" + d).Code);
            Assert.Equal(0, Exec(P("D", "卸载.exe"), "/silent").Code);
            Assert.Null(Registry("DouyinCollector"));
            Assert.False(File.Exists(Desktop));
            Assert.False(Directory.Exists(P(Name)));
            // The install folder and the temporary exe in tmp both vanish some time after the
            // uninstaller exits, so they are polled for.
            WaitFor(() => !Directory.Exists(d) && !Directory.GetFiles(P("tmp"), "*.exe").Any());

            Assert.Equal(0, Exec(exe, "/silent", "/dir=" + d).Code);
            using (var p = Start(Built, "/uninstall", "/dir=" + d))
            {
                // Tab then space answers the uninstall prompt with exit code 2, and install.json
                // shows the files stayed.
                Keys(Name + " 卸载", "Tab", "space");
                Assert.Equal(2, Finish(p).Code);
            }
            Assert.True(File.Exists(P("D", "install.json")));
            Assert.Equal(0, Exec(Built, "/uninstall", "/dir=" + d, "/silent").Code);
            WaitFor(() => !Directory.Exists(d));

            // Started outside the install folder without /dir, it removes the registered folder.
            Assert.Equal(0, Exec(exe, "/silent", "/dir=" + d).Code);
            // The setup itself, started outside the folder with /uninstall and no /dir, removes
            // the registered folder but not its own exe.
            Assert.Equal(0, Exec(exe, "/uninstall", "/silent").Code);
            WaitFor(() => !Directory.Exists(d));
            Assert.True(File.Exists(exe));
        }

        [Fact]
        public void SweepRemovesTheFolderThenItself()
        {
            Directory.CreateDirectory(P("D", "sub"));
            File.WriteAllText(P("D", "sub", "x.txt"), "x");
            File.Copy(Built, P("sweeper.exe"));
            // The sweeper deletes the folder tree before it exits, and its own file disappears
            // only afterwards, hence the wait.
            Assert.Equal(0, Exec(P("sweeper.exe"), "/sweep", "/dir=" + P("D"), "/silent").Code);
            Assert.False(Directory.Exists(P("D")));
            WaitFor(() => !File.Exists(P("sweeper.exe")));
        }
    }
}
