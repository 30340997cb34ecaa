/*
 * Checks the GimmickSetup stub as a packer, an installer and an uninstaller by running it as a
 * child process and inspecting the files, shortcut files and registry values it leaves behind.
 * Most tests begin with Packed, which builds a setup from a small payload folder, and then run
 * that setup with --silent or drive its window by keystrokes. The Pack class is also called
 * in-process to read the appended payload back. Its layout is header, entries, then a 24-byte
 * trailer made of start offset, length and "GMKTRAIL". Shortcuts and settings are sent to test
 * folders through --shortcuts and --settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using GimmickSetup;
using Xunit;

namespace Tests
{
    public class GimmickSetupTests : Helpers
    {
        /// <summary>
        /// The bare stub: packing appends a payload to a copy of it, and an installed uninstaller
        /// is expected to be byte-identical to it.
        /// </summary>
        static readonly string Stub = Path.Combine(Bin, "GimmickSetup.exe");

        /// <summary>A folder to pack, and the setup packed from it (with a trailing slash, as a user may type it).</summary>
        string Packed(out string dir)
        {
            // The payload holds three files, Gimmick.exe, readme.txt and a large file under
            // resources/models, which is the count of 3 checked in
            // PackWritesAPayloadThatReadsBack.
            dir = P("payload");
            App(P("payload", "Gimmick.exe"));
            Directory.CreateDirectory(P("payload", "resources", "models"));
            // 300000 bytes of an i*7 mod 251 pattern, so the content is not uniform and a
            // misplaced or truncated copy fails the byte comparisons later on.
            File.WriteAllBytes(P("payload", "resources", "models", "brain.bin"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray());
            File.WriteAllText(P("payload", "readme.txt"), "hello");
            var r = Exec(Stub, "--pack", dir + "/", P("setup.exe"), "--version", "1.2.3");
            Assert.True(r.Code == 0, r.Out);
            return P("setup.exe");
        }

        [Fact]
        public void PackWritesAPayloadThatReadsBack()
        {
            string dir;
            string exe = Packed(out dir);
            long len;
            // Find returns the offset where the payload starts, and -1 for a file that has none.
            long at = Pack.Find(exe, out len);
            // The payload sits straight after the stub's own bytes.
            Assert.Equal(new FileInfo(Stub).Length, at);
            using (var fs = File.OpenRead(exe))
            {
                fs.Position = at;
                string version; int count; long total;
                // Header leaves the stream just past the header, so the next string read is the
                // first entry's name.
                Pack.Header(new BinaryReader(fs, Encoding.UTF8), out version, out count, out total);
                Assert.Equal("1.2.3", version);
                Assert.Equal(3, count);
                // The header's total is the summed size of all payload files, compared against the
                // source folder on disk.
                Assert.Equal(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length), total);
                Assert.Equal("Gimmick.exe", new BinaryReader(fs, Encoding.UTF8).ReadString());
            }
            Assert.True(Pack.IsModel(Path.Combine("resources", "models", "brain.bin")));
        }

        [Fact]
        public void PackRefusesAFolderWithoutGimmick()
        {
            Directory.CreateDirectory(P("empty"));
            var r = Exec(Stub, "--pack", P("empty"), P("out.exe"));
            Assert.Equal(1, r.Code);
            Assert.Contains("ERROR No Gimmick.exe in", r.Out);
        }

        [Fact]
        public void FindTellsThePlainStubFromADamagedSetup()
        {
            long len;
            Assert.Equal(-1, Pack.Find(Stub, out len));
            string exe = Packed(out _);
            var bytes = File.ReadAllBytes(exe).ToList();
            // Inserts 3 bytes just before the 24-byte trailer. The trailer's stored start and
            // length then add up to 3 bytes short of where the trailer now sits, and Find reports
            // the file as damaged instead of returning -1.
            bytes.InsertRange(bytes.Count - 24, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(exe, bytes.ToArray());
            Assert.Equal("This setup file is damaged. Download it again.", Assert.Throws<SetupError>(() => Pack.Find(exe, out len)).Message);
            // A damaged setup must also stop a silent install, with exit code 1.
            var r = Exec(exe, "--silent", "--target", P("D"));
            Assert.Equal(1, r.Code);
            Assert.Contains("damaged", r.Out);
        }

        [Fact]
        public void InstallRefusesANameOutsideTheFolder()
        {
            string exe = P("evil-setup.exe");
            File.Copy(Stub, exe);
            using (var fs = new FileStream(exe, FileMode.Append))
            {
                long start = fs.Seek(0, SeekOrigin.End);
                var w = new BinaryWriter(fs, Encoding.UTF8);
                // Hand-built header: magic, version "1.0", one entry, total size 4.
                w.Write(Encoding.ASCII.GetBytes("GMKPACK1")); w.Write("1.0"); w.Write(1); w.Write(4L);
                // The only entry is named ..\evil.txt (with the platform separator). It is
                // followed by a zero byte, two lengths of 4 and the four data bytes.
                w.Write(".." + Path.DirectorySeparatorChar + "evil.txt"); w.Write((byte)0); w.Write(4L); w.Write(4L); w.Write(Encoding.ASCII.GetBytes("evil"));
                // Measured before the trailer is written, so the trailer's length covers the
                // header and entry only, as Find expects.
                long length = fs.Position - start;
                w.Write(start); w.Write(length); w.Write(Encoding.ASCII.GetBytes("GMKTRAIL"));
            }
            var r = Exec(exe, "--silent", "--target", P("D"));
            Assert.Equal(1, r.Code);
            Assert.Contains("Bad path in setup file", r.Out);
            // The install is refused before anything is written one level above the target.
            Assert.False(File.Exists(P("evil.txt")));
        }

        [Fact]
        public void ScreenshotWritesEveryPage()
        {
            string exe = Packed(out _);
            // A setup with a payload shows install pages: the base image plus -busy, -done and
            // -running.
            Assert.Equal(0, Exec(exe, "--screenshot", P("x.png")).Code);
            // The plain stub shows the uninstall pages instead, written with the -ubusy and -udone
            // suffixes.
            Assert.Equal(0, Exec(Stub, "--screenshot", P("u.png")).Code);
            foreach (var f in new[] { "x.png", "x-busy.png", "x-done.png", "x-running.png", "u.png", "u-ubusy.png", "u-udone.png" })
                Assert.True(new FileInfo(P(f)).Length > 1000, f);
        }

        /// <summary>
        /// Silent install that sends shortcuts under S, passes any extra switches after the fixed
        /// ones, and fails the test on a nonzero exit code.
        /// </summary>
        string Installed(string exe, string target, params string[] more)
        {
            var r = Exec(exe, new[] { "--silent", "--target", target, "--shortcuts", P("S") }.Concat(more).ToArray());
            Assert.True(r.Code == 0, r.Out);
            return r.Out;
        }

        [Fact]
        public void SilentInstallPutsEverythingInPlace()
        {
            string dir;
            string exe = Packed(out dir), d = P("D");
            // --regkey picks the registry key name, so this test reads GimmickTest rather than the
            // default Gimmick.
            Assert.Contains("OK installed " + d, Installed(exe, d, "--regkey", "GimmickTest"));
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(d + f.Substring(dir.Length)));
            Assert.Equal(File.ReadAllBytes(Stub), File.ReadAllBytes(Path.Combine(d, "Uninstall Gimmick.exe")));
            foreach (var lnk in new[] { P("S", "StartMenu", "Gimmick.lnk"), P("S", "Desktop", "Gimmick.lnk") })
                Assert.Contains("TargetPath=" + Path.Combine(d, "Gimmick.exe"), File.ReadAllText(lnk));
            var reg = Registry("GimmickTest");
            Assert.Equal("1.2.3", reg["DisplayVersion"]);
            Assert.Equal(d, reg["InstallLocation"]);
            Assert.Equal("\"" + Path.Combine(d, "Uninstall Gimmick.exe") + "\" --silent", reg["QuietUninstallString"]);
        }

        [Fact]
        public void SilentInstallRefusesAForeignOrBusyFolder()
        {
            string exe = Packed(out _);
            Directory.CreateDirectory(P("Other"));
            File.WriteAllText(P("Other", "mine.txt"), "x");
            // A folder holding a file the setup did not put there is refused.
            var r = Exec(exe, "--silent", "--target", P("Other"));
            Assert.Equal(1, r.Code);
            Assert.Contains("already has other files in it", r.Out);

            Installed(exe, P("D"));
            using (var running = Running(P("D", "Gimmick.exe")))
            {
                // Reinstalling while Gimmick.exe runs from the target is refused. The process is
                // killed inside the using block before the asserts, so a failing assert does not
                // leave it running.
                r = Exec(exe, "--silent", "--target", P("D"));
                running.Kill();
            }
            Assert.Equal(1, r.Code);
            Assert.Contains("Gimmick is running from", r.Out);
        }

        [Fact]
        public void SilentUninstallTakesOnlyWhatIsOurs()
        {
            string exe = Packed(out _), d = P("D"), settings = P("settings");
            Installed(exe, d);
            // Other.lnk points elsewhere. Copying it over the Start Menu Gimmick.lnk gives a
            // shortcut with our name but a foreign target, which the uninstaller must leave alone.
            File.WriteAllText(P("S", "Desktop", "Other.lnk"), "TargetPath=/elsewhere/Other.exe");
            File.Copy(P("S", "Desktop", "Other.lnk"), P("S", "StartMenu", "Gimmick.lnk"), true);
            Directory.CreateDirectory(settings);
            string un = Path.Combine(d, "Uninstall Gimmick.exe");

            var r = Exec(un, "--silent", "--shortcuts", P("S"), "--settings", settings);
            Assert.Equal((0, "OK uninstalled " + d + "\n"), r);
            // Right after uninstalling, only the running uninstaller is left in the folder.
            Assert.Equal(new[] { un }, Directory.GetFiles(d));
            Assert.False(File.Exists(P("S", "Desktop", "Gimmick.lnk")));
            Assert.True(File.Exists(P("S", "Desktop", "Other.lnk")));
            Assert.True(File.Exists(P("S", "StartMenu", "Gimmick.lnk")));
            // Without --regkey the key is named Gimmick.
            Assert.Null(Registry("Gimmick"));
            // Settings are kept unless --remove-settings is passed.
            Assert.True(Directory.Exists(settings));
            // The folder holding the uninstaller disappears only later, so it is polled for.
            WaitFor(() => !Directory.Exists(d));

            Installed(exe, d);
            // An uninstaller copied outside the install folder is run with --target. Nothing of it
            // stays in d, so the folder is gone at once and the copy survives.
            File.Copy(Path.Combine(d, "Uninstall Gimmick.exe"), un = P("Uninstall Gimmick.exe"));
            r = Exec(un, "--silent", "--target", d, "--remove-settings", "--settings", settings);
            Assert.True(r.Code == 0, r.Out);
            Assert.False(Directory.Exists(d));
            Assert.False(Directory.Exists(settings));
            Assert.True(File.Exists(un));

            // With nothing left in d, a second uninstall fails with exit code 1.
            r = Exec(un, "--silent", "--target", d);
            Assert.Equal(1, r.Code);
            Assert.Contains("Gimmick isn't installed in", r.Out);
        }

        [Fact]
        public void WindowInstallsAndUninstalls()
        {
            string exe = Packed(out _), d = P("D");
            using (var p = Start(exe, "--target", d, "--shortcuts", P("S")))
            {
                // Return starts the install, the desktop shortcut signals that it has finished,
                // and Escape closes the window with exit code 0.
                Keys("Gimmick Setup", "Return");
                WaitFor(() => File.Exists(P("S", "Desktop", "Gimmick.lnk")));
                Keys("Gimmick Setup", "Escape");
                Assert.Equal(0, Finish(p).Code);
            }
            Assert.True(File.Exists(Path.Combine(d, "Gimmick.exe")));

            using (var p = Start(Path.Combine(d, "Uninstall Gimmick.exe"), "--shortcuts", P("S")))
            {
                // The first Return starts the uninstall. The second, sent once Gimmick.exe is
                // gone, lets the window end with exit code 0.
                Keys("Uninstall Gimmick", "Return");
                WaitFor(() => !File.Exists(Path.Combine(d, "Gimmick.exe")));
                Keys("Uninstall Gimmick", "Return");
                Assert.Equal(0, Finish(p).Code);
            }
            Assert.False(File.Exists(P("S", "Desktop", "Gimmick.lnk")));
            WaitFor(() => !Directory.Exists(d));
        }

        [Fact]
        public void WindowWaitsWhileGimmickRuns()
        {
            string exe = Packed(out _), d = P("D");
            Installed(exe, d);
            File.WriteAllText(P("D", "old.txt"), "from before");
            using (var running = Running(P("D", "Gimmick.exe")))
            using (var p = Start(exe, "--target", d))
            {
                Keys("Gimmick Setup", "Return");
                // While Gimmick runs, the Return leaves the old install untouched. After a
                // 2-second pause old.txt must still be there.
                System.Threading.Thread.Sleep(2000);
                Assert.True(File.Exists(P("D", "old.txt")));
                running.Kill();
                // Waiting for exit makes sure the process is gone before the second Return
                // retries.
                running.WaitForExit();
                Keys("Gimmick Setup", "Return");
                // The retried install replaces the folder's contents: the stray old.txt is gone
                // and a fresh uninstaller is present.
                WaitFor(() => !File.Exists(P("D", "old.txt")) && File.Exists(P("D", "Uninstall Gimmick.exe")));
                Keys("Gimmick Setup", "Escape");
                Assert.Equal(0, Finish(p).Code);
            }
        }
    }
}
