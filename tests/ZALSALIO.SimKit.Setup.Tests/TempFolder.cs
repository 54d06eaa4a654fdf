/*
 * xUnit makes a new instance for each test, so each test gets its own uniquely named folder under
 * the system temp path. The constructor creates it, Dispose deletes it recursively, and the path
 * properties only combine strings.
 */
using System;
using System.IO;

namespace ZALSALIO.SimKit.Setup.Tests
{
    // A LocalAppData-like folder of its own for each test.
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "simkit-tests-" + Guid.NewGuid().ToString("N"));
        protected TempFolder() { Directory.CreateDirectory(Root); }
        protected string LocalData { get { return Path.Combine(Root, "Local"); } }
        protected string Data { get { return Path.Combine(LocalData, "ZALSALIO Sim Kit"); } }
        protected string Programs { get { return Path.Combine(LocalData, "Programs", "ZALSALIO Sim Kit"); } }
        /// <summary>
        /// Creates any missing parent folders first, so deep paths take one call.
        /// </summary>
        protected string Put(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
        public virtual void Dispose() { Directory.Delete(Root, true); }
    }
}
