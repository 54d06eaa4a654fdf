/*
 * Writes update diagnostics to uniquely named text files in the data folder's Logs directory.
 * Constructing UpdateStartupDiagnostics creates one log and writes the versions. Write then
 * appends timestamped lines, and Fail logs a failure and builds the exception the caller throws,
 * with a user message and the log path. SaveSetupFailure writes one exception into its own
 * setup-error log. IO and access errors while logging are swallowed: a log that could not be
 * created leaves Path null and turns Write into a no-op.
 */
using System;
using System.IO;

namespace ZALSALIO.SimKit.Setup
{
    internal enum UpdateStartupFailure { StartFailed, Exited, Timeout, WrongVersion, RecoveryFailed }
    internal sealed class UpdateStartupException : Exception
    {
        internal UpdateStartupException(string message, string diagnosticPath, Exception inner)
            : base(message, inner)
        {
            DiagnosticPath = diagnosticPath;
        }
        /// <summary>
        /// Null when the log file could not be created.
        /// </summary>
        internal string DiagnosticPath { get; private set; }
    }
    internal sealed class UpdateStartupDiagnostics
    {
        internal UpdateStartupDiagnostics(string localData, string version, string previousVersion, string active)
        {
            Path = CreateLog(localData, "update-startup-" + version);
            Write("Version: " + version);
            Write("Previous version: " + (previousVersion ?? "none"));
            Write("Active app: " + active);
        }
        internal string Path { get; private set; }
        internal void Write(string line)
        {
            if (Path == null)
            {
                return;
            }
            try
            {
                // The round-trip "o" format gives each line an ISO 8601 UTC timestamp.
                File.AppendAllText(Path, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        internal UpdateStartupException Fail(UpdateStartupFailure failure, Exception error = null)
        {
            // When there is an error, its full text goes on the following lines.
            Write("Failure: " + failure + (error == null ? "" : Environment.NewLine + error));
            // Returned rather than thrown, so the caller writes "throw diagnostics.Fail(...)".
            return new UpdateStartupException(Message(failure), Path, error);
        }
        internal static string SaveSetupFailure(string localData, string version, Exception error)
        {
            var path = CreateLog(localData, "setup-error-" + version);
            try
            {
                if (path != null)
                {
                    File.AppendAllText(path, error + Environment.NewLine);
                }
                // Null when the log could not be created.
                return path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }
        private static string CreateLog(string localData, string name)
        {
            try
            {
                var logs = System.IO.Path.Combine(localData, "ZALSALIO Sim Kit", "Logs");
                Directory.CreateDirectory(logs);
                // Gives names like "update-startup-1.2.3-<yyyyMMdd-HHmmss>-<8 hex>.txt". The
                // random suffix keeps two logs made in the same second apart.
                var path = System.IO.Path.Combine(logs, name + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
                // CreateNew fails if the name already exists, and that failure ends in a null
                // path.
                using (new FileStream(path, FileMode.CreateNew, FileAccess.Write)) { }
                return path;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }
        private static string Message(UpdateStartupFailure failure)
        {
            switch (failure)
            {
                case UpdateStartupFailure.Exited: return "Sim Kit closed before it finished starting. Try again.";
                case UpdateStartupFailure.Timeout: return "Sim Kit took too long to start. Try again.";
                case UpdateStartupFailure.WrongVersion: return "A different version of Sim Kit started than the one installed. Try again.";
                case UpdateStartupFailure.RecoveryFailed: return "Sim Kit couldn't start and the previous version couldn't be restored. Uninstall Sim Kit, then install it again.";
                // StartFailed, and any value without its own case, gets this general message.
                default: return "Sim Kit couldn't start after installation. Try again.";
            }
        }
    }
}
