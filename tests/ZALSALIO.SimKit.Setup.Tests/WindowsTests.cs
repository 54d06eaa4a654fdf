/*
 * Checks the installed layout on disk: version folders under Programs, a Current entry that
 * InstalledAppPath switches between them, and tree checks and deletes that must not follow links.
 * It also checks the firewall script that the setup executable prints. Repository finds the
 * checkout by walking up from the test binaries. ExitCodeAfterExit waits for and disposes the
 * processes the tests start.
 */
using System.Diagnostics;
using System.IO;
using ZALSALIO.SimKit.Installation;
using ZALSALIO.SimKit.Launcher;
using Xunit;

namespace ZALSALIO.SimKit.Setup.Tests
{
    // Runs on the Windows stand-in of stubs/windows (prepare.sh, MONO_IOMAP=all).
    public class WindowsTests : TempFolder
    {
        internal static string Repository()
        {
            var folder = System.AppDomain.CurrentDomain.BaseDirectory;
            // Moves up one parent at a time until a folder contains stubs. If no ancestor has one,
            // the folder becomes null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) { folder = Path.GetDirectoryName(folder); }
            return folder;
        }

        [Fact]
        public void CurrentFollowsTheActivatedVersion()
        {
            Put(Path.Combine(Programs, "1.0.0", "ZALSALIO Sim Kit.exe"), "1.0.0");
            Put(Path.Combine(Programs, "1.1.0", "ZALSALIO Sim Kit.exe"), "1.1.0");
            Put(Path.Combine(Programs, "active-version.txt"), "1.0.0");
            InstalledAppPath.Activate(Programs, "1.0.0");
            Assert.Equal(Path.Combine(Programs, "1.0.0"), InstalledAppPath.Target(Programs));
            // LaunchTarget resolves to the fixed Current path, while Target reports the version
            // folder that Current leads to.
            Assert.Equal(Path.Combine(Programs, "Current", "ZALSALIO Sim Kit.exe"), LaunchTarget.Resolve(Programs));
            InstalledAppPath.Activate(Programs, "1.1.0");
            // The executable reached through Current now reads 1.1.0, so Current has moved to the
            // other version folder.
            Assert.Equal("1.1.0", File.ReadAllText(InstalledAppPath.Executable(Programs)));
            // Resolve accepted the 1.0.0 activation but must throw once 1.1.0 is active.
            Assert.Throws<InvalidDataException>(() => LaunchTarget.Resolve(Programs));
            // A version folder that lost its app can still be replaced.
            File.Delete(InstalledAppPath.Executable(Programs));
            InstalledAppPath.Activate(Programs, "1.0.0");
            Assert.Equal(Path.Combine(Programs, "1.0.0"), InstalledAppPath.Target(Programs));
            // A non-recursive delete removes only the Current entry, not the version folder it led
            // to. Replacing it with a real empty folder must then be refused by both Target and
            // Activate.
            Directory.Delete(Path.Combine(Programs, "Current"), false);
            Directory.CreateDirectory(Path.Combine(Programs, "Current"));
            Assert.Throws<InvalidDataException>(() => InstalledAppPath.Target(Programs));
            Assert.Throws<InvalidDataException>(() => InstalledAppPath.Activate(Programs, "1.0.0"));
        }

        [Fact]
        public void TreesWithLinksAreRefusedAndDeletedWithoutFollowingThem()
        {
            var outside = Put(Path.Combine(Root, "outside", "keep.txt"), "keep");
            var tree = Path.Combine(Programs, "1.0.0");
            Put(Path.Combine(tree, "resources", "app.txt"), "app");
            InstallationFiles.VerifyTree(tree);
            // Makes a symbolic link inside the tree to the outside folder, checking that ln exits
            // with 0 before the test relies on the link.
            Assert.Equal(0, Process.Start("ln", "-s \"" + Path.GetDirectoryName(outside) + "\" \"" + Path.Combine(tree, "resources", "link") + "\"").ExitCodeAfterExit());
            Assert.Throws<InvalidDataException>(() => InstallationFiles.VerifyTree(tree));
            Assert.Throws<InvalidDataException>(() => InstallationFiles.VerifyDirectoryPath(Path.Combine(tree, "resources", "link", "x"), LocalData));
            // The second argument bounds where deletes may happen, so a folder outside Programs is
            // refused.
            Assert.Throws<InvalidDataException>(() => InstallationFiles.DeleteTree(Path.Combine(Root, "outside"), Programs));
            InstallationFiles.DeleteTree(tree, Programs);
            Assert.False(Directory.Exists(tree));
            // keep.txt surviving shows that DeleteTree removed the link itself without following
            // it.
            Assert.Equal("keep", File.ReadAllText(outside));
        }

        [Fact]
        public void LanUpdatesHandBothFirewallRulesToPowerShell()
        {
            // Runs the built setup executable under mono from stubs/windows with stdout
            // redirected, so the PowerShell text it produces can be checked.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ZALSALIO.SimKit.Setup.exe") + "\" --configure-lan-updates")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(Repository(), "stubs", "windows")
            };
            using (var setup = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
                // child while the test waits.
                var output = setup.StandardOutput.ReadToEnd();
                setup.WaitForExit();
                Assert.Equal(0, setup.ExitCode);
                // One rule allows the dashboards on private networks. The next one blocks TCP port
                // 38530 on public networks.
                Assert.Contains("-Name $name -DisplayName 'Sim Kit local network dashboards' -Direction Inbound -Action Allow -Enabled True -Profile Private", output);
                Assert.Contains("-Action Block -Enabled True -Profile Public -Protocol TCP -LocalPort 38530", output);
            }
        }
    }

    static class ProcessExtensions
    {
        /// <summary>
        /// Disposes the process after waiting, so callers can chain this directly onto
        /// Process.Start.
        /// </summary>
        internal static int ExitCodeAfterExit(this Process process)
        {
            using (process) { process.WaitForExit(); return process.ExitCode; }
        }
    }
}
