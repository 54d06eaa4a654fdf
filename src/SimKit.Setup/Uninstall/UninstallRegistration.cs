/*
 * Keeps a copy of the uninstaller at programs\Uninstall.exe and the per-user Add/Remove Programs
 * entry that launches it. Install copies the uninstaller from an installed version's resources,
 * and Prepare copies it from a staged package. Both go through Retain, which rejects redirected
 * paths, replaces the target through a temp file and then registers it. Remove deletes the entry
 * only when its InstallLocation is this install's programs folder.
 */
using System.IO;
using ZALSALIO.SimKit.Installation;
using Microsoft.Win32;

namespace ZALSALIO.SimKit.Setup
{
    internal static class UninstallRegistration
    {
        internal const string RegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALSALIO Sim Kit";
        internal static string Executable(string localData)
        {
            return Path.Combine(InstallationFiles.Programs(localData), "Uninstall.exe");
        }
        internal static void Install(string localData, string version, RegistryKey registry = null)
        {
            Retain(Path.Combine(
                InstallationFiles.Programs(localData), version, "resources",
                "ZALSALIO.SimKit.Uninstall.exe"), localData, version, registry);
        }
        internal static void Prepare(string stage, string localData, string version, RegistryKey registry = null)
        {
            var source = InstallEngine.SafePath(stage, "desktop/resources/ZALSALIO.SimKit.Uninstall.exe");
            // The resource folder must lie within the stage before the file is copied.
            InstallationFiles.VerifyDirectoryPath(Path.GetDirectoryName(source), stage);
            Retain(source, localData, version, registry);
        }
        private static void Retain(string source, string localData, string version, RegistryKey registry)
        {
            var programs = InstallationFiles.Programs(localData);
            InstallationFiles.VerifyDirectoryPath(programs, localData);
            var target = Executable(localData);
            // The target is checked before anything is written, so a link at Uninstall.exe is
            // never overwritten.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("The Sim Kit uninstaller path is redirected. Reinstall Sim Kit and try again.");
            }
            // When the source is missing, nothing is copied, but an existing target is still
            // registered below.
            if (File.Exists(source))
            {
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("The Sim Kit uninstaller source is redirected. Download a new installer and try again.");
                }
                Directory.CreateDirectory(programs);
                // The temp file sits beside the target, for example "Uninstall.exe.<32 hex>.tmp",
                // so the replace or move below happens within one folder.
                var staging = target + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.Copy(source, staging);
                    if (File.Exists(target))
                    {
                        // File.Replace with a null backup swaps the new file in over the existing
                        // target.
                        File.Replace(staging, target, null);
                    }
                    else
                    {
                        File.Move(staging, target);
                    }
                }
                finally
                {
                    // After a successful replace or move, the temp file no longer exists. This
                    // step only clears a copy left behind by a failure.
                    if (File.Exists(staging))
                    {
                        File.Delete(staging);
                    }
                }
            }
            // Registers only when a registry root was passed, or when localData resolves to the
            // user's real LocalApplicationData folder, compared without case. Any other root on
            // the default hive is copied but not registered.
            if (File.Exists(target) && (registry != null ||
                string.Equals(Path.GetFullPath(localData),
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    System.StringComparison.OrdinalIgnoreCase)))
            {
                Register(localData, version, registry ?? Registry.CurrentUser);
            }
        }
        internal static void Register(string localData, string version, RegistryKey registry)
        {
            using (var key = registry.CreateSubKey(RegistryPath))
            {
                key.SetValue("DisplayName", "ZALSALIO Sim Kit");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "ZALSALIO Sim Kit");
                key.SetValue("InstallLocation", InstallationFiles.Programs(localData));
                key.SetValue("DisplayIcon", Path.Combine(InstallationFiles.Programs(localData), "ZALSALIO Sim Kit.exe"));
                // The quoted executable path followed by --uninstall is what Windows runs to
                // uninstall.
                key.SetValue("UninstallString", "\"" + Executable(localData) + "\" --uninstall");
                key.SetValue("URLInfoAbout", "https://vendor.example/");
                // These DWORD flags hide the Modify and Repair options for the entry in Windows.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        internal static void Remove(string localData, RegistryKey registry)
        {
            using (var key = registry.OpenSubKey(RegistryPath))
            {
                // The stored InstallLocation must match the programs path exactly, ignoring case
                // only. An entry owned by another location is left untouched.
                if (key == null || !System.String.Equals(key.GetValue("InstallLocation") as string,
                    InstallationFiles.Programs(localData), System.StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            // The key opened for the check is already closed here. The false argument avoids an
            // exception if the tree is gone.
            registry.DeleteSubKeyTree(RegistryPath, false);
        }
    }
}
