using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace ZALSALIO.SimKit.Setup
{
    internal static class OverlayHostShutdown
    {
        private const uint ProcessQueryLimitedInformation = 0x00001000;
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry
        {
            internal uint Size, Usage, ProcessId;
            internal UIntPtr Heap;
            internal uint ModuleId, Threads, ParentProcessId;
            internal int Priority;
            internal uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string Executable;
        }
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);

        internal static void Stop(string root, int timeout = 5000)
        {
            StopExecutable(root, "ZALSALIO.SimKit.OverlayHost", "ZALSALIO.SimKit.OverlayHost.exe", timeout);
        }

        internal static void StopHost(string root, int timeout = 5000)
        {
            StopExecutable(root, "ZALSALIO.SimKit.Host", "ZALSALIO.SimKit.Host.exe", timeout);
        }

        private static void StopExecutable(string root, string name, string file, int timeout)
        {
            StopApplication(Path.Combine(root, name, file), timeout);
            EnsureExecutableStopped(root, name, file);
        }

        // Terminates processes running this executable, parents before their children.
        internal static void StopApplication(string executable, int timeout = 5000)
        {
            VisitPath(executable, delegate (Process process)
            {
                if (process.HasExited)
                {
                    return;
                }
                try { process.Kill(); }
                catch (InvalidOperationException) { if (!process.HasExited) { throw; } }
                if (!process.WaitForExit(timeout))
                {
                    throw new InvalidOperationException(Path.GetFileName(executable) + " could not be stopped. No installation files were changed.");
                }
            }, true);
        }

        // Confirms every process running this executable has exited.
        internal static void EnsureApplicationStopped(string executable)
        {
            VisitPath(executable, delegate (Process process)
            {
                if (!process.HasExited)
                {
                    throw new InvalidOperationException("ZALSALIO Sim Kit is still running. The update will be retried later.");
                }
            }, false);
        }

        internal static bool IsApplicationRunning(string executable, int? processId = null)
        {
            var running = false;
            VisitPath(executable, delegate (Process process)
            {
                if (!process.HasExited && (processId == null || process.Id == processId.Value))
                {
                    running = true;
                }
            }, false);
            return running;
        }

        internal static void EnsureStopped(string root)
        {
            EnsureExecutableStopped(root, "ZALSALIO.SimKit.OverlayHost", "ZALSALIO.SimKit.OverlayHost.exe");
        }

        internal static void EnsureHostStopped(string root)
        {
            EnsureExecutableStopped(root, "ZALSALIO.SimKit.Host", "ZALSALIO.SimKit.Host.exe");
        }

        private static void EnsureExecutableStopped(string root, string name, string file)
        {
            Visit(root, name, file, delegate (Process process)
            {
                if (!process.HasExited)
                {
                    throw new InvalidOperationException(name + " is still running. Installation cannot continue until it exits.");
                }
            });
        }

        // Takes one snapshot of every process and its parent process ID.
        private static IReadOnlyDictionary<int, int> ReadProcessParents()
        {
            var snapshot = CreateToolhelp32Snapshot(2, 0);
            if (snapshot == new IntPtr(-1)) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
            try
            {
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
                var parents = new Dictionary<int, int>();
                if (!Process32FirstW(snapshot, ref entry)) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                do { checked { parents[(int)entry.ProcessId] = (int)entry.ParentProcessId; } }
                while (Process32NextW(snapshot, ref entry));
                var error = Marshal.GetLastWin32Error();
                // ERROR_NO_MORE_FILES is the normal end of the process list.
                if (error != 18) { throw new Win32Exception(error); }
                return parents;
            }
            finally { CloseHandle(snapshot); }
        }

        // Returns parents before their children among the given processes.
        internal static IReadOnlyList<int> ApplicationShutdownOrder(IEnumerable<int> processIds, IReadOnlyDictionary<int, int> parents)
        {
            var pending = new HashSet<int>(processIds);
            var ready = new List<int>();
            while (pending.Count > 0)
            {
                var batch = pending
                    .Where(delegate (int id)
                    {
                        if (!parents.ContainsKey(id))
                        {
                            throw new InvalidOperationException("A running Sim Kit process could not be verified. Close Sim Kit and retry the update.");
                        }
                        var seen = new HashSet<int> { id };
                        for (var parent = id; parents.TryGetValue(parent, out parent) && parent != 0;)
                        {
                            if (!seen.Add(parent))
                            {
                                throw new InvalidOperationException("Sim Kit process ancestry could not be verified. Close Sim Kit and retry the update.");
                            }
                            if (pending.Contains(parent))
                            {
                                return false;
                            }
                        }
                        return true;
                    })
                    .OrderBy(delegate (int id) { return id; })
                    .ToArray();
                if (batch.Length == 0)
                {
                    throw new InvalidOperationException("Sim Kit processes could not be verified for shutdown. Close Sim Kit and retry the update.");
                }
                foreach (var id in batch)
                {
                    ready.Add(id);
                    pending.Remove(id);
                }
            }
            return ready;
        }

        private static bool ProcessGone(int error)
        {
            return error == 87 || error == 6 || error == 31;
        }

        // Resolves the full image path Windows records for this process at creation.
        private static string ExecutablePath(int id)
        {
            var handle = OpenProcess(ProcessQueryLimitedInformation, false, id);
            if (handle == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (ProcessGone(error)) { return null; }
                throw new Win32Exception(error);
            }
            try
            {
                var path = new StringBuilder(32768);
                var size = path.Capacity;
                if (!QueryFullProcessImageName(handle, 0, path, ref size))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (ProcessGone(error)) { return null; }
                    throw new Win32Exception(error);
                }
                return path.ToString();
            }
            finally { CloseHandle(handle); }
        }

        private static void Visit(string root, string name, string file, Action<Process> action)
        {
            VisitPath(Path.Combine(root, name, file), action, false);
        }

        private static void VisitPath(string executable, Action<Process> action, bool parentsFirst = false)
        {
            executable = Path.GetFullPath(executable);
            var candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
            try
            {
                var matches = new Dictionary<int, Process>();
                foreach (var process in candidates)
                {
                    try
                    {
                        if (process.HasExited) { continue; }
                        var path = ExecutablePath(process.Id);
                        if (path != null && string.Equals(Path.GetFullPath(path), executable, StringComparison.OrdinalIgnoreCase))
                        {
                            matches.Add(process.Id, process);
                        }
                    }
                    catch (InvalidOperationException) { if (!process.HasExited) { throw; } }
                    catch (Win32Exception) { if (!process.HasExited) { throw; } }
                }
                var parents = parentsFirst && matches.Count > 0 ? ReadProcessParents() : null;
                IReadOnlyList<int> ordered = parents == null
                    ? matches.Keys.ToArray()
                    : ApplicationShutdownOrder(
                          matches.Values
                              .Where(delegate (Process process) { return !process.HasExited; })
                              .Select(delegate (Process process) { return process.Id; }),
                          parents);
                foreach (var id in ordered)
                {
                    var process = matches[id];
                    try { if (!process.HasExited) { action(process); } }
                    catch (InvalidOperationException) { if (!process.HasExited) { throw; } }
                    catch (Win32Exception) { if (!process.HasExited) { throw; } }
                }
            }
            finally { foreach (var process in candidates) { process.Dispose(); } }
        }
    }
}
