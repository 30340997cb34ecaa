// Stand-in for the Windows Script Host's COM object "WScript.Shell", which Mono can't create:
// only the shortcut part that the setups call. A shortcut is a text file of "Name=value" lines
// here, not a real .lnk. Compiled into both setups only when the build is not on Windows.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public Shortcut(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var v = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) v[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            string s;
            TargetPath = v.TryGetValue("TargetPath", out s) ? s : "";
            WorkingDirectory = v.TryGetValue("WorkingDirectory", out s) ? s : "";
            IconLocation = v.TryGetValue("IconLocation", out s) ? s : "";
            Description = v.TryGetValue("Description", out s) ? s : "";
        }

        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                                             "IconLocation=" + IconLocation, "Description=" + Description }, Encoding.UTF8);
        }
    }
}
