/*
 * Builds and locates the payload that turns the stub executable into a self-contained setup. Build
 * copies the running executable and appends the payload after its existing bytes: a header, then
 * each file as path, flags, original size, compressed size and deflate data, then the payload
 * offset, length and trailer magic. A reader calls Find to get the offset from the last 24 bytes,
 * seeks there and calls Header before reading entries. Each compressed block is read through a
 * Slice so decompression stops at the end of that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace GimmickSetup {
  static class Pack {
    const string Magic = "GMKPACK1", Trail = "GMKTRAIL";

    /// Payload = [Magic][version][count][total] [ {path, flags, orig, csize, data} … ] [offset][length][Trail].
    public static int Build(string dir, string outExe, string version) {
      if (!File.Exists(Path.Combine(dir, "Gimmick.exe"))) throw new SetupError("No Gimmick.exe in " + dir);
      // Paths are cut after the directory and one separator, then models are sorted last and the
      // rest in ordinal order, so every build writes the same order.
      var rel = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.TrimEnd(Path.DirectorySeparatorChar).Length + 1))
                .OrderBy(r => IsModel(r) ? 1 : 0).ThenBy(r => r, StringComparer.Ordinal).ToList();
      // total counts uncompressed bytes, not the payload size.
      long total = rel.Sum(r => new FileInfo(Path.Combine(dir, r)).Length);

      File.Copy(System.Windows.Forms.Application.ExecutablePath, outExe, true);
      using (var exe = new FileStream(outExe, FileMode.Open, FileAccess.ReadWrite)) {
        long start = exe.Seek(0, SeekOrigin.End);
        var w = new BinaryWriter(exe, Encoding.UTF8);
        w.Write(Encoding.ASCII.GetBytes(Magic));
        w.Write(version); w.Write(rel.Count); w.Write(total);
        int n = 0;
        foreach (var r in rel) {
          // Files under resources\models\ use the Fastest level and all other files use Optimal.
          var level = IsModel(r) ? CompressionLevel.Fastest : CompressionLevel.Optimal;
          var file = Path.Combine(dir, r);
          w.Write(r);
          w.Write((byte)1);                       // flags: 1 = deflate
          w.Write(new FileInfo(file).Length);     // orig
          // The compressed size is unknown until the data is written, so an 8-byte zero is written
          // here and patched afterwards. The Flush pushes buffered writer bytes out before
          // DeflateStream writes to exe directly.
          long sizeField = exe.Position; w.Write(0L);
          w.Flush();
          long dataStart = exe.Position;
          using (var s = File.OpenRead(file))
          using (var z = new DeflateStream(exe, level, true)) s.CopyTo(z, 1 << 20);
          long dataEnd = exe.Position;
          exe.Position = sizeField; w.Write(dataEnd - dataStart);
          w.Flush(); exe.Position = dataEnd;
          if (++n % 20 == 0) Console.WriteLine("packed " + n + "/" + rel.Count);
        }
        // length runs from the magic to the end of the last entry and excludes the 24-byte tail
        // written next.
        long length = exe.Position - start;
        w.Write(start); w.Write(length);
        w.Write(Encoding.ASCII.GetBytes(Trail));
        w.Flush();
        Console.WriteLine("packed " + rel.Count + " files, " + total + " bytes -> payload " + length + " bytes");
      }
      return 0;
    }

    public static bool IsModel(string rel) {
      return rel.StartsWith("resources" + Path.DirectorySeparatorChar + "models" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// Returns payload offset and length, -1 if this is the plain stub.
    public static long Find(string exe, out long length) {
      length = 0;
      using (var s = File.OpenRead(exe)) {
        if (s.Length < 24) return -1;
        s.Seek(-24, SeekOrigin.End);
        var r = new BinaryReader(s);
        long start = r.ReadInt64(), len = r.ReadInt64();
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Trail) return -1;
        // A stub of 1000 bytes with a 500-byte payload gives start 1000 and len 500, so the file
        // must be 1524 bytes. A matching trailer with inconsistent numbers throws instead of being
        // taken as the plain stub.
        if (start <= 0 || len <= 0 || start + len + 24 != s.Length) throw new SetupError("This setup file is damaged. Download it again.");
        length = len;
        return start;
      }
    }

    public static void Header(BinaryReader r, out string version, out int count, out long total) {
      if (Encoding.ASCII.GetString(r.ReadBytes(8)) != Magic) throw new SetupError("This setup file is damaged. Download it again.");
      version = r.ReadString(); count = r.ReadInt32(); total = r.ReadInt64();
    }
  }

  /// A bounded read-only view so DeflateStream stops at the end of its own entry.
  class Slice : Stream {
    readonly Stream s; long left;
    public Slice(Stream s, long length) { this.s = s; left = length; }
    public override int Read(byte[] b, int o, int c) {
      // left caps each read, and returning 0 at zero signals end of stream so the next entry's
      // header is never consumed.
      if (left <= 0) return 0;
      int n = s.Read(b, o, (int)Math.Min(c, left)); left -= n; return n;
    }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override void Flush() { }
    public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
    public override void SetLength(long v) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
  }
}
