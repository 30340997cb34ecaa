using System;
using System.Windows.Forms;

namespace GimmickSetup {
  // One executable, three jobs.
  //   setup.exe                       - plain stub.
  //   setup.exe --pack <dir> <out>    - build helper: appends the payload.
  //   <payload>.exe ...               - packed mode, everything embedded.
  // The payload is: header + compressed files + 24-byte trailer at the very end.
  static class Program {
    [STAThread]
    static int Main(string[] args) {
      Options o = null;
      try {
        o = new Options(args);
        // Pack mode returns before any Job is created, so it never reads a payload.
        if (o.PackDir != null) return Pack.Build(o.PackDir, o.PackOut, o.Version);
        var job = new Job(o);
        if (o.Silent) return job.RunSilent();
        Ui.MakeDpiAware();
        if (o.Screenshot != null) { SetupWindow.Screenshots(job, o.Screenshot); return 0; }
        Application.EnableVisualStyles();
        Application.Run(new SetupWindow(job));
        // This runs only after the setup window closes normally. If Run throws, it is skipped.
        job.CleanUpSelf();
        return 0;
      } catch (Exception ex) {
        Console.Error.WriteLine("ERROR " + ex.Message);
        // A message box appears only in interactive setup. Silent, pack and screenshot runs, and bad
        // options, report only to stderr.
        if (o != null && !o.Silent && o.PackDir == null && o.Screenshot == null)
          MessageBox.Show(ex.Message, "Gimmick Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
    }
  }

  class Options {
    public string Target, Shortcuts, RegKey, Settings, Screenshot;
    public bool Silent, RemoveSettings;
    public string PackDir, PackOut, Version;
    public Options(string[] a) {
      RegKey = "Gimmick"; Version = "0.0.0";
      for (int i = 0; i < a.Length; i++) {
        string k = a[i];
        // The closure captures i, so calling next() advances the main loop past the value it
        // consumed.
        Func<string> next = () => { if (i + 1 >= a.Length) throw new ArgumentException(k + " needs a value"); return a[++i]; };
        if (k == "--target") Target = System.IO.Path.GetFullPath(next());
        else if (k == "--shortcuts") Shortcuts = System.IO.Path.GetFullPath(next());
        else if (k == "--regkey") RegKey = next();
        else if (k == "--settings") Settings = System.IO.Path.GetFullPath(next());
        else if (k == "--screenshot") Screenshot = System.IO.Path.GetFullPath(next());
        else if (k == "--silent") Silent = true;
        else if (k == "--remove-settings") RemoveSettings = true;
        else if (k == "--version") Version = next();
        else if (k == "--pack") { PackDir = System.IO.Path.GetFullPath(next()); PackOut = System.IO.Path.GetFullPath(next()); }
      }
      // RegKey has to be one non-empty key name, since a slash would reach into other registry
      // paths.
      if (RegKey.IndexOfAny(new[] { '\\', '/' }) >= 0 || RegKey.Length == 0) throw new ArgumentException("bad --regkey");
    }
  }

  class SetupError : Exception {
    public SetupError(string m) : base(m) { }
  }
}
