/*
 * Tests the update path: checking a feed entry, verifying a downloaded installer, backing up the
 * data folder before an update and restoring it, and logging a failed start. Most tests build
 * their files inside the per-test temp folder, so Data and LocalData point there. The signature
 * test instead reads a signed release from the repository's stubs output.
 */
using System;
using System.IO;
using Xunit;

namespace ZALSALIO.SimKit.Setup.Tests
{
    public class UpdateTests : TempFolder
    {
        [Fact]
        public void PreflightBacksUpDataWithoutCachesAndRestoresIt()
        {
            // Four files are written: two user files, one under Logs, and one in the Updates
            // staging folder that is passed to Run.
            Put(Path.Combine(Data, "Dashboards", "race.json"), "race");
            Put(Path.Combine(Data, "settings.json"), "settings");
            Put(Path.Combine(Data, "Logs", "old.txt"), "log");
            Put(Path.Combine(Data, "Updates", "stage", "big.bin"), "stage");
            var backup = UpdatePreflight.Run(Path.Combine(Data, "Updates", "stage"), LocalData, "1.1.0");
            // Run returns the backup as a folder directly inside Data/Backups.
            Assert.Equal(Path.Combine(Data, "Backups"), Path.GetDirectoryName(backup));
            // Of the four files written, only the two user files may arrive, so Run must leave out
            // Logs and the staging folder.
            Assert.Equal(2, Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Length);
            Assert.Equal("race", File.ReadAllText(Path.Combine(backup, "Dashboards", "race.json")));
            // Overwrites the file to mimic damage by the new version, which Restore must undo.
            Put(Path.Combine(Data, "Dashboards", "race.json"), "broken by the new version");
            UpdatePreflight.Restore(LocalData, "1.1.0", backup);
            Assert.Equal("race", File.ReadAllText(Path.Combine(Data, "Dashboards", "race.json")));
            // The backup was taken for 1.1.0, so restoring it as 1.2.0 must be refused rather than
            // applied.
            Assert.Throws<InvalidDataException>(() => UpdatePreflight.Restore(LocalData, "1.2.0", backup));
            // No data folder exists under this root, so there is nothing to back up and Run
            // returns null instead of throwing.
            Assert.Null(UpdatePreflight.Run(null, Path.Combine(Root, "empty"), "1.1.0"));
        }

