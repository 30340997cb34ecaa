using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GimmickSetup
{
    /// <summary>
    /// Does the actual work. Sets up, or takes down, a copy of Gimmick.
    ///
    /// This exe doubles as the uninstaller - it's put next to Gimmick.exe as
    /// Uninstall Gimmick.exe. Same .exe, different door: if it finds a payload in itself
    /// it's the installer, if it doesn't it's the uninstaller. Adding a whole
    /// other program for taking something away again is silly.
    /// </summary>
    internal class Job
    {
        /// <remarks>
        /// Under HKCU and not HKLM - which also means per user. A second user who
        /// wants Gimmick installs it themselves.
        /// </remarks>
        private const string UninstallRoot =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public readonly Options O;
        public readonly string Self;                    // this exe
        public readonly string Target;                  // where Gimmick goes
        public readonly bool Uninstaller;               // no payload in this exe
        public readonly string Version = "";
        public readonly long TotalBytes;               // uncompressed, for the bar
        /// <summary>
        /// Written through Interlocked by the worker thread and read by the window.
        /// </summary>
        public long DoneBytes;                          // ... and where we are in it
        public long Total = 1;                          // what DoneBytes counts up to

        // Whatever the install or uninstall is doing right now.
        public volatile bool Busy;
        /// <summary>
        /// Volatile so the window thread sees updates from the worker without locking.
        /// </summary>
        public volatile string Step = "";
        public volatile string Error;

        /// <summary>The folder picked in the window, if one was.</summary>
        public string ChosenTarget;

        /// <summary>Where it goes: the chosen folder if there is one, else the default.</summary>
        public string Dir => ChosenTarget ?? Target;

        private readonly long payloadAt;
        private readonly long payloadLen;
        /// <summary>Set when the uninstall can't delete the exe it is running
        /// from.</summary>
        private bool deleteSelf;

        public Job(Options o)
        {
            O = o;
            Self = Application.ExecutablePath;
            payloadAt = Pack.Find(Self, out payloadLen);
            // Pack.Find returns a negative offset when this exe carries no payload.
            Uninstaller = payloadAt < 0;
            // An uninstaller defaults to its own folder, since it sits next to Gimmick.exe.
            Target = o.Target ?? (Uninstaller
                ? Path.GetDirectoryName(Self)
                : Path.Combine(Environment.GetFolderPath(
                      Environment.SpecialFolder.LocalApplicationData), "Programs", "Gimmick"));

            if (!Uninstaller)
            {
                using (FileStream fs = File.OpenRead(Self))
                {
                    fs.Position = payloadAt;
                    int n;
                    // Only the version and the total size are kept. The entry count is read again
                    // in Install.
                    Pack.Header(new BinaryReader(fs, Encoding.UTF8), out Version, out n, out TotalBytes);
                }
            }
        }

        private string GimmickExe => Path.Combine(Dir, "Gimmick.exe");
        public bool IsInstalledHere => File.Exists(GimmickExe);

        /// <summary>Where settings live. User data, but Gimmick keeps it here.</summary>
        public string SettingsDir => O.Settings
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gimmick");

        /// <summary>Start Menu and desktop. Two places, not one - the desktop one is
        /// what gets you to it without hunting, the Start Menu one is what shows up
        /// in search.</summary>
        private string[] ShortcutFiles
        {
            get
            {
                if (O.Shortcuts != null)
                    return new[] { Path.Combine(O.Shortcuts, "StartMenu", "Gimmick.lnk"),
                                   Path.Combine(O.Shortcuts, "Desktop", "Gimmick.lnk") };
                return new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Gimmick.lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gimmick.lnk"),
                };
            }
        }

        /// <summary>True if a Gimmick is running out of Dir. Installing over it would
        /// fail on the first file it has open.</summary>
        public bool GimmickRunning()
        {
            // Normalised with GetFullPath so it compares like MainModule's full path.
            string want = Path.GetFullPath(GimmickExe);
            foreach (Process p in Process.GetProcessesByName("Gimmick"))
            {
                try
                {
                    // MainModule throws on a process that has exited or belongs to
                    // somebody else. None of that is "running out of this folder".
                    if (string.Equals(p.MainModule.FileName, want,
                                      StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return false;
        }

        // ---- run it ----

        /// <summary>Does the job: <see cref="Install"/> or <see cref="Uninstall"/>,
        /// depending on what the exe is. On a thread of its own, so the window can
        /// show progress meanwhile.</summary>
        public void Start(bool removeSettings)
        {
            // Busy, Error and DoneBytes are reset on the calling thread before the worker starts,
            // so the window never reads stale values from an earlier run.
            Busy = true;
            Error = null;
            DoneBytes = 0;
            new Thread(() =>
            {
                try { if (Uninstaller) Uninstall(removeSettings); else Install(); }
                catch (Exception e) { Error = e is SetupError || e is IOException || e is UnauthorizedAccessException ? e.Message : e.ToString(); }
                // Cleared only after Error is set, so a watcher that sees Busy false also sees the
                // final Error.
                Busy = false;
            }) { IsBackground = true }.Start();
        }

        /// <summary>No window: all of it on this thread, and a line on stdout
        /// saying what it did.</summary>
        public int RunSilent()
        {
            if (GimmickRunning())
                throw new SetupError("Gimmick is running from " + Dir + ". Close it first.");
            if (Uninstaller) Uninstall(O.RemoveSettings); else Install();
            Console.WriteLine("OK " + (Uninstaller ? "uninstalled " : "installed ") + Dir);
            // Only acts when Uninstall set deleteSelf.
            CleanUpSelf();
            return 0;
        }

        // ---- install ----

        private void Install()
        {
            string dir = Dir;
            // Never 0, so progress DoneBytes/Total can't divide by zero on an empty payload.
            Total = Math.Max(1, TotalBytes);

            if (Directory.Exists(dir))
            {
                // With Gimmick.exe in it, it's ours already: clear it out.
                if (File.Exists(Path.Combine(dir, "Gimmick.exe")))
                {
                    Step = "Clearing out the old Gimmick…";
                    Directory.Delete(dir, true);
                    // Directory.Delete can return while the folder still exists. This waits up to
                    // 50 × 20 ms = 1 s for it to disappear before CreateDirectory recreates it.
                    for (int i = 0; i < 50 && Directory.Exists(dir); i++)
                        Thread.Sleep(20);
                }
                else if (Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    // Somebody else's folder. Refuse rather than scribble
                    // over it.
                    throw new SetupError("\"" + dir + "\" already has other files in it. Pick an empty folder.");
                }
            }
            Directory.CreateDirectory(dir);

            // Every file in the payload has to end up under this.
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // One 1 MiB buffer is reused for every entry.
            var buf = new byte[1 << 20];
            using (var src = new FileStream(Self, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                src.Position = payloadAt;
                var r = new BinaryReader(src, Encoding.UTF8);
                string version; int n; long total;
                Pack.Header(r, out version, out n, out total);

                for (int i = 0; i < n; i++)
                {
                    string rel = r.ReadString();
                    byte comp = r.ReadByte();
                    long usize = r.ReadInt64();
                    long csize = r.ReadInt64();
                    long body = src.Position;
                    // The entry's compressed body has to end inside the payload. A truncated or
                    // corrupt file stops here, before anything is read past the end.
                    if (body + csize > payloadAt + payloadLen)
                        throw new SetupError("This setup file is damaged. Download it again.");

                    // Never write outside the folder. A name that starts with "..\"
                    // is refused.
                    string dest = Path.GetFullPath(Path.Combine(root, rel));
                    // root always ends in a separator, so a sibling such as "...\Gimmick2\x" does
                    // not pass as being under "...\Gimmick\".
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new SetupError("Bad path in setup file: " + rel);

                    // His brain, not the app, if that's what this one is.
                    Step = Pack.IsModel(rel) ? "Unpacking his brain (AI models)…"
                                             : "Unpacking Gimmick…";
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Counts uncompressed bytes actually written. It is checked against usize
                    // below, so a short or overlong deflate stream is reported as damage.
                    long read = 0;
                    using (FileStream o = new FileStream(dest, FileMode.Create, FileAccess.Write,
                                                          FileShare.None, 1 << 16))
                    using (Stream input = comp != 1
                               ? (Stream)new Slice(src, csize)
                               : new DeflateStream(new Slice(src, csize), CompressionMode.Decompress))
                    {
                        int got;
                        while ((got = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            o.Write(buf, 0, got);
                            read += got;
                            Interlocked.Add(ref DoneBytes, got);
                        }
                    }
                    if (read != usize)
                        throw new SetupError("This setup file is damaged (" + rel + "). Download it again.");
                    // Seek to the next entry rather than trust where the stream is:
                    // DeflateStream reads ahead and doesn't say how much it consumed.
                    src.Position = body + csize;
                }

                Step = "Making shortcuts…";
                // The uninstaller is this exe without its payload: bytes 0 to payloadAt.
                src.Position = 0;
                // The uninstaller is this same exe cut off where the payload starts: copying
                // payloadAt bytes from position 0 leaves an exe with no payload, so Pack.Find
                // comes back negative when it runs and it takes the uninstall path.
                using (FileStream o = File.Create(Path.Combine(dir, "Uninstall Gimmick.exe")))
                    new Slice(src, payloadAt).CopyTo(o);
            }

            string exe = Path.Combine(dir, "Gimmick.exe");
            foreach (string lnk in ShortcutFiles)
                MakeShortcut(lnk, exe, dir);

            Register(dir, exe);
            Step = "Done";
        }

        /// <summary>Adds the entry Windows shows under Settings → Apps.</summary>
        private void Register(string dir, string exe)
        {
            // Entries under another key name left behind for this same exe go first.
            // Only ever this app's entries: DisplayIcon has to point at this exe.
            using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(UninstallRoot, true))
            {
                if (existing != null)
                {
                    foreach (string sub in existing.GetSubKeyNames())
                    {
                        // Our own key is left alone here; CreateSubKey below overwrites its
                        // values.
                        if (sub == O.RegKey) continue;
                        using (RegistryKey k = existing.OpenSubKey(sub))
                        {
                            string icon = k == null ? null : k.GetValue("DisplayIcon") as string;
                            string name = k == null ? null : k.GetValue("DisplayName") as string;
                            // Another key is only removed if both its name starts with Gimmick and
                            // its icon points at this same exe. Other apps' entries never match.
                            if (icon != null && name != null && name.StartsWith("Gimmick")
                             && icon.TrimStart('"').StartsWith(exe, StringComparison.OrdinalIgnoreCase))
                                existing.DeleteSubKeyTree(sub, false);
                        }
                    }
                }
            }

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallRoot + O.RegKey))
            {
                string uninstall = Path.Combine(dir, "Uninstall Gimmick.exe");
                k.SetValue("DisplayName", "Gimmick");
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("Publisher", "Gimmick");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("InstallLocation", dir);
                // Windows expects kilobytes here. For example, 300 MiB gives 307200. The value is
                // clamped so a huge payload can't overflow the DWORD.
                k.SetValue("EstimatedSize", unchecked((int)Math.Min(int.MaxValue, TotalBytes / 1024)), RegistryValueKind.DWord);
                k.SetValue("UninstallString", "\"" + uninstall + "\"");
                // Lets Windows or tooling uninstall without the window.
                k.SetValue("QuietUninstallString", "\"" + uninstall + "\" --silent");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        private static void MakeShortcut(string lnk, string exe, string dir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            dynamic sh = Activator.CreateInstance(Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = sh.CreateShortcut(lnk);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = dir;
            shortcut.IconLocation = exe + ",0";
            shortcut.Description = "Gimmick - a Discord client with things Discord would never ship";
            shortcut.Save();
        }

        // ---- uninstall ----

        private void Uninstall(bool removeSettings)
        {
            string dir = Dir;
            // This refuses to wipe a folder that doesn't hold Gimmick.exe.
            if (!File.Exists(Path.Combine(dir, "Gimmick.exe")))
                throw new SetupError("Gimmick isn't installed in \"" + dir + "\".");

            // Out of the folder, so it can be removed.
            Environment.CurrentDirectory = Path.GetTempPath();

            Step = "Removing shortcuts…";
            string exe = Path.Combine(dir, "Gimmick.exe");
            foreach (string lnk in ShortcutFiles)
            {
                // Only ones we made. A shortcut that points elsewhere is not ours
                // to take.
                if (File.Exists(lnk) && ShortcutPointsTo(lnk, exe))
                    File.Delete(lnk);
            }

            // The Settings → Apps entry.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + O.RegKey, false);

            Step = "Removing Gimmick…";
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            // Progress here counts files rather than bytes. DoneBytes is reset in Start, which
            // covers the windowed path.
            Total = Math.Max(1, files.Length);
            foreach (string f in files)
            {
                // The running exe can't be deleted. It is skipped here and handled through
                // deleteSelf and CleanUpSelf.
                if (!string.Equals(f, Self, StringComparison.OrdinalIgnoreCase))
                {
                    // Clear read-only first, or File.Delete refuses.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                }
                // One tick per file: Total is the file count here.
                Interlocked.Increment(ref DoneBytes);
            }
            // Longest paths first, so children go before their parents. Non-recursive
            // Directory.Delete only succeeds on an empty folder.
            foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)
                                           .OrderByDescending(d => d.Length))
                Directory.Delete(d);

            // The settings only, and only when asked.
            if (removeSettings && Directory.Exists(SettingsDir))
            {
                Step = "Removing your settings…";
                Directory.Delete(SettingsDir, true);
            }

            // The running exe can't delete itself; if the folder is its own,
            // CleanUpSelf takes both afterwards.
            if (Path.GetDirectoryName(Self).Equals(dir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                deleteSelf = true;
            else
                Directory.Delete(dir);

            Step = "Done";
        }

        /// <summary>Reads a `.lnk`'s TargetPath without a shell reference of this
        /// solution's own.</summary>
        private static bool ShortcutPointsTo(string lnk, string exe)
        {
            try
            {
                dynamic sh = Activator.CreateInstance(Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell"));
                dynamic sc = sh.CreateShortcut(lnk);
                string target = sc.TargetPath;
                return string.Equals(target, exe, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>If <see cref="Uninstall"/> was over *our own* folder, the .exe
        /// that the process is running out of couldn't be
        /// deleted - as soon as it's run it isn't a free file. So a detached shell
        /// does it now, after we're gone.</summary>
        public void CleanUpSelf()
        {
            // The install path and uninstalls of other folders leave nothing behind to clean up.
            if (!deleteSelf) return;
            string folder = Path.GetDirectoryName(Self);
            // ping -n 3 waits about two seconds, so this process has exited and released its exe
            // before del runs. rd only removes the folder if it is empty by then.
            var psi = new ProcessStartInfo("cmd.exe",
                          "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Self
                        + "\" & rd \"" + folder + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath(),
            };
            Process.Start(psi);
        }

        public void Launch()
        {
            Process.Start(new ProcessStartInfo(GimmickExe)
            {
                WorkingDirectory = Dir,
                UseShellExecute = true,
            });
        }
    }
}
