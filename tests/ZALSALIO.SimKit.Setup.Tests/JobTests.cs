/*
 * Runs whole install, update, rollback, uninstall and update-check jobs end to end, using payloads
 * built under stubs/out and a real app process that serves port 38529. Each test instance
 * registers under its own random registry key and stages payloads into fresh folders, so tests
 * never see each other's entries or stages. AppClosesOnRequest proves that a job left the app
 * running by asking it to shut down. Dispose stops any app still running and deletes the whole
 * test registry tree. Automatic runs a setup as a separate process with the arguments an automatic
 * update passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ZALSALIO.SimKit.Installation;
using Xunit;

namespace ZALSALIO.SimKit.Setup.Tests
{
    // Each job through the program's own code, with the app stand-in and the stand-in
    // payloads that test.sh builds (stubs/payload.sh 1.0.0 and 1.1.0).
    public class JobTests : TempFolder
    {
        /// <summary>
        /// xunit makes a new instance for each test, so each test gets its own key. The key is
        /// handed to UninstallRegistration and the engines as the root they register under.
        /// </summary>
        readonly RegistryKey registry = Registry.CurrentUser.CreateSubKey(@"Software\ZALSALIO.SimKit.Tests\" + Guid.NewGuid().ToString("N"));

        string Stage(string version)
        {
            // A random folder name keeps the 1.0.0 and 1.1.0 stages of one test apart.
            var stage = Path.Combine(Data, "Updates", "stage-" + Guid.NewGuid().ToString("N"));
            using (var payload = File.OpenRead(Path.Combine(WindowsTests.Repository(), "stubs", "out", version, "payload.zip")))
            {
                // Stage returns the version read from the payload, so this also checks that the
                // payload built for a version reports that version.
                Assert.Equal(version, InstallEngine.Stage(payload, stage));
            }
            return stage;
        }

        string Registered(string name)
        {
            // Returns null when the uninstall entry is missing, as it is after
            // UninstallEngine.Remove.
            using (var entry = registry.OpenSubKey(UninstallRegistration.RegistryPath))
            {
                return entry == null ? null : (string)entry.GetValue(name);
            }
        }

        // The started app closes on its shutdown request.
        static bool AppClosesOnRequest()
        {
            using (var client = new HttpClient())
            {
                // Up to 60 tries, 250 ms apart, allow about 15 seconds for a just-started app to
                // open its port. The sleep sits in the loop step, so it only follows a failed try.
                for (var attempt = 0; attempt < 60; attempt++, Thread.Sleep(250))
                {
                    try
                    {
                        // A refused connection surfaces as an AggregateException from Result and
                        // is retried. Any HTTP answer ends the loop, and only a success status
                        // counts.
                        using (var answer = client.PostAsync("http://127.0.0.1:38529/api/shutdown", new StringContent("")).Result)
                        {
                            return answer.IsSuccessStatusCode;
                        }
                    }
                    catch (AggregateException) { }
                }
            }
            return false;
        }

        public override void Dispose()
        {
            // The app serves a fixed port, and a second start exits while one is running. An app
            // left over from this test would therefore answer the next test's shutdown request in
            // place of that test's own app, so it is stopped here first.
            StandaloneInstallEngine.StopDesktop(LocalData, "http://127.0.0.1:38529");
            // Passing false keeps a missing tree from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZALSALIO.SimKit.Tests", false);
            base.Dispose();
        }

        [Fact]
        public void InstallConfirmsTheAppThenStartsItAndRegistersTheUninstaller()
        {
            // Passing true asks InstallFromStage to start the app. The returned path goes through
            // the Current folder, not the version folder.
            var app = AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", true);
            UninstallRegistration.Install(LocalData, "1.0.0", registry);
            Assert.Equal(Path.Combine(Programs, "Current", "ZALSALIO Sim Kit.exe"), app);
            Assert.Equal(Path.Combine(Programs, "1.0.0"), InstalledAppPath.Target(Programs));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(Programs, "active-version.txt")));
            // Once the app has confirmed, no readiness files are left behind in Updates.
            Assert.Empty(Directory.GetFiles(Path.Combine(Data, "Updates"), "ready-*"));
            Assert.Equal("1.0.0", Registered("DisplayVersion"));
            Assert.Equal("\"" + Path.Combine(Programs, "Uninstall.exe") + "\" --uninstall", Registered("UninstallString"));
            Assert.True(File.Exists(Path.Combine(Programs, "Uninstall.exe")));
            // This succeeds only if the started app is still running and answers.
            Assert.True(AppClosesOnRequest());
        }

        [Fact]
        public void UpdateReplacesTheOlderVersionAndUpdatesIntegrations()
        {
            AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            var stage = Stage("1.1.0");
            var details = new List<string>();
            // The preflight backup is taken from the 1.1.0 stage before the install. The callback
            // runs the integration updates with the installed app and data paths and records each
            // progress line.
            AutomaticInstall.InstallFromStage(stage, LocalData, "1.1.0", true, UpdatePreflight.Run(stage, LocalData, "1.1.0"), false,
                (app, data) => InstallerIntegrationUpdates.Run(app, data, details.Add, true));
            // No preferences were saved, so all three integrations update, each after the shared
            // opening line.
            Assert.Equal(new[] { "Updating your selected installed integrations…", "Updating the SimHub connector…", "Updating the OBS plugin…",
                "Opening the Stream Deck plugin update…" }, details);
            Assert.Equal(Path.Combine(Programs, "1.1.0"), InstalledAppPath.Target(Programs));
            // A confirmed update deletes the previous version's folder.
            Assert.False(Directory.Exists(Path.Combine(Programs, "1.0.0")));
            Assert.True(AppClosesOnRequest());
        }

        [Fact]
        public void UpdateWhoseAppNeverConfirmsRollsBackAppDataAndComponents()
        {
            AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            var components = Path.Combine(Data, "Updates", "components");
            var receipt = Put(Path.Combine(components, "receipt.json"), "1.0.0 components");
            Put(Path.Combine(components, "full-1.1.0-receipt.json"), "1.1.0 components");
            var profile = Put(Path.Combine(Data, "profile.json"), "before");
            var stage = Stage("1.1.0");
            // The 1.0.0 app inside this 1.1.0 release never confirms 1.1.0.
            File.Copy(Path.Combine(Programs, "1.0.0", "ZALSALIO Sim Kit.exe"), Path.Combine(stage, "desktop", "ZALSALIO Sim Kit.exe"), true);
            // The backup is taken before the profile change below, so the rollback must bring back
            // the profile's earlier text.
            var backup = UpdatePreflight.Run(stage, LocalData, "1.1.0");
            File.WriteAllText(profile, "changed by 1.1.0");
            // InstallFromStage throws once the started app fails to confirm 1.1.0, and its
            // diagnostic file names the restored version.
            var error = Assert.Throws<UpdateStartupException>(() => AutomaticInstall.InstallFromStage(stage, LocalData, "1.1.0", true, backup));
            Assert.Contains("Restored previous version 1.0.0", File.ReadAllText(error.DiagnosticPath));
            Assert.Equal(Path.Combine(Programs, "1.0.0"), InstalledAppPath.Target(Programs));
            Assert.Equal("1.0.0", StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            Assert.Equal("before", File.ReadAllText(profile));
            Assert.Equal("1.0.0 components", File.ReadAllText(receipt));
            // The rollback also drops the 1.1.0 full receipt, leaving only the 1.0.0 receipt.
            Assert.Equal(new[] { receipt }, Directory.GetFiles(components, "*.json"));
        }

        [Fact]
        public void LegacySimHubInstallMovesToTheDesktopApp()
        {
            var root = Path.Combine(Root, "SimHub");
            Put(Path.Combine(root, "ZALSALIO.SimKit.version"), "0.9.0");
            Put(Path.Combine(root, "ZALSALIO.SimKit.Host", "ZALSALIO.SimKit.Host.exe"), "legacy");
            Put(Path.Combine(root, "ZALSALIO.SimKit.OverlayHost", "ZALSALIO.SimKit.OverlayHost.exe"), "legacy");
            // Moves the folder that holds the version marker and the two legacy host programs,
            // registering under the test key.
            StandaloneInstallEngine.InstallTransition(root, Stage("1.0.0"), LocalData, "1.0.0", "setup.exe", registry);
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(root, "ZALSALIO.SimKit.version")));
            Assert.Equal("connector placeholder 1.0.0\n", File.ReadAllText(Path.Combine(root, "ZALSALIO.SimKit.Connector.dll")));
            // Afterwards the SimHub folder holds only the connector and the updated marker; both
            // host folders are gone.
            Assert.Equal(new[] { Path.Combine(root, "ZALSALIO.SimKit.Connector.dll"), Path.Combine(root, "ZALSALIO.SimKit.version") },
                Directory.GetFileSystemEntries(root));
            Assert.Equal(Path.Combine(Programs, "1.0.0"), InstalledAppPath.Target(Programs));
            Assert.Equal("1.0.0", Registered("DisplayVersion"));
            // With the desktop app now installed, a second transition is not needed.
            Assert.False(StandaloneInstallEngine.NeedsLegacyTransition(root, LocalData));
        }

        [Fact]
        public void UninstallRemovesTheAppAndKeepsTheData()
        {
            AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            UninstallRegistration.Install(LocalData, "1.0.0", registry);
            var dashboard = Put(Path.Combine(Data, "Dashboards", "race.json"), "race");
            UninstallEngine.Remove(LocalData, registry);
            // Uninstall removes the whole programs folder, including Uninstall.exe, along with the
            // registration.
            Assert.False(Directory.Exists(Programs));
            Assert.Null(Registered("DisplayVersion"));
            // Files in the data folder survive the uninstall.
            Assert.Equal("race", File.ReadAllText(dashboard));
        }

        [Fact]
        public void SavedIntegrationChoicesDecideWhichIntegrationsUpdate()
        {
            var app = AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            // With no saved file, Read starts with every integration turned on.
            var choices = IntegrationUpdatePreferences.Read(LocalData);
            choices.Obs = false;
            choices.Save(LocalData);
            var details = new List<string>();
            // Completed stays true while integrations are left out by choice.
            Assert.True(InstallerIntegrationUpdates.Run(app, LocalData, details.Add).Completed);
            Assert.Equal(new[] { "Updating your selected installed integrations…", "Updating the SimHub connector…",
                "Opening the Stream Deck plugin update…" }, details);
            choices.SimHub = choices.StreamDeck = false;
            choices.Save(LocalData);
            details.Clear();
            Assert.True(InstallerIntegrationUpdates.Run(app, LocalData, details.Add).Completed);
            // With every integration off, nothing is reported, not even the opening line.
            Assert.Empty(details);
        }

        // Runs a setup as the Sim Kit app does for an automatic update; its parent has exited.
        int Automatic(string setup)
        {
            int parent;
            // Waiting for this short-lived process to exit leaves an id that no running process
            // holds.
            using (var exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                parent = exited.Id;
                exited.WaitForExit();
            }
            string sha;
            using (var hash = SHA256.Create())
            {
                // The lowercase hex SHA-256 of the whole file, 64 characters, is passed with the
                // exact byte length as the expected values.
                sha = string.Concat(hash.ComputeHash(File.ReadAllBytes(setup)).Select(value => value.ToString("x2")));
            }
            var arguments = "\"" + setup + "\" --automatic --parent-pid " + parent + " --expected-size " + new FileInfo(setup).Length +
                " --expected-sha256 " + sha + " --local-data " + Convert.ToBase64String(Encoding.UTF8.GetBytes(LocalData));
            using (var process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void UpdateCheckFindsTheNewerReleaseAndVerifiesItsDownload()
        {
            // The feed must offer 1.1.0 as the newer release.
            var release = UpdateFeed.Check().GetAwaiter().GetResult();
            Assert.Equal("1.1.0", release.version);
            var download = Path.Combine(Root, "ZALSALIO-Sim-Kit-Setup.exe");
            long received = 0;
            UpdateFeed.Download(release, download, count => received = count).GetAwaiter().GetResult();
            // The last progress report equals the release's declared size.
            Assert.Equal(release.size, received);
            UpdateFeed.VerifyFile(release, download);
            // With a wrong expected hash, Download throws and leaves no file at the destination.
            release.sha256 = new string('0', 64);
            var other = Path.Combine(Root, "other.exe");
            Assert.Throws<InvalidDataException>(() => UpdateFeed.Download(release, other, null).GetAwaiter().GetResult());
            Assert.False(File.Exists(other));
        }

        static IEnumerable<string> Texts(Control parent)
        {
            // Collects the Text of every descendant control, depth first, each control before its
            // children; the parent's own text is left out.
            return parent.Controls.Cast<Control>().SelectMany(control => new[] { control.Text }.Concat(Texts(control)));
        }

        [Fact]
        public void UpdateWindowComparesTheReleaseWithTheVersionInItsOwnDataFolder()
        {
            AutomaticInstall.InstallFromStage(Stage("1.1.0"), LocalData, "1.1.0", false);
            string[] shown = null;
            var thread = new Thread(() =>
            {
                var window = new SetupWindow(Path.Combine(Root, "SimHub"), true, false, true, LocalData);
                // The timer reads the shown texts every 100 ms and closes the window once a
                // version line appears or 30 seconds pass. The shown variable keeps the last
                // snapshot for the asserts.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                var deadline = DateTime.Now.AddSeconds(30);
                timer.Tick += (sender, e) =>
                {
                    shown = Texts(window).ToArray();
                    // A busy window refuses to close, so this retries until it is idle.
                    if (shown.Any(text => text.StartsWith("Installed version")) || DateTime.Now > deadline)
                    {
                        window.Close();
                    }
                };
                timer.Start();
                Application.Run(window);
            });
            // Windows Forms needs a single-threaded apartment thread to run the window.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            Assert.Contains("You're up to date", shown);
            Assert.Contains("Installed version: 1.1.0", shown);
        }

        [Fact]
        public void AutomaticUpdateInstallsTheSignedReleaseWithoutAWindow()
        {
            AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            // The signed 1.1.0 setup built under stubs/out exits with 0 after it installs.
            Assert.Equal(0, Automatic(Path.Combine(WindowsTests.Repository(), "stubs", "out", "release", "sim-kit", "releases", "ZALSALIO-Sim-Kit-1.1.0-Setup.exe")));
            Assert.Equal("1.1.0", StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            // The automatic run records the installed version in last-automatic-update.json.
            Assert.Contains("\"version\":\"1.1.0\"", File.ReadAllText(Path.Combine(Data, "Updates", "last-automatic-update.json")));
            Assert.True(AppClosesOnRequest());
        }

        [Fact]
        public void AutomaticUpdateRefusesBadArgumentsAndAnUnsignedInstallerThenRelaunchesTheInstalledApp()
        {
            var sha = new string('a', 64);
            // Each call breaks one argument: a blank data path, a zero parent id, a zero size, a
            // hash that is not 64 characters, or a malformed extra value. Each is refused with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => AutomaticInstall.Run(" ", 1, "1.1.0", 1, sha));
            Assert.Throws<InvalidDataException>(() => AutomaticInstall.Run(LocalData, 0, "1.1.0", 1, sha));
            Assert.Throws<InvalidDataException>(() => AutomaticInstall.Run(LocalData, 1, "1.1.0", 0, sha));
            Assert.Throws<InvalidDataException>(() => AutomaticInstall.Run(LocalData, 1, "1.1.0", 1, "abc"));
            Assert.Throws<InvalidDataException>(() => AutomaticInstall.Run(LocalData, 1, "1.1.0", 1, sha, "not-a-nonce"));
            AutomaticInstall.InstallFromStage(Stage("1.0.0"), LocalData, "1.0.0", false);
            // The setup built here is not signed.
            Assert.Equal(1, Automatic(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALSALIO.SimKit.Setup.exe")));
            // The error file holds the message that UpdateTrust.Verify throws, and the process
            // exits with 1.
            Assert.Contains("failed verification", File.ReadAllText(Path.Combine(Data, "Updates", "automatic-error.txt")));
            // The failed attempt is recorded as this setup's own version followed by a line break.
            Assert.Equal(Program.Version + Environment.NewLine, File.ReadAllText(Path.Combine(Data, "Updates", "automatic-failed-version.txt")));
            Assert.Equal("1.0.0", StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            // After the failure, the installed 1.0.0 app is started again.
            Assert.True(AppClosesOnRequest());
        }
    }
}
