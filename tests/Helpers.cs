using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs the built exes as child processes through stubs/run, each with HOME in a fresh folder,
    // and drives their windows on the X display with xdotool.
    public class Helpers : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Run = FindRun();
        public readonly string Tmp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Tmp, "home");

        readonly List<Process> started = new List<Process>();

        public Helpers() { Directory.CreateDirectory(Home); Directory.CreateDirectory(P("tmp")); }
        public void Dispose()
        {
            foreach (var p in started) try { p.Kill(); } catch { }
            try { Directory.Delete(Tmp, true); } catch { }
        }

        static string FindRun()
        {
            for (var d = new DirectoryInfo(Bin); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "run"))) return Path.Combine(d.FullName, "stubs", "run");
            throw new FileNotFoundException("stubs/run");
        }

        public string P(params string[] parts) { return Path.Combine(Tmp, Path.Combine(parts)); }

        public Process Start(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo(Run) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Tmp };
            psi.Arguments = "mono " + Quote(exe);
            foreach (var a in args) psi.Arguments += " " + Quote(a);
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["TMPDIR"] = P("tmp");
            var p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        static string Quote(string a) { return "\"" + a + "\""; }

        /// <summary>Runs to the end: exit code, then stdout and stderr together.</summary>
        public (int Code, string Out) Exec(string exe, params string[] args)
        {
            using (var p = Start(exe, args))
                return Finish(p);
        }

        public static (int Code, string Out) Finish(Process p)
        {
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "still running");
            return (p.ExitCode, o + err.Result);
        }

        /// <summary>A managed exe that writes ran.txt beside itself, then waits when given an argument.</summary>
        public string App(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string src = P("app.cs");
            File.WriteAllText(src, "class A { static void Main(string[] a) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/ran.txt\", \"yes\"); if (a.Length > 0) System.Threading.Thread.Sleep(600000); } }");
            var p = Process.Start(new ProcessStartInfo("mcs", "-out:" + Quote(path) + " " + Quote(src)) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return path;
        }

        /// <summary>The registry values under HKCU\...\Uninstall\key, as Mono stores them.</summary>
        public Dictionary<string, string> Registry(string key)
        {
            string f = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
                                    "currentversion", "uninstall", key.ToLowerInvariant(), "values.xml");
            return File.Exists(f) ? XDocument.Load(f).Root.Elements().ToDictionary(e => (string)e.Attribute("name"), e => e.Value) : null;
        }

        /// <summary>Runs a native program from exe (a copy of sleep), as a running app would be seen.</summary>
        public static Process Running(string exe)
        {
            File.Copy("/bin/sleep", exe, true);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
        }

        public static void WaitFor(Func<bool> done, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            Assert.True(done(), "timed out");
        }

        /// <summary>Waits for a top window of that title and gives it the focus.</summary>
        public static string Window(string title)
        {
            string id = null;
            // Under Xvfb an app's connection can be dropped as it opens while other clients come and
            // go, so the wait for any WinForms window (the hidden one made on connecting) keeps one.
            Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --maxdepth 1 --class .") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            WaitFor(() => (id = Xdotool("search --onlyvisible --maxdepth 1 --name \"\"").Split('\n')
                              .LastOrDefault(w => w.Length > 0 && Xdotool("getwindowname " + w) == title + "\n")) != null);
            Thread.Sleep(700);
            Xdotool("windowfocus --sync " + id);
            return id;
        }

        /// <summary>Sends keys to that window.</summary>
        public static void Keys(string title, params string[] keys)
        {
            Window(title);
            foreach (var k in keys)
            {
                Xdotool("key " + k);
                Thread.Sleep(300);
            }
        }

        /// <summary>Clicks each x, y pair in that window, one right after the other.</summary>
        public static void Click(string title, params int[] xy)
        {
            string id = Window(title), args = "";
            for (int i = 0; i + 1 < xy.Length; i += 2) args += " mousemove --window " + id + " " + xy[i] + " " + xy[i + 1] + " click 1";
            Xdotool(args);
            Thread.Sleep(500);
        }

        static string Xdotool(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }
}
