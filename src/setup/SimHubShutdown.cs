/*
 * Stops running SimHubWPF processes only if their executable path matches SimHubWPF.exe in the
 * given root folder, then checks that none are left. Visit finds these processes by reading each
 * one's full image path through kernel32 and skips processes that have already gone. Stop asks
 * each match to close, kills it if needed, and then calls EnsureStopped, which throws if a match
 * is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALSALIO.SimKit.Setup {
    /// <summary>Stops only the SimHubWPF.exe inside the selected installation.</summary>
    internal static class SimHubShutdown {
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int id);

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>Closes the selected installation's SimHubWPF.exe, then forces it if required.</summary>
        internal static void Stop(string root, int gracefulTimeout = 10000) {
            // For each match, the window is asked to close, with a wait of up to gracefulTimeout
            // milliseconds (10000 by default, ten seconds), and Kill is used only after that.
            Visit(root, process => {
                if (process.HasExited) return;
                process.CloseMainWindow();
                if (process.WaitForExit(gracefulTimeout)) return;
                try { process.Kill(); }
                catch (InvalidOperationException) { if (!process.HasExited) throw; }
                if (!process.WaitForExit(10000))
                    throw new InvalidOperationException(
                        "SimHub could not be stopped. No installation files were changed.");
            });
            // A second pass throws if any matching process is still running after the loop.
            EnsureStopped(root);
        }

        /// <summary>Throws if an instance of SimHub from the selected folder is still running.</summary>
        internal static void EnsureStopped(string root) {
            Visit(root, process => {
                if (!process.HasExited)
                    throw new InvalidOperationException(
                        "SimHub is still running. Installation cannot continue until it exits.");
            });
        }

        static string ExecutablePath(int id) {
            // Minimal rights: enough to query the image path.
            const uint Access = 0x1000;
            IntPtr handle = OpenProcess(Access, false, id);
            if (handle == IntPtr.Zero) {
                int error = Marshal.GetLastWin32Error();
                // These errors mean the process is gone, so a null return makes Visit skip it.
                if (error == 87 || error == 6 || error == 31) return null; // process no longer available
                throw new System.ComponentModel.Win32Exception(error);
            }
            try {
                // The buffer size goes in and the written length comes back through size.
                var path = new StringBuilder(32768);
                int size = path.Capacity;
                if (!QueryFullProcessImageName(handle, 0, path, ref size)) {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 87 || error == 6 || error == 31) return null;
                    throw new System.ComponentModel.Win32Exception(error);
                }
                return path.ToString();
            } finally { CloseHandle(handle); }
        }

        static void Visit(string root, Action<Process> action) {
            // Both paths go through GetFullPath so relative roots and ".." segments compare as the
            // same file.
            string executable = Path.GetFullPath(Path.Combine(root, "SimHubWPF.exe"));
            foreach (Process process in Process.GetProcessesByName("SimHubWPF")) using (process) {
                try {
                    string path = ExecutablePath(process.Id);
                    if (path == null) continue;
                    if (string.Equals(Path.GetFullPath(path), executable,
                                      StringComparison.OrdinalIgnoreCase)) action(process);
                } catch (InvalidOperationException) { if (!process.HasExited) throw; }
            }
        }
    }
}
