/*
 * Finds the executable to start for the version named in active-version.txt under the install
 * root. The versioned executable must exist in every case. When a Current folder exists, it must
 * resolve through InstalledAppPath.Target to that same version folder, and the stable Current path
 * is returned in place of the versioned one.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALSALIO.SimKit.Launcher {
  internal static class LaunchTarget {
    internal static string Resolve(string root) {
      var active = File.ReadAllText(Path.Combine(root, "active-version.txt")).Trim();
      if(!Regex.IsMatch(active, @"\A\d+\.\d+\.\d+\z")) {
        throw new InvalidDataException("Sim Kit's installed version could not be read. Reinstall Sim Kit and try again.");
      }
      var versioned = Path.Combine(root, active, "ZALSALIO Sim Kit.exe");
      if(!File.Exists(versioned)) {
        throw new FileNotFoundException("The installed Sim Kit app is missing. Reinstall Sim Kit and try again.");
      }
      if(Directory.Exists(Path.Combine(root, "Current"))) {
        var currentTarget = Installation.InstalledAppPath.Target(root);
        if(!string.Equals(currentTarget, Path.GetFullPath(Path.Combine(root, active)), StringComparison.OrdinalIgnoreCase)) {
          throw new InvalidDataException("Sim Kit's permanent app path is out of date. Run the installer again.");
        }
        return Installation.InstalledAppPath.Executable(root);
      }
      return versioned;
    }

    /// <summary>
    /// Quotes a value for standard Windows argument parsing, where backslashes only matter before a
    /// quote or the end. So a\"b becomes "a\\\"b", with the backslash doubled plus one to escape
    /// the quote. C:\dir\ becomes "C:\dir\\", which keeps the closing quote unescaped.
    /// </summary>
    internal static string QuoteArgument(string value) {
      var quoted = new StringBuilder("\"");
      int backslashes = 0;
      foreach(var ch in value) {
        if(ch == '\\') {
          backslashes++;
        } else {
          quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
          quoted.Append(ch);
          backslashes = 0;
        }
      }
      quoted.Append('\\', backslashes * 2);
      return quoted.Append('"').ToString();
    }
  }
}
