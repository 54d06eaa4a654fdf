/*
 * Manages the per-user standalone desktop install in the programs folder. There each version lives
 * in a major.minor.patch folder, a Current path points at the active one, and active-version.txt
 * names it. InstallDesktop copies the stage's desktop tree into a temporary .stage- folder and
 * moves it into place, swapping through a .repair- folder when that version already exists. It
 * saves the component receipt when the active version changes and then activates. Other members
 * take a cross-process lock file, stop running app instances, restore component receipts, delete
 * inactive version folders and move a legacy plugin install to the standalone app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZALSALIO.SimKit.Installation;
using Microsoft.Win32;

namespace ZALSALIO.SimKit.Setup {
  internal static class StandaloneInstallEngine {
    const string AppExecutable="ZALSALIO Sim Kit.exe";

    static string Components(string localData) {
      return Path.Combine(localData, "ZALSALIO Sim Kit", "Updates", "components");
    }

    static bool IsVersion(string name) {
      // \A and \z anchor the whole string, so "1.2.3" matches while "v1.2.3" and "1.2.3\n" do not;
      // null is tested as empty.
      return Regex.IsMatch(name ?? "", @"\A\d+\.\d+\.\d+\z");
    }

    // Version folders, then the permanent Current path.
    static IEnumerable<string> DesktopFolders(string localData) {
      var programs=InstallationFiles.Programs(localData);
      if(!Directory.Exists(programs)) {
        return Enumerable.Empty<string>();
      }
      // Current is added whether or not it exists; callers test each path themselves.
      return Directory.GetDirectories(programs).Where(path => IsVersion(Path.GetFileName(path)))
        .Concat(new[] { Path.Combine(programs, "Current") });
    }

    // Serializes every setup and component update of this user.
    internal static IDisposable AcquireComponentUpdateLock(string localData) {
      var components=Components(localData);
      InstallationFiles.VerifyDirectoryPath(components, localData);
      Directory.CreateDirectory(components);
      var deadline=DateTime.UtcNow.AddSeconds(5);
      while(true) {
        try {
          // FileShare.None makes this stream the lock until the caller disposes it; a second
          // opener gets a sharing violation.
          return new FileStream(Path.Combine(components, "update.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        } catch(IOException sharing) when((sharing.HResult & 0xFFFF)==32
            || (sharing.HResult & 0xFFFF)==33) {
          if(DateTime.UtcNow>=deadline) {
            throw new InvalidOperationException(
              "Another Sim Kit update is in progress. Wait for it to finish, then try again.", sharing);
          }
          // Retries every 250 ms, about 20 attempts, before the five-second deadline.
          Thread.Sleep(250);
        }
      }
    }

    internal static void StopDesktop(string localData, string address) {
      try {
        // Asks the running app to shut down with an empty POST; the response is disposed unread. A
        // timeout shows up as TaskCanceledException and is treated like no answer.
        using(var client=new HttpClient { Timeout=TimeSpan.FromSeconds(5) })
        using(client.PostAsync(address+"/api/shutdown", new ByteArrayContent(new byte[0]))
            .GetAwaiter().GetResult()) {
        }
      } catch(HttpRequestException) {
        // No answer: the app is not running.
      } catch(TaskCanceledException) {
      }
      foreach(var folder in DesktopFolders(localData)) {
        var executable=Path.Combine(folder, AppExecutable);
        var deadline=DateTime.UtcNow.AddSeconds(10);
        // Gives each executable up to 10 seconds to exit on its own, then stops the app and its
        // host whether or not it has exited.
        while(DateTime.UtcNow<deadline && OverlayHostShutdown.IsApplicationRunning(executable)) {
          Thread.Sleep(250);
        }
        OverlayHostShutdown.StopApplication(executable);
        OverlayHostShutdown.StopHost(Path.Combine(folder, "resources"));
      }
    }

    internal static void EnsureDesktopStopped(string localData) {
      foreach(var folder in DesktopFolders(localData)) {
        OverlayHostShutdown.EnsureApplicationStopped(Path.Combine(folder, AppExecutable));
        OverlayHostShutdown.EnsureHostStopped(Path.Combine(folder, "resources"));
      }
    }

    internal static string InstalledDesktopVersion(string localData) {
      var programs=InstallationFiles.Programs(localData);
      var active=Path.Combine(programs, "active-version.txt");
      if(!File.Exists(active)) {
        return null;
      }
      var version=File.ReadAllText(active).Trim();
      // An unparsable text or a version folder without the executable counts as no install.
      return IsVersion(version) && File.Exists(Path.Combine(programs, version, AppExecutable))
        ? version : null;
    }

    internal static bool NeedsLegacyTransition(string root, string localData) {
      return !string.IsNullOrEmpty(root)
        && File.Exists(Path.Combine(root, "ZALSALIO.SimKit.version"))
        && InstalledDesktopVersion(localData)==null;
    }

    internal static string InstallDesktop(string stage, string localData, string version) {
      UpdateFeed.ParseVersion(version);
      var programs=InstallationFiles.Programs(localData);
      // The ".stage-" plus 32 hex name matches the pattern in CleanupInactiveDesktopVersions, so a
      // leftover staging folder is deleted later.
      var staged=Path.Combine(programs, ".stage-"+Guid.NewGuid().ToString("N"));
      var target=Path.Combine(programs, version);
      InstallationFiles.VerifyDirectoryPath(staged, localData);
      try {
        var source=InstallEngine.SafePath(stage, "desktop");
        Directory.CreateDirectory(staged);
        // Directories are created first so empty ones are copied too; files are then copied
        // without overwrite.
        foreach(var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) {
          Directory.CreateDirectory(Path.Combine(staged, directory.Substring(source.Length+1)));
        }
        foreach(var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
          File.Copy(file, Path.Combine(staged, file.Substring(source.Length+1)));
        }
        InstallationFiles.VerifyDirectoryPath(target, programs);
        if(Directory.Exists(target)) {
          // Replace the same version without deleting through the active path.
          var repair=Path.Combine(programs, ".repair-"+Guid.NewGuid().ToString("N"));
          InstallationFiles.VerifyDirectoryPath(repair, programs);
          // Between these two moves the version folder briefly does not exist.
          Directory.Move(target, repair);
          Directory.Move(staged, target);
          InstallationFiles.DeleteTree(repair, programs);
        } else {
          Directory.Move(staged, target);
        }
      } finally {
        // Deletes the staging folder only when a failure stopped it from being moved into place.
        if(Directory.Exists(staged)) {
          InstallationFiles.DeleteTree(staged, programs);
        }
      }
      // Only a change of active version saves the current receipt, so reinstalling the active
      // version keeps the copy saved earlier for RestoreComponentSelection.
      if(InstalledDesktopVersion(localData)!=version) {
        var receipt=Path.Combine(Components(localData), "receipt.json");
        if(File.Exists(receipt)) {
          File.Copy(receipt, Path.Combine(Components(localData), "receipt.previous.json"), true);
        }
      }
      ActivateDesktopVersion(localData, version, null);
      return InstalledAppPath.Executable(programs);
    }

    internal static void ActivateDesktopVersion(string localData, string version, RegistryKey registry) {
      var programs=InstallationFiles.Programs(localData);
      InstallationFiles.RecoverEmptyCurrentDirectory(localData);
      InstalledAppPath.Activate(programs, version);
      var active=Path.Combine(programs, "active-version.txt");
      // A uniquely named temp file in the same folder is used because File.Replace needs an
      // existing target, so the first write is a Move instead.
      var temporary=active+"."+Guid.NewGuid().ToString("N")+".tmp";
      try {
        File.WriteAllText(temporary, version);
        if(File.Exists(active)) {
          File.Replace(temporary, active, null);
        } else {
          File.Move(temporary, active);
        }
      } finally {
        // Removes the temp file if the write, replace or move failed.
        if(File.Exists(temporary)) {
          File.Delete(temporary);
        }
      }
      UninstallRegistration.Install(localData, version, registry);
    }

    internal static void RestoreComponentSelection(string localData, string version) {
      var components=Components(localData);
      var previous=Path.Combine(components, "receipt.previous.json");
      if(File.Exists(previous)) {
        // Puts back the receipt saved by InstallDesktop and removes the saved copy so it is used
        // only once.
        File.Copy(previous, Path.Combine(components, "receipt.json"), true);
        File.Delete(previous);
      }
      var full=Path.Combine(components, "full-"+version+"-receipt.json");
      if(File.Exists(full)) {
        File.Delete(full);
      }
    }

    internal static void CleanupInactiveDesktopVersions(string localData, string version) {
      // Runs only when the given version is the active one, so earlier versions stay in place if
      // activation did not happen.
      if(InstalledDesktopVersion(localData)!=version) {
        return;
      }
      var programs=InstallationFiles.Programs(localData);
      foreach(var folder in Directory.GetDirectories(programs)) {
        var name=Path.GetFileName(folder);
        // Skips the active version, names such as Current that match neither a version nor a
        // staging or repair folder, and folders whose app is still running.
        if(name==version || !Regex.IsMatch(name, @"\A(?:\d+\.\d+\.\d+|\.(?:stage|repair)-[a-f0-9]{32})\z")
            || OverlayHostShutdown.IsApplicationRunning(Path.Combine(folder, AppExecutable))) {
          continue;
        }
        try {
          InstallationFiles.VerifyDirectoryPath(folder, programs);
          InstallationFiles.DeleteTree(folder, programs);
        } catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException
            || ex is InvalidDataException) {
          // The active version already runs; a later update retries the cleanup.
          Trace.WriteLine(ex);
        }
      }
    }

    internal static bool IsDesktopShortcutTarget(string target, string programs) {
      try {
        var full=Path.GetFullPath(target);
        var root=Path.GetFullPath(programs).TrimEnd(Path.DirectorySeparatorChar);
        var folder=Path.GetDirectoryName(full);
        var name=Path.GetFileName(folder);
        // Accepts programs\app.exe, programs\Current\app.exe and programs\1.2.3\app.exe,
        // case-insensitively; any other folder gives false.
        return string.Equals(Path.GetFileName(full), AppExecutable, StringComparison.OrdinalIgnoreCase)
          && (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase)
              && (string.Equals(name, "Current", StringComparison.OrdinalIgnoreCase) || IsVersion(name)));
      } catch(Exception ex) when(ex is ArgumentException || ex is NotSupportedException
          || ex is IOException) {
        return false;
      }
    }

    internal static string RoamingAppData(string localData) {
      // The parent of localData plus "Roaming": …\AppData\Local gives …\AppData\Roaming; trimming
      // the separator keeps "Local\" from yielding Local itself.
      return Path.Combine(Path.GetDirectoryName(
        Path.GetFullPath(localData).TrimEnd(Path.DirectorySeparatorChar)), "Roaming");
    }

    internal static string StartMenuShortcutPath(string localData) {
      return Path.Combine(RoamingAppData(localData), "Microsoft", "Windows", "Start Menu",
        "Programs", "ZALSALIO Sim Kit.lnk");
    }

    // Moves a legacy SimHub install to the standalone app; SimHub is already stopped.
    internal static void InstallTransition(string root, string stage, string localData,
        string version, string setupExecutable, RegistryKey registry) {
      OverlayHostShutdown.EnsureStopped(root);
      OverlayHostShutdown.EnsureHostStopped(root);
      SimHubShutdown.EnsureStopped(root);
      // Registration is prepared before the desktop files are installed and activated.
      UninstallRegistration.Prepare(stage, localData, version, registry);
      InstallDesktop(stage, localData, version);
      // Overwrites the connector in the legacy root with the staged copy.
      File.Copy(InstallEngine.SafePath(stage, "connector/ZALSALIO.SimKit.Connector.dll"),
        InstallEngine.SafePath(root, "ZALSALIO.SimKit.Connector.dll"), true);
      foreach(var legacy in new[] { "ZALSALIO.SimKit.Host", "ZALSALIO.SimKit.OverlayHost" }) {
        var path=InstallEngine.SafePath(root, legacy);
        if(Directory.Exists(path)) {
          InstallationFiles.VerifyDirectoryPath(path, root);
          InstallationFiles.DeleteTree(path, root);
        }
      }
      // Written last, after the standalone version is active, so NeedsLegacyTransition returns
      // false from then on.
      File.WriteAllText(InstallEngine.SafePath(root, "ZALSALIO.SimKit.version"), version);
    }
  }
}