        [Fact]
        public void PreflightReportsUnreadableDataAndAnUnconfirmedBackup()
        {
            var profile = Put(Path.Combine(Data, "profile.json"), "profile");
            // FileShare.None holds an exclusive lock for the using block only, so Run cannot read
            // the file here but can later.
            using (new FileStream(profile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var unreadable = Assert.Throws<UpdatePreflightException>(() => UpdatePreflight.Run(null, LocalData, "1.1.0"));
                Assert.Equal(UpdatePreflightFailure.UnreadableData, unreadable.Failure);
            }
            // A file where the backup folder belongs cannot hold a backup.
            Put(Path.Combine(Data, "Backups"), "not a folder");
            // The profile is readable again at this point, so this failure must come from the
            // backup step.
            var unconfirmed = Assert.Throws<UpdatePreflightException>(() => UpdatePreflight.Run(null, LocalData, "1.1.0"));
            Assert.Equal(UpdatePreflightFailure.UnconfirmedBackup, unconfirmed.Failure);
        }

        [Fact]
        public void StartupDiagnosticsLogTheUpdateAndItsFailure()
        {
            // All three strings passed here must later appear in the log.
            var diagnostics = new UpdateStartupDiagnostics(LocalData, "1.1.0", "1.0.0", "active.exe");
            Assert.Equal(Path.Combine(Data, "Logs"), Path.GetDirectoryName(diagnostics.Path));
            // Fail returns the error instead of throwing it. Its message is meant for the user and
            // carries the log's path.
            var failure = diagnostics.Fail(UpdateStartupFailure.Timeout, new TimeoutException("no answer"));
            Assert.Equal(diagnostics.Path, failure.DiagnosticPath);
            Assert.Contains("too long", failure.Message);
            var log = File.ReadAllText(diagnostics.Path);
            foreach (var fact in new[] { "1.1.0", "1.0.0", "active.exe", "Timeout", "no answer" })
            {
                Assert.Contains(fact, log);
            }
            // Writes a new file, distinct from the startup log, that holds the exception message.
            var saved = UpdateStartupDiagnostics.SaveSetupFailure(LocalData, "1.1.0", new InvalidOperationException("setup broke"));
            Assert.NotEqual(diagnostics.Path, saved);
            Assert.Contains("setup broke", File.ReadAllText(saved));
            // An ordinary file used as the LocalData root means no folder below it can be created,
            // so both calls must return null rather than throw.
            var blocked = Put(Path.Combine(Root, "file"), "");
            Assert.Null(UpdateStartupDiagnostics.SaveSetupFailure(blocked, "1.1.0", new Exception()));
            Assert.Null(new UpdateStartupDiagnostics(blocked, "1.1.0", null, "active.exe").Path);
        }

        [Fact]
        public void TrustRefusesAnUnsignedOrAlteredInstaller()
        {
            // The file begins with MZ like a Windows executable but carries no signature.
            var unsigned = Put(Path.Combine(Root, "setup.exe"), "MZ not signed");
            var error = Assert.Throws<InvalidDataException>(() => UpdateTrust.Verify(unsigned));
            Assert.Contains("Nothing was installed", error.Message);
            // The signed release, then a copy with one byte changed after signing.
            var signed = Path.Combine(WindowsTests.Repository(), "stubs", "out", "release", "sim-kit", "releases", "ZALSALIO-Sim-Kit-1.1.0-Setup.exe");
            // Returns normally for a valid file. The release must already exist in the stubs
            // output for this to run.
            UpdateTrust.Verify(signed);
            var bytes = File.ReadAllBytes(signed);
            // Flips the lowest bit of the middle byte, for example byte 500 of a 1000-byte file,
            // and the test expects that to fail verification.
            bytes[bytes.Length / 2] ^= 1;
            var altered = Path.Combine(Root, "altered.exe");
            File.WriteAllBytes(altered, bytes);
            Assert.Throws<InvalidDataException>(() => UpdateTrust.Verify(altered));
        }

        [Fact]
        public void FeedAcceptsOnlyReleasesFromTheReleaseHost()
        {
            // A factory rather than one object, so each bad case starts from a fresh valid
            // release.
            Func<UpdateRelease> release = () => new UpdateRelease
            {
                schemaVersion = 1, version = "1.1.0", size = 10, sha256 = new string('a', 64),
                url = "https://releases.vendor.example/sim-kit/releases/ZALSALIO-Sim-Kit-1.1.0-Setup.exe"
            };
            // The unchanged release must pass, so each failure below comes from its one change.
            UpdateFeed.Validate(release());
            // Each entry breaks one rule: schema, a two-part version, plain http, another host, a
            // query string, another path, another extension, a short hash, zero size, or one byte
            // over the limit.
            var bad = new Action<UpdateRelease>[]
            {
                r => r.schemaVersion = 2, r => r.version = "1.1", r => r.url = r.url.Replace("https", "http"),
                r => r.url = r.url.Replace("releases.vendor", "mirror.vendor"), r => r.url += "?x=1",
                r => r.url = r.url.Replace("/sim-kit/releases/", "/other/"), r => r.url = r.url.Replace(".exe", ".zip"),
                r => r.sha256 = "abc", r => r.size = 0, r => r.size = UpdateFeed.MaximumInstallerBytes + 1
            };
            foreach (var change in bad)
            {
                var value = release();
                change(value);
                Assert.Throws<InvalidDataException>(() => UpdateFeed.Validate(value));
            }
            Assert.Throws<InvalidDataException>(() => UpdateFeed.Validate(null));
        }
    }
}
