/*
 * Removes a per-user Sim Kit installation below a local-data root and keeps user data. Open copies
 * the running executable into a fresh temp folder and starts that copy with --uninstall-worker, so
 * the removing process does not run from the install folder. Remove verifies every path it will
 * delete, then holds the component update lock while it works. Under the lock it stops the desktop
 * app, removes shortcuts and the startup entry, and deletes the Current entry and version folders.
 * It then deletes the loose files, update caches, the uninstaller and its registration, and
 * finally the programs folder if it is empty. SaveFailure logs an exception for the window to
 * report.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using ZALSALIO.SimKit.Installation;
using Microsoft.Win32;

namespace ZALSALIO.SimKit.Setup
{
    internal static class UninstallEngine
    {
        internal static bool SaveFailure(string localData, Exception error)
        {
            // The error is traced before any file work, so it is recorded even when the log file
            // cannot be written.
            Trace.TraceError("Sim Kit uninstall failed: " + error);
            try
            {
                var logs = Path.Combine(localData, "ZALSALIO Sim Kit", "Logs");
                InstallationFiles.VerifyDirectoryPath(logs, localData);
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "uninstall-error.txt"), error.ToString());
                return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            // Returns false only for the three caught exception types. Any other exception
            // propagates. Callers use the result to decide whether to mention the log.
            return false;
        }
        internal static int Open()
        {
            // The "N" format gives 32 hex digits, so each launch gets its own folder and never
            // collides with an earlier copy.
            var root = Path.Combine(Path.GetTempPath(), "ZALSALIO-Sim-Kit-Uninstall-" +
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var helper = Path.Combine(root, "ZALSALIO.SimKit.Uninstall.exe");
            File.Copy(Program.Executable, helper);
            var start = new ProcessStartInfo(helper, "--uninstall-worker")
            {
                UseShellExecute = false,
                WorkingDirectory = root
            };
            // Disposing the Process object only releases the handle. The worker keeps running, and
            // Open returns 0 without waiting for it.
            using (var process = Process.Start(start))
            {
                if (process == null)
                {
                    throw new InvalidOperationException("The uninstaller could not open. Try uninstalling Sim Kit again.");
                }
            }
            return 0;
        }
        internal static void Remove(string localData, RegistryKey registry = null)
        {
            // Defaults to the current user's hive. Callers may pass another root key.
            registry = registry ?? Registry.CurrentUser;
            var programs = InstallationFiles.Programs(localData);
            InstallationFiles.VerifyDirectoryPath(programs, localData);
            // Only folders named like "1.2.3", ".stage-<32 hex>" or ".repair-<32 hex>" are
            // collected. Any other folder in programs is left in place.
            var protectedVersions = Directory.Exists(programs)
                ? Directory.GetDirectories(programs).Where(path => Regex.IsMatch(
                    Path.GetFileName(path), @"\A(?:\d+\.\d+\.\d+|\.(?:stage|repair)-[a-f0-9]{32})\z"))
                  .ToArray() : Array.Empty<string>();
            // Every version tree is verified before anything is stopped or deleted, so a failed
            // check throws while the installation is still intact.
            foreach (var version in protectedVersions)
            {
                InstallationFiles.VerifyDirectoryPath(version, programs);
                InstallationFiles.VerifyTree(version);
            }
            var live = Path.Combine(programs, "Current");
            var data = Path.Combine(localData, "ZALSALIO Sim Kit");
            InstallationFiles.VerifyDirectoryPath(data, localData);
            // The lock is held through every step below, including removal of the registration.
            using (StandaloneInstallEngine.AcquireComponentUpdateLock(localData))
            {
                var hostStaging = Path.Combine(data, "Updates", "components", "host");
                if (Directory.Exists(hostStaging))
                {
                    InstallationFiles.VerifyTree(hostStaging);
                }
                // The app is first asked to stop through its local address, then confirmed stopped
                // before any file is touched.
                StandaloneInstallEngine.StopDesktop(localData, "http://127.0.0.1:38529");
                StandaloneInstallEngine.EnsureDesktopStopped(localData);
                InstallationFiles.RecoverEmptyCurrentDirectory(localData);
                if (Directory.Exists(live))
                {
                    InstalledAppPath.Target(programs, false);
                }
                RemoveShortcuts(localData, programs);
                RemoveStartup(localData, registry);
                // Current is found by listing the folder rather than by Directory.Exists. The
                // non-recursive delete removes only a link or an empty folder and throws if a real
                // folder still has contents.
                if (Directory.Exists(programs) &&
                    Directory.GetFileSystemEntries(programs, "Current").Length != 0)
                {
                    Directory.Delete(live, false);
                }
                foreach (var version in protectedVersions)
                {
                    InstallationFiles.DeleteTree(version, programs);
                }
                // These two loose files sit at the programs root and are not inside any version
                // folder.
                foreach (var retained in new[] { "ZALSALIO Sim Kit.exe", "active-version.txt" })
                {
                    var path = Path.Combine(programs, retained);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                RemoveUpdateCaches(localData);
                var uninstaller = UninstallRegistration.Executable(localData);
                if (File.Exists(uninstaller))
                {
                    File.Delete(uninstaller);
                }
                // The registration is removed only if it points at this programs folder.
                UninstallRegistration.Remove(localData, registry);
                // Programs is deleted only when empty, so any unrecognised leftovers keep it in
                // place.
                if (Directory.Exists(programs) &&
                    !Directory.EnumerateFileSystemEntries(programs).Any())
                {
                    Directory.Delete(programs, false);
                }
            }
        }
        /// <summary>
        /// Deletes downloaded and staged update material and ClientBundles inside the data folder.
        /// Other data there is left alone.
        /// </summary>
        private static void RemoveUpdateCaches(string localData)
        {
            var updates = Path.Combine(localData, "ZALSALIO Sim Kit", "Updates");
            var staging = Path.Combine(updates, "components");
            InstallationFiles.VerifyDirectoryPath(staging, localData);
            // Only these named component folders are removed. Other folders under components stay.
            foreach (var kind in new[] { "host", "client", "tracks", "fonts", "content",
                "desktop", "runtime", "bootstrap", "mcp", "packages", "staging", "health" })
            {
                var path = Path.Combine(staging, kind);
                if (Directory.Exists(path))
                {
                    InstallationFiles.DeleteTree(path, staging);
                }
            }
            foreach (var file in Directory.GetFiles(staging))
            {
                var name = Path.GetFileName(file);
                // Removes receipts such as "receipt.json" or "full-2.4.1-receipt.json". Other
                // files stay.
                if (name == "receipt.json" || name == "receipt.previous.json" ||
                    Regex.IsMatch(name, @"\Afull-\d+\.\d+\.\d+-receipt\.json\z"))
                {
                    File.Delete(file);
                }
            }
            foreach (var installer in Directory.GetFiles(updates))
            {
                // Case-insensitive match for downloaded setup files and for their partial copies,
                // which carry a 36-character hex-and-hyphen suffix and ".tmp".
                if (Regex.IsMatch(Path.GetFileName(installer),
                    @"\AKPM-Sim-Kit-\d+\.\d+\.\d+-Setup\.exe(?:\.[a-f0-9-]{36}\.tmp)?\z",
                    RegexOptions.IgnoreCase))
                {
                    File.Delete(installer);
                }
            }
            foreach (var directory in Directory.GetDirectories(updates))
            {
                var name = Path.GetFileName(directory);
                // Stage folders, with or without the "auto-" prefix, are deleted as whole trees.
                if (Regex.IsMatch(name, @"\A(?:auto-)?stage-[a-f0-9]{32}\z"))
                {
                    InstallationFiles.DeleteTree(directory, updates);
                }
                else if (Regex.IsMatch(name, @"\A[a-f0-9]{32}\z") &&
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
                {
                    var installer = Path.Combine(directory, "ZALSALIO-Sim-Kit-Setup.exe");
                    if (File.Exists(installer))
                    {
                        File.Delete(installer);
                    }
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory, false);
                    }
                }
            }
            var clientBundles = Path.Combine(localData, "ZALSALIO Sim Kit", "ClientBundles");
            if (Directory.Exists(clientBundles))
            {
                // ClientBundles is checked against the Sim Kit data folder as its parent before
                // deletion.
                InstallationFiles.DeleteTree(clientBundles,
                    Path.Combine(localData, "ZALSALIO Sim Kit"));
            }
        }
        private static void RemoveStartup(string localData, RegistryKey registry)
        {
            // The Run key is opened writable. A missing key or a non-string value yields null and
            // ends the method.
            using (var key = registry.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                var value = key?.GetValue("ZALSALIO Sim Kit") as string;
                if (value == null)
                {
                    return;
                }
                // A quoted command such as "\"C:\\x\\app.exe\" --flag" yields the path between the
                // first pair of quotes. With no closing quote, end is -1 and the whole value is
                // used.
                var end = value.StartsWith("\"", StringComparison.Ordinal) ? value.IndexOf('"', 1) : -1;
                if (!StandaloneInstallEngine.IsDesktopShortcutTarget(
                    end > 0 ? value.Substring(1, end - 1) : value,
                    InstallationFiles.Programs(localData)))
                {
                    // A Run entry that points elsewhere is kept. The early return also keeps its
                    // StartupApproved value.
                    return;
                }
                key.DeleteValue("ZALSALIO Sim Kit", false);
            }
            // The StartupApproved value is cleared only after the Run value for this install was
            // deleted.
            using (var approvals = registry.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true))
            {
                if (approvals != null)
                {
                    approvals.DeleteValue("ZALSALIO Sim Kit", false);
                }
            }
        }
        private static void RemoveShortcuts(string localData, string programs)
        {
            var shortcutPath = StandaloneInstallEngine.StartMenuShortcutPath(localData);
            var appData = StandaloneInstallEngine.RoamingAppData(localData);
            var taskbar = Path.Combine(appData, "Microsoft", "Internet Explorer",
                "Quick Launch", "User Pinned", "TaskBar");
            // Checks every .lnk among the pinned taskbar items, plus the Start menu shortcut.
            foreach (var path in
                (Directory.Exists(taskbar) ? Directory.GetFiles(taskbar, "*.lnk") : Array.Empty<string>())
                .Concat(new[] { shortcutPath }))
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                object shell = null;
                object shortcut = null;
                try
                {
                    // WScript.Shell is late-bound. CreateShortcut on an existing path loads that
                    // shortcut, and its TargetPath is only read, never saved.
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    shortcut = shell.GetType().InvokeMember(
                        "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                        null, shell, new object[] { path });
                    if (StandaloneInstallEngine.IsDesktopShortcutTarget((string)shortcut.GetType().InvokeMember(
                        "TargetPath", System.Reflection.BindingFlags.GetProperty,
                        null, shortcut, new object[0]), programs))
                    {
                        // Only shortcuts whose target lies in this install's programs folder are
                        // deleted.
                        File.Delete(path);
                    }
                }
                finally
                {
                    // Both COM objects are released on every pass, including when reading the
                    // shortcut throws, because each file gets its own shell instance.
                    if (shortcut != null && Marshal.IsComObject(shortcut))
                    {
                        Marshal.FinalReleaseComObject(shortcut);
                    }
                    if (shell != null && Marshal.IsComObject(shell))
                    {
                        Marshal.FinalReleaseComObject(shell);
                    }
                }
            }
        }
    }
}
