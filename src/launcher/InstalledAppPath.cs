/*
 * Points a Current folder under the programs directory at one version folder through a mount
 * point, and reads that link back. Activate checks the version and its folder and requires any
 * existing Current to already resolve to a valid version folder. It then creates Current if absent
 * and writes the reparse data. Target opens Current through the link and checks the final path
 * with ValidateTarget, the same check Activate applies. Both therefore accept only a direct child
 * of the programs directory named like 1.2.3.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALSALIO.SimKit.Installation {
  internal static class InstalledAppPath {
    const uint FileShareAll = 7;
    const uint OpenExisting = 3;
    const uint FileFlagOpenReparsePoint = 0x00200000;
    const uint FileFlagBackupSemantics = 0x02000000;
    const uint FsctlSetReparsePoint = 0x000900a4;

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFile(string name, uint access,
      uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool DeviceIoControl(SafeFileHandle handle, uint control, byte[] input,
      int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle handle,
      StringBuilder path, uint size, uint flags);

    /// <summary>
    /// Without the open-reparse-point flag the handle follows the link, so the final path names the
    /// version folder rather than the link; backup semantics is what lets CreateFile open a
    /// directory.
    /// </summary>
    internal static string Target(string programs, bool requireExecutable=true) {
      var path = Path.Combine(programs, "Current");
      // Reject a plain folder; only a mount point is a valid permanent path.
      if((File.GetAttributes(path) & FileAttributes.ReparsePoint)==0) {
        throw new InvalidDataException("Sim Kit's permanent app path is invalid. Run the installer again.");
      }
      using(var h=CreateFile(path, 0, FileShareAll, IntPtr.Zero, OpenExisting,
          FileFlagBackupSemantics, IntPtr.Zero)) {
        if(h.IsInvalid) {
          throw Failure();
        }
        var builder=new StringBuilder(32768);
        uint length=GetFinalPathNameByHandle(h, builder, (uint)builder.Capacity, 0);
        // A return of 0 means failure, and a value at or above the capacity is the size still
        // needed, so both are treated as errors.
        if(length==0 || length>=builder.Capacity) {
          throw Failure();
        }
        var resolved=builder.ToString();
        // Strips the extended-length prefix, so \\?\C:\P\1.2.3 becomes C:\P\1.2.3 and matches
        // paths built with Path.Combine.
        if(resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) {
          resolved=resolved.Substring(4);
        }
        ValidateTarget(programs, resolved, requireExecutable);
        return resolved;
      }
    }

    /// <summary>
    /// With programs C:\P, the folder C:\P\1.2.3 passes. C:\P\1.2, C:\P\x\1.2.3 and C:\P\1.2.3-beta
    /// throw, as does a target that is itself a link or, when required, lacks the executable.
    /// </summary>
    static void ValidateTarget(string programs, string target, bool requireExecutable=true) {
      var expected=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
      if(!string.Equals(Path.GetDirectoryName(expected),
          Path.GetFullPath(programs).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
          || !Regex.IsMatch(Path.GetFileName(expected), @"\A\d+\.\d+\.\d+\z")
          // Never follow a target that is itself redirected.
          || (File.GetAttributes(expected) & FileAttributes.ReparsePoint)!=0
          || requireExecutable && !File.Exists(Path.Combine(expected, "ZALSALIO Sim Kit.exe"))) {
        throw new InvalidDataException("Sim Kit's permanent app path is invalid. Run the installer again.");
      }
    }

    internal static string Executable(string programs) {
      return Path.Combine(programs, "Current", "ZALSALIO Sim Kit.exe");
    }

    /// <summary>
    /// Reads the last Win32 error, so it must run straight after the failing call.
    /// </summary>
    static IOException Failure() {
      return new IOException("Sim Kit's permanent app path could not be updated. Close Sim Kit and run the installer again.",
        new Win32Exception(Marshal.GetLastWin32Error()));
    }

    internal static void Activate(string programs, string version) {
      if(!Regex.IsMatch(version ?? "", @"\A\d+\.\d+\.\d+\z")) {
        throw new InvalidDataException("Sim Kit's installed version is invalid. Run the installer again.");
      }
      var target=Path.GetFullPath(Path.Combine(programs, version));
      ValidateTarget(programs, target);
      var path=Path.Combine(programs, "Current");
      // An existing Current must already be a link to a valid version folder, otherwise Target
      // throws before anything is written; only a missing Current is created, as an empty folder
      // to receive the link.
      bool created=!Directory.Exists(path);
      if(!created) {
        Target(programs, false);
      } else {
        Directory.CreateDirectory(path);
      }
      var substitute=Encoding.Unicode.GetBytes(@"\??\" + target);
      var print=Encoding.Unicode.GetBytes(target);
      using(var memory=new MemoryStream())
      using(var buffer=new BinaryWriter(memory)) {
        // A mount reparse buffer has one substitute and one printed path.
        buffer.Write(0xA0000003u);
        // With target C:\P\1.2.3 (10 characters), the substitute \??\C:\P\1.2.3 is 28 bytes and
        // the print name 20. The data length is then 8 + 28 + 20 + 4 = 60: four 2-byte offset and
        // length fields plus two 2-byte terminators.
        buffer.Write((ushort)(8 + substitute.Length + print.Length + 4));
        buffer.Write((ushort)0);
        buffer.Write((ushort)0);
        buffer.Write((ushort)substitute.Length);
        // The print name starts after the substitute and its terminator, at 28 + 2 = 30 in that
        // example.
        buffer.Write((ushort)(substitute.Length + 2));
        buffer.Write((ushort)print.Length);
        buffer.Write(substitute);
        buffer.Write((ushort)0);
        buffer.Write(print);
        buffer.Write((ushort)0);
        var data=memory.ToArray();
        try {
          // Here the flag opens Current itself, so the reparse data is written onto the link
          // folder rather than onto its current target.
          using(var h=CreateFile(path, 0x40000000, FileShareAll, IntPtr.Zero,
              OpenExisting, FileFlagOpenReparsePoint | FileFlagBackupSemantics, IntPtr.Zero)) {
            if(h.IsInvalid) {
              throw Failure();
            }
            int returned;
            if(!DeviceIoControl(h, FsctlSetReparsePoint, data, data.Length,
                IntPtr.Zero, 0, out returned, IntPtr.Zero)) {
              throw Failure();
            }
          }
        } catch {
          // Never attempt to delete an unknown pre-existing path or one that
          // won the race with this installer transaction.
          if(created && (File.GetAttributes(path) & FileAttributes.ReparsePoint)==0) {
            // The delete is non-recursive, so only an empty folder is removed; the original error
            // is then rethrown.
            Directory.Delete(path, false);
          }
          throw;
        }
      }
    }
  }
}
