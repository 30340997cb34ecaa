/*
 * Installs, uninstalls and cleans up one desktop app for the current user from a single
 * executable. Main parses switches and then sweeps a folder, installs, or uninstalls; a marker
 * file next to the running exe makes uninstall the default. Installing reads a zip appended to
 * this exe's own file (data, 8-byte length, 8-byte magic) and extracts it to a temp stage. It then
 * replaces the target folder, makes shortcuts, and writes a payload-free copy of itself as the
 * uninstaller, the marker and a per-user uninstall registry entry. Uninstalling removes the
 * registry entry and shortcuts, then hands deletion of the folder to a temp copy run with /sweep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    private const string APP_NAME = "抖音采集器";
    private const string APP_EXE = APP_NAME + ".exe";
    /// <summary>
    /// The bytes that must end the file for ReadPayload to accept it; WriteStubCopy compares the
    /// same text as a string literal, so the two must change together.
    /// </summary>
    private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("DCSETUP1");
    /// <summary>
    /// DoInstall writes this file late in the install. Its presence in a folder decides Main's
    /// default action and whether DoInstall may wipe an existing folder.
    /// </summary>
    private const string MARKER = "install.json";
    /// <summary>
    /// The entry lives under HKCU, so it is per-user. Uninstall reads InstallLocation from it and
    /// deletes the whole subkey tree.
    /// </summary>
    private const string REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DouyinCollector";

    /// <summary>
    /// Per-user install root under local app data, ending in Programs\&lt;APP_NAME&gt;. It is used
    /// when /dir is absent and, on uninstall, when the registry has no location.
    /// </summary>
    private static string DefaultDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", APP_NAME); }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Sweep is checked first so the temp copy that Uninstall starts never reaches the marker
        // test below, which would find no marker in the temp folder and choose install.
        var opt = ParseArgs(args);
        if (opt.ContainsKey("sweep")) return Sweep(opt);
        // True when this exe runs from a folder holding the marker, such as the uninstaller copy
        // that DoInstall writes into the install folder.
        var inside = File.Exists(Path.Combine(AppDir(), MARKER));
        // Uninstall runs on an explicit /uninstall, or by default from inside an install folder
        // unless /install forces a reinstall; everywhere else the default is install.
        var isUninstall = opt.ContainsKey("uninstall")
                          || (inside && !opt.ContainsKey("install"));
        try
        {
            return isUninstall ? Uninstall(opt, inside) : Install(opt);
        }
        catch (Exception ex)
        {
            // Silent runs report on stderr instead of a dialog. Exit codes across the file are 0
            // for success, 1 for failure and 2 for cancelled.
            if (!opt.ContainsKey("silent"))
                MessageBox.Show("安装失败：\r\n" + ex.Message, APP_NAME,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            else Console.Error.WriteLine("ERR " + ex.Message);
            return 1;
        }
    }

    private static string AppDir()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Only arguments starting with / or - are read, and all leading slashes and dashes are
    /// stripped. A key=value pair splits at the first '=', and a bare switch gets the value "1".
    /// Short aliases fold onto one key: "-d=C:\App" and "/dir="C:\App"" both give dir=C:\App, and
    /// "/S" gives silent=1. Keys compare case-insensitively, a later duplicate overwrites an
    /// earlier one, and unknown keys are kept as typed.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in args)
        {
            if (!raw.StartsWith("/") && !raw.StartsWith("-")) continue;
            var s = raw.TrimStart('/', '-');
            int eq = s.IndexOf('=');
            string k, v;
            // eq > 0 keeps the key non-empty. Quotes left around the value by the shell are
            // trimmed.
            if (eq > 0) { k = s.Substring(0, eq).Trim(); v = s.Substring(eq + 1).Trim().Trim('"'); }
            else { k = s.Trim(); v = "1"; }
            if (k.Equals("s", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("silent", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("q", StringComparison.OrdinalIgnoreCase)) k = "silent";
            else if (k.Equals("u", StringComparison.OrdinalIgnoreCase) ||
                     k.Equals("uninstall", StringComparison.OrdinalIgnoreCase)) k = "uninstall";
            else if (k.Equals("i", StringComparison.OrdinalIgnoreCase) ||
                     k.Equals("install", StringComparison.OrdinalIgnoreCase)) k = "install";
            else if (k.Equals("dir", StringComparison.OrdinalIgnoreCase) ||
                     k.Equals("d", StringComparison.OrdinalIgnoreCase)) k = "dir";
            else if (k.Equals("nodesktop", StringComparison.OrdinalIgnoreCase)) k = "nodesktop";
            else if (k.Equals("run", StringComparison.OrdinalIgnoreCase)) k = "run";
            else if (k.Equals("sweep", StringComparison.OrdinalIgnoreCase)) k = "sweep";
            d[k] = v;
        }
        return d;
    }

    // ─── install ────────────────────────────────────────────

    private static int Install(Dictionary<string, string> opt)
    {
        // Silent mode installs on this thread and prints "OK <dir>" to stdout. Otherwise the
        // dialog drives DoInstall, and the result is 0 when the install finished or 2 when the
        // dialog was closed first.
        string target = opt.ContainsKey("dir") ? opt["dir"] : DefaultDir;
        bool silent = opt.ContainsKey("silent");
        bool desktop = !opt.ContainsKey("nodesktop");

        if (silent)
        {
            DoInstall(target, desktop, null);
            Console.WriteLine("OK " + target);
            if (opt.ContainsKey("run")) StartApp(target);
            return 0;
        }
        using (var f = new InstallForm(target, desktop))
        {
            f.ShowDialog();
            if (f.Installed && f.LaunchAfter)
            {
                // A launch failure after a finished install is ignored, so the exit code still
                // reports success.
                try { StartApp(f.Target); } catch { }
            }
            return f.Installed ? 0 : 2;
        }
    }

    /// <summary>
    /// Runs the install in a fixed order and reports 2, 8, 70, 86, 92 and 100 percent through
    /// Report; progress is null in silent mode. The payload is fully extracted to a temp stage
    /// before the target is touched, so a broken zip fails with the old install still in place.
    /// </summary>
    private static void DoInstall(string target, bool desktop, Action<int, string> progress)
    {
        Report(progress, 2, "读取安装包…");
        byte[] payload = ReadPayload();
        // A GUID name keeps separate runs apart. The finally block removes this folder whether the
        // install succeeds or throws.
        string tmp = Path.Combine(Path.GetTempPath(), "dc-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            Report(progress, 8, "解压文件（约 1–2 分钟）…");
            string zipPath = Path.Combine(tmp, "payload.zip");
            File.WriteAllBytes(zipPath, payload);
            string stage = Path.Combine(tmp, "stage");
            ZipFile.ExtractToDirectory(zipPath, stage);

            Report(progress, 70, "正在安装到 " + target + " …");
            // Running copies of the app from the target are stopped first, because their open
            // files would block deleting the old folder.
            KillRunning(target);
            if (Directory.Exists(target))
            {
                // A previous install (it holds the marker) is removed completely, so none of its files
                // survive next to the new ones. A folder holding other files is never deleted.
                if (!File.Exists(Path.Combine(target, MARKER)) && Directory.GetFileSystemEntries(target).Length > 0)
                    throw new Exception("安装位置里已有别的文件，请选一个空文件夹：" + target);
                // Reaching here means the folder is empty or is a previous install, so deleting it
                // whole is allowed.
                try { Directory.Delete(target, true); } catch (Exception ex) { throw new Exception("旧版本目录删不掉（可能还开着程序）：" + ex.Message); }
            }
            // Only the parent is created here; CopyDir creates the target itself.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            CopyDir(stage, target);

            Report(progress, 86, "创建快捷方式…");
            string exe = Path.Combine(target, APP_EXE);
            // The Start Menu shortcut goes in its own Programs subfolder, which Uninstall deletes
            // whole.
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), APP_NAME);
            Directory.CreateDirectory(programs);
            MakeShortcut(Path.Combine(programs, APP_NAME + ".lnk"), exe, target);
            if (desktop)
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                MakeShortcut(Path.Combine(desk, APP_NAME + ".lnk"), exe, target);
            }

            Report(progress, 92, "登记卸载信息…");
            // 装好后，自己拷一份存为卸载器（实际就是这同一个 setup.exe）
            WriteStubCopy(Path.Combine(target, "卸载.exe"));
            // The JSON is built by string concatenation. Within this program the marker is only
            // tested for existence, never parsed.
            File.WriteAllText(Path.Combine(target, MARKER),
                              "{\"app\":\"" + APP_NAME + "\",\"version\":\"" + Version() + "\","
                              + "\"installed_at\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"}",
                              Encoding.UTF8);
            // Registered last so EstimatedSize counts every file above, including the uninstaller
            // and the marker.
            WriteUninstallEntry(target);
            Report(progress, 100, "装完了");
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>
    /// Reads the same 16-byte trailer as ReadPayload and copies only the bytes before payload and
    /// trailer. When keep falls out of range, the whole file is copied instead. Example: a
    /// 10,000,000-byte file with a 9,000,000-byte payload keeps 10,000,000 − 16 − 9,000,000 =
    /// 999,984 bytes.
    /// </summary>
    private static void WriteStubCopy(string dest)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        // 卸载器 = 同一个 exe。复制时把尾部负载去掉，避免卸载器里挂一份负载
        using (var fs = new FileStream(self, FileMode.Open, FileAccess.Read))
        {
            long loadLen = 0;
            if (fs.Length >= 16)
            {
                fs.Seek(-16, SeekOrigin.End);
                byte[] t = new byte[16]; fs.Read(t, 0, 16);
                if (Encoding.ASCII.GetString(t, 8, 8) == "DCSETUP1") loadLen = BitConverter.ToInt64(t, 0);
            }
            long keep = fs.Length - 16 - loadLen;
            if (keep <= 0 || keep > fs.Length) { File.Copy(self, dest, true); return; }
            fs.Seek(0, SeekOrigin.Begin);
            using (var outFs = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[65536];
                long left = keep;
                while (left > 0)
                {
                    // Copies in chunks of at most 64 KiB, and stops early if the source ends
                    // before keep bytes were read.
                    int n = (int)Math.Min(buf.Length, left);
                    int r = fs.Read(buf, 0, n);
                    if (r <= 0) break;
                    outFs.Write(buf, 0, r);
                    left -= r;
                }
            }
        }
    }

    /// <summary>
    /// Finds processes by the app's exe name, then kills only those whose main module path starts
    /// with target. A process whose module can't be read throws and is skipped. The 300 ms pause
    /// gives killed processes time to release their files before the folder is deleted.
    /// </summary>
    private static void KillRunning(string target)
    {
        try
        {
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(APP_EXE)))
            {
                try { if (p.MainModule != null && p.MainModule.FileName.StartsWith(target, StringComparison.OrdinalIgnoreCase)) p.Kill(); }
                catch { }
            }
            Thread.Sleep(300);
        }
        catch { }
    }

    /// <summary>
    /// Recursive copy that overwrites files of the same name, so the stage tree maps one-to-one
    /// onto the destination.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// 创建 .lnk。不引用 COM 接口类型，用 LateBinding 走 IDispatch。
    /// </summary>
    private static void MakeShortcut(string lnk, string exe, string workdir)
    {
        // Falls back to the ProgID lookup; when neither resolves, no shortcut is made and no error
        // is raised.
        Type sh = Type.GetType("WScript.Shell") ?? Type.GetTypeFromProgID("WScript.Shell");
        if (sh == null) return;
        object shell = Activator.CreateInstance(sh);
        try
        {
            object sc = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                                         null, shell, new object[] { lnk });
            Type scType = sc.GetType();
            scType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                                 null, sc, new object[] { exe });
            scType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                                 null, sc, new object[] { workdir });
            // ",0" selects the first icon resource in the exe.
            scType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty,
                                 null, sc, new object[] { exe + ",0" });
            scType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty,
                                 null, sc, new object[] { APP_NAME });
            scType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
        finally
        {
            // Releases the COM shell object even when a property set or Save throws.
            if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Follows the Windows uninstall-key layout: NoModify and NoRepair hide those buttons, and
    /// UninstallString is quoted because the path may contain spaces. EstimatedSize is in KB, e.g.
    /// 52,428,800 bytes / 1024 = 51,200. A null key skips the entry without failing the install.
    /// </summary>
    private static void WriteUninstallEntry(string target)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(REG_KEY))
        {
            if (key == null) return;
            key.SetValue("DisplayName", APP_NAME + " v" + Version());
            key.SetValue("DisplayIcon", Path.Combine(target, APP_EXE));
            key.SetValue("DisplayVersion", Version());
            key.SetValue("Publisher", "lorlaren");
            key.SetValue("InstallLocation", target);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            key.SetValue("UninstallString", "\"" + Path.Combine(target, "卸载.exe") + "\"");
            // A failure while sizing the folder loses only the size; the rest of the entry stays.
            try { key.SetValue("EstimatedSize", (int)(DirSize(target) / 1024), RegistryValueKind.DWord); } catch { }
        }
    }

    /// <summary>
    /// Files that can't be read add nothing rather than abort the sum.
    /// </summary>
    private static long DirSize(string dir)
    {
        long n = 0;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            try { n += new FileInfo(f).Length; } catch { }
        return n;
    }

    /// <summary>
    /// Does nothing when the app exe is missing. The working directory is set so relative paths in
    /// the app resolve inside the install.
    /// </summary>
    private static void StartApp(string target)
    {
        string exe = Path.Combine(target, APP_EXE);
        if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = target });
    }

    // ─── uninstall ──────────────────────────────────────────

    private static int Uninstall(Dictionary<string, string> opt, bool inside)
    {
        // Without /dir the folder holding this exe is removed when the marker shows it is the install
        // folder (the installed uninstaller); elsewhere it is the folder the install registered.
        string target = opt.ContainsKey("dir") ? opt["dir"]
                        : inside ? AppDir()
                        : Registry.GetValue(@"HKEY_CURRENT_USER\" + REG_KEY, "InstallLocation", null) as string ?? DefaultDir;
        // Answering No returns 2, the same code Install uses for a cancelled dialog.
        bool silent = opt.ContainsKey("silent");
        if (!silent)
        {
            var ok = MessageBox.Show(
                "要从这台电脑上卸载「" + APP_NAME + "」吗？\r\n\r\n程序文件会被删除。\r\n采集数据（%APPDATA%\\dy-collector\\data）默认保留，需要删请告诉我。",
                APP_NAME + " 卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ok != DialogResult.Yes) return 2;
        }
        // Steps run in order: stop the app, drop the registry entry, remove the shortcuts, then
        // hand off the folder. Each removal swallows its own errors, so one failure doesn't stop
        // the rest.
        KillRunning(target);
        // With false as the second argument, a missing key raises nothing, so a repeated uninstall
        // passes this step.
        try { Registry.CurrentUser.DeleteSubKeyTree(REG_KEY, false); } catch { }

        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), APP_NAME);
        TryDeleteFile(Path.Combine(programs, APP_NAME + ".lnk"));
        TryDeleteDir(programs);
        string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), APP_NAME + ".lnk");
        TryDeleteFile(desk);

        // 本 exe 正被当前进程占用；复制一份到 temp，由那份去删安装目录
        string temp = Path.Combine(Path.GetTempPath(), "dc-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            File.Copy(Assembly.GetExecutingAssembly().Location, temp, true);
            // The target is passed quoted so paths with spaces survive, and silent is passed on so
            // the sweep shows no dialogs either. This process returns 0 right after the start,
            // before the folder is gone, so the real outcome is shown only by the sweep.
            Process.Start(new ProcessStartInfo(temp, "/sweep /dir=\"" + target + "\"" + (silent ? " /silent" : ""))
            {
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            if (!silent) MessageBox.Show("卸载没能完成：" + ex.Message, APP_NAME);
            return 1;
        }
    }

    private static void TryDeleteFile(string f)
    {
        try { if (File.Exists(f)) File.Delete(f); } catch { }
    }
    private static void TryDeleteDir(string d)
    {
        try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
    }

    /// <summary>
    /// Runs in the temp copy. It retries deleting the folder up to 30 times, 500 ms apart (about 15
    /// s), while the process that started it exits and releases its files. A missing folder ends
    /// the loop at once, and an empty /dir returns 1 without deleting anything.
    /// </summary>
    private static int Sweep(Dictionary<string, string> opt)
    {
        string target = opt.ContainsKey("dir") ? opt["dir"] : "";
        bool silent = opt.ContainsKey("silent");
        if (target.Length == 0) return 1;
        for (int i = 0; i < 30; i++)
        {
            try { if (!Directory.Exists(target)) break; Directory.Delete(target, true); break; }
            catch { Thread.Sleep(500); }
        }
        // 把自己也删掉：ping 一下等本进程退出再 del
        string self = Assembly.GetExecutingAssembly().Location;
        try
        {
            // cmd waits through three pings, about two seconds, so this process has exited and its
            // exe is unlocked when del runs; no window is shown.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + self + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false
            });
        }
        catch { }
        // A folder still there after all tries is a failed uninstall, not a success.
        if (Directory.Exists(target))
        {
            if (!silent) MessageBox.Show("安装目录没能删掉（可能还开着程序）：" + target, APP_NAME);
            return 1;
        }
        if (!silent) MessageBox.Show("已卸载。采集数据还在 %APPDATA%\\dy-collector\\data。", APP_NAME);
        return 0;
    }

    // ─── payload ────────────────────────────────────────────

    /// <summary>
    /// 文件末尾：zip 数据 • long 负载长度 • 8 字节 magic "DCSETUP1"
    /// </summary>
    private static byte[] ReadPayload()
    {
        string self = Assembly.GetExecutingAssembly().Location;
        using (var fs = new FileStream(self, FileMode.Open, FileAccess.Read))
        {
            if (fs.Length < 16) throw new Exception("安装包不完整（长度不够）");
            fs.Seek(-16, SeekOrigin.End);
            byte[] tail = new byte[16];
            int n = 0;
            while (n < 16)
            {
                int r = fs.Read(tail, n, 16 - n);
                if (r <= 0) throw new Exception("安装包不完整（读不到尾部）");
                n += r;
            }
            for (int i = 0; i < 8; i++) if (tail[8 + i] != MAGIC[i]) throw new Exception("这不是安装包（找不到负载标记）");
            long len = BitConverter.ToInt64(tail, 0);
            if (len <= 0 || len > fs.Length - 16) throw new Exception("安装包负载长度不对");
            fs.Seek(fs.Length - 16 - len, SeekOrigin.Begin);
            // The whole zip is held in memory until DoInstall writes it to disk.
            byte[] buf = new byte[len];
            int got = 0;
            while (got < buf.Length)
            {
                int r = fs.Read(buf, got, buf.Length - got);
                if (r <= 0) throw new Exception("读取负载时文件提前结束");
                got += r;
            }
            return buf;
        }
    }

    /// <summary>
    /// Single source for the version shown in the dialog title, the marker JSON and the registry
    /// entry.
    /// </summary>
    private static string Version()
    {
        return "1.0.0";
    }

    private static void Report(Action<int, string> progress, int pct, string msg)
    {
        // Each step goes to the log even when no UI is listening.
        Log(pct + "% " + msg);
        if (progress != null) progress(pct, msg);
    }

    private static void Log(string line)
    {
        // Appends to one log in the temp folder with a time-of-day stamp. A logging failure is
        // swallowed, so it can't abort an install.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "dc-setup.log"), DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8); }
        catch { }
    }

    // ─── UI ──────────────────────────────────────────────────

    private class InstallForm : Form
    {
        /// <summary>
        /// Dialog that collects the folder and the two options, runs DoInstall on a background
        /// thread and shows its progress. Installed and LaunchAfter are set on the UI thread only
        /// after success, and Install reads them once ShowDialog returns.
        /// </summary>
        private readonly TextBox _path;
        private readonly CheckBox _desk;
        private readonly CheckBox _run;
        private readonly ProgressBar _bar;
        private readonly Label _msg;
        private readonly Button _go;
        private readonly string _defaultDir;
        public bool Installed;
        public bool LaunchAfter;
        /// <summary>
        /// Trimmed text of the path box, read both by StartInstall and by Install after the dialog
        /// closes.
        /// </summary>
        public string Target { get { return _path.Text.Trim(); } }

        public InstallForm(string dir, bool desktop)
        {
            _defaultDir = dir;
            Text = APP_NAME + " 安装程序";
            ClientSize = new Size(560, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);

            var title = new Label();
            title.Text = APP_NAME + "  v" + Version();
            title.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            title.SetBounds(24, 18, 500, 34);
            Controls.Add(title);

            var sub = new Label();
            sub.Text = "专为获取抖音评论线索做的采集工具。装完双击桌面图标即可使用；数据存在自己的电脑上。";
            sub.ForeColor = Color.DimGray;
            sub.SetBounds(26, 56, 500, 40);
            Controls.Add(sub);

            var lbl = new Label();
            lbl.Text = "安装位置：";
            lbl.SetBounds(26, 108, 80, 22);
            Controls.Add(lbl);

            _path = new TextBox();
            _path.Text = dir;
            _path.SetBounds(108, 105, 340, 26);
            Controls.Add(_path);

            var browse = new Button();
            browse.Text = "浏览…";
            browse.SetBounds(456, 104, 78, 28);
            // The picker opens at the current path, and only an OK replaces it.
            browse.Click += delegate
            {
                using (var fb = new FolderBrowserDialog())
                {
                    fb.SelectedPath = _path.Text;
                    if (fb.ShowDialog(this) == DialogResult.OK) _path.Text = fb.SelectedPath;
                }
            };
            Controls.Add(browse);

            _desk = new CheckBox();
            _desk.Text = "创建桌面快捷方式";
            _desk.Checked = desktop;
            _desk.SetBounds(108, 140, 200, 24);
            Controls.Add(_desk);

            _run = new CheckBox();
            _run.Text = "装完立即启动";
            _run.Checked = true;
            _run.SetBounds(320, 140, 180, 24);
            Controls.Add(_run);

            _bar = new ProgressBar();
            _bar.SetBounds(26, 178, 508, 16);
            _bar.Maximum = 100;
            Controls.Add(_bar);

            _msg = new Label();
            _msg.Text = "点「开始安装」写文件，约 1–2 分钟。";
            _msg.ForeColor = Color.DimGray;
            _msg.SetBounds(26, 200, 508, 22);
            Controls.Add(_msg);

            _go = new Button();
            _go.Text = "开始安装";
            _go.SetBounds(350, 240, 184, 36);
            _go.Click += delegate { StartInstall(); };
            Controls.Add(_go);

            var cancel = new Button();
            cancel.Text = "关闭";
            cancel.SetBounds(250, 240, 90, 36);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);

            // While the install runs (the button is off and nothing is installed yet) the dialog
            // stays open, so the install thread is never cut off half way.
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (!_go.Enabled && !Installed) e.Cancel = true; };
        }

        /// <summary>
        /// The target is captured once before the thread starts, and the button is disabled. That
        /// blocks a second start and, through FormClosing, keeps the dialog open.
        /// </summary>
        private void StartInstall()
        {
            string target = Target;
            if (target.Length == 0) { MessageBox.Show(this, "安装位置不能为空"); return; }
            _go.Enabled = false;
            _bar.Value = 2;
            var th = new Thread(delegate()
            {
                try
                {
                    // Progress arrives on the worker thread, and BeginInvoke queues each update to
                    // the UI thread without waiting.
                    DoInstall(target, _desk.Checked, delegate(int pct, string m)
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            // The bar only moves forward and is capped at 100, so a late report
                            // can't move it back.
                            if (pct > _bar.Value) _bar.Value = Math.Min(100, pct);
                            _msg.Text = m;
                        });
                    });
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // Installed is set before Close so that FormClosing lets the dialog close.
                        Installed = true;
                        LaunchAfter = _run.Checked;
                        _bar.Value = 100;
                        _msg.Text = "装好了。桌面 / 开始菜单里都能找到「" + APP_NAME + "」。";
                        MessageBox.Show(this, "安装完成。", APP_NAME,
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // Re-enabling the button lets the user retry, and it also lets the dialog
                        // close again.
                        _go.Enabled = true;
                        _msg.Text = "安装失败：" + ex.Message;
                        MessageBox.Show(this, "安装失败：\r\n" + ex.Message, APP_NAME,
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });
            // The dialog can't be closed mid-install (see FormClosing); a background thread still
            // never keeps the process alive on its own.
            th.IsBackground = true;
            th.Start();
        }
    }
}
