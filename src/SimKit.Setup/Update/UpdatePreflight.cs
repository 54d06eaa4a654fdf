/*
 * Backs up the app's data folder under localData before an update and can copy such a backup back
 * later. Run hashes every file outside the excluded top-level folders into a map from relative
 * path to length and SHA-256, copies those files into a new Backups/update-<version>-<guid>
 * folder, then hashes the copy and compares the two maps. Hashing and copying share one
 * five-minute deadline, checked by Expire before each file. Read errors, write errors, mismatches
 * and timeouts all surface as UpdatePreflightException with a failure kind. Restore accepts only a
 * folder that has the name and location Run gives its backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ZALSALIO.SimKit.Setup
{
    /// <summary>
    /// Kinds of preflight failure, so a caller can react to each one without parsing the message
    /// text.
    /// </summary>
    internal enum UpdatePreflightFailure { UnreadableData, UnconfirmedBackup, Timeout }
    internal sealed class UpdatePreflightException : Exception
    {
        internal UpdatePreflightException(UpdatePreflightFailure failure, string message, Exception inner = null)
            : base(message, inner)
        {
            Failure = failure;
        }
        internal UpdatePreflightFailure Failure { get; private set; }
    }
    internal static class UpdatePreflight
    {
        /// <summary>
        /// Matched case-insensitively and only against direct children of the data folder; a nested
        /// folder named Logs is still backed up. Leaving out Backups keeps earlier backups out of
        /// each new one, since backups are written inside the data folder.
        /// </summary>
        private static readonly string[] Excluded = { "Logs", "Updates", "ClientBundles", "Backups" };
        private static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

        // Backs up the user's data before an update replaces the app.
        internal static string Run(string stage, string localData, string version)
        {
            var data = Path.Combine(localData, "ZALSALIO Sim Kit");
            if (!Directory.Exists(data))
            {
                return null;
            }
            // Computed once, so the first snapshot, the copy loop and the verifying snapshot
            // together get five minutes.
            var deadline = DateTime.UtcNow + Limit;
            Dictionary<string, string> source;
            try
            {
                // The timeout exception from Expire is not IO or access related, so it passes
                // through this filter with its Timeout kind intact.
                source = Snapshot(data, true, deadline);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                throw new UpdatePreflightException(UpdatePreflightFailure.UnreadableData, "Your Sim Kit data could not be read.", error);
            }
            var backups = Path.Combine(data, "Backups");
            // For version 1.2.3 this gives "update-1.2.3-" followed by 32 hex digits, the prefix
            // Restore later requires.
            var backup = Path.Combine(backups, "update-" + version + "-" + Guid.NewGuid().ToString("N"));
            InstallationFiles.VerifyDirectoryPath(backup, localData);
            try
            {
                Directory.CreateDirectory(backup);
                foreach (var relative in source.Keys)
                {
                    Expire(deadline);
                    var target = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Copies without overwrite into a folder that was just created; any IO or
                    // access error here becomes UnconfirmedBackup below.
                    File.Copy(Path.Combine(data, relative), target);
                }
                // The backup holds only the copied files, so no exclusion is needed when it is
                // hashed.
                var copied = Snapshot(backup, false, deadline);
                // Each value is "length:hex hash", so a file must match in both size and content;
                // a missing or extra file fails the count or lookup.
                if (copied.Count != source.Count || source.Any(file => !copied.TryGetValue(file.Key, out var hash) || hash != file.Value))
                {
                    throw new UpdatePreflightException(UpdatePreflightFailure.UnconfirmedBackup, "The data backup does not match your Sim Kit data.");
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                throw new UpdatePreflightException(UpdatePreflightFailure.UnconfirmedBackup, "The data backup could not be written.", error);
            }
            return backup;
        }

        // Copies a backup of this version's update back over the user's data.
        internal static void Restore(string localData, string version, string backup)
        {
            var data = Path.Combine(localData, "ZALSALIO Sim Kit");
            // Trimming a trailing separator makes GetDirectoryName return Backups and GetFileName
            // return the backup folder itself.
            var folder = Path.GetFullPath(backup).TrimEnd(Path.DirectorySeparatorChar);
            // For version 1.2.3, "update-1.2.3-ab…" passes but "update-1.2.30-ab…" fails, because
            // the dash after the version is part of the prefix.
            if (!string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(Path.Combine(data, "Backups")), StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(folder).StartsWith("update-" + version + "-", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The data backup does not belong to this update.");
            }
            InstallationFiles.VerifyDirectoryPath(folder, localData);
            InstallationFiles.VerifyTree(folder);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                // Strips the backup folder and one separator to get the relative path. Files in
                // the data folder that are not in the backup are left as they are.
                var target = Path.Combine(data, file.Substring(folder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // Lists every file below a folder with its SHA-256.
        private static Dictionary<string, string> Snapshot(string root, bool skipExcluded, DateTime deadline)
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An explicit stack walks the tree depth-first without recursion.
            var pending = new Stack<string>();
            pending.Push(root);
            using (var sha = SHA256.Create())
            {
                while (pending.Count > 0)
                {
                    var directory = pending.Pop();
                    foreach (var child in Directory.GetDirectories(directory))
                    {
                        if (!(skipExcluded && directory == root && Excluded.Contains(Path.GetFileName(child), StringComparer.OrdinalIgnoreCase)))
                        {
                            pending.Push(child);
                        }
                    }
                    foreach (var file in Directory.GetFiles(directory))
                    {
                        Expire(deadline);
                        using (var stream = File.OpenRead(file))
                        {
                            // The key is the path with root and one separator removed: root C:\d
                            // and file C:\d\a\b.txt give "a\b.txt". The value is the byte length,
                            // a colon and the dash-separated hex digest.
                            files.Add(file.Substring(root.Length + 1), stream.Length + ":" + BitConverter.ToString(sha.ComputeHash(stream)));
                        }
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Checked only between files, so one long copy or hash can finish after the deadline
        /// before this throws.
        /// </summary>
        private static void Expire(DateTime deadline)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new UpdatePreflightException(UpdatePreflightFailure.Timeout, "Backing up your Sim Kit data took too long.");
            }
        }
    }
}
