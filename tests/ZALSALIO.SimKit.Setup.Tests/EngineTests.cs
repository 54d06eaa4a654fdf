/*
 * Tests single rules of StandaloneInstallEngine against files laid out with Put. The rules are
 * which version counts as installed, when a legacy SimHub install needs moving, which shortcut
 * targets belong to the app, the component update lock, and restoring the component receipt. Each
 * test creates only the files it needs and then reads the engine's answer.
 */
using System;
using System.IO;
using Xunit;

namespace ZALSALIO.SimKit.Setup.Tests
{
    public class EngineTests : TempFolder
    {
        [Fact]
        public void InstalledVersionNeedsAValidActiveVersionWithItsApp()
        {
            Assert.Null(StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            // The spaces and line break around the version are ignored, but the version counts
            // only once its app is in place.
            Put(Path.Combine(Programs, "active-version.txt"), " 1.2.3\r\n");
            Assert.Null(StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            Put(Path.Combine(Programs, "1.2.3", "ZALSALIO Sim Kit.exe"), "app");
            Assert.Equal("1.2.3", StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
            // No 1.2 folder holds the app, so this null follows from the missing app as well as
            // from the shorter version.
            Put(Path.Combine(Programs, "active-version.txt"), "1.2");
            Assert.Null(StandaloneInstallEngine.InstalledDesktopVersion(LocalData));
        }

        [Fact]
        public void LegacyTransitionOnlyForSimHubInstallsWithoutTheDesktopApp()
        {
            var simHub = Path.Combine(Root, "SimHub");
            Directory.CreateDirectory(simHub);
            // A SimHub folder without the version marker is not a legacy install.
            Assert.False(StandaloneInstallEngine.NeedsLegacyTransition(simHub, LocalData));
            Put(Path.Combine(simHub, "ZALSALIO.SimKit.version"), "0.9.0");
            Assert.True(StandaloneInstallEngine.NeedsLegacyTransition(simHub, LocalData));
            Put(Path.Combine(Programs, "active-version.txt"), "1.0.0");
            Put(Path.Combine(Programs, "1.0.0", "ZALSALIO Sim Kit.exe"), "app");
            // Once a desktop version and its app are installed, the marker no longer calls for a
            // transition.
            Assert.False(StandaloneInstallEngine.NeedsLegacyTransition(simHub, LocalData));
        }

        [Fact]
        public void ShortcutTargetsAreTheAppInItsOwnFolders()
        {
            // The empty name stands for the programs folder itself. Folder and file names match in
            // any letter case.
            foreach (var folder in new[] { "", "Current", "CURRENT", "1.0.0" })
            {
                Assert.True(StandaloneInstallEngine.IsDesktopShortcutTarget(
                    Path.Combine(Programs, folder, "zalsalio sim kit.EXE"), Programs));
            }
            Assert.False(StandaloneInstallEngine.IsDesktopShortcutTarget(Path.Combine(Programs, "other", "ZALSALIO Sim Kit.exe"), Programs));
            Assert.False(StandaloneInstallEngine.IsDesktopShortcutTarget(Path.Combine(Programs, "1.0.0", "Other.exe"), Programs));
            Assert.False(StandaloneInstallEngine.IsDesktopShortcutTarget(Path.Combine(Root, "ZALSALIO Sim Kit.exe"), Programs));
            // A null target and a target with a character that is invalid in paths both give false
            // instead of an exception.
            Assert.False(StandaloneInstallEngine.IsDesktopShortcutTarget(null, Programs));
            Assert.False(StandaloneInstallEngine.IsDesktopShortcutTarget("bad\0path", Programs));
        }

        [Fact]
        public void ComponentLockRefusesASecondTakerUntilReleased()
        {
            using (StandaloneInstallEngine.AcquireComponentUpdateLock(LocalData))
            {
                // A second take fails while the first is held; once the first is disposed, the
                // next take succeeds.
                Assert.Throws<InvalidOperationException>(() => StandaloneInstallEngine.AcquireComponentUpdateLock(LocalData));
            }
            StandaloneInstallEngine.AcquireComponentUpdateLock(LocalData).Dispose();
        }

        [Fact]
        public void RestoringTheComponentSelectionPutsThePreviousReceiptBack()
        {
            var components = Path.Combine(Data, "Updates", "components");
            Put(Path.Combine(components, "receipt.json"), "new");
            Put(Path.Combine(components, "receipt.previous.json"), "old");
            Put(Path.Combine(components, "full-1.1.0-receipt.json"), "full");
            // The previous receipt replaces the current one. It and the full receipt of the named
            // version are both deleted, leaving receipt.json alone.
            StandaloneInstallEngine.RestoreComponentSelection(LocalData, "1.1.0");
            Assert.Equal("old", File.ReadAllText(Path.Combine(components, "receipt.json")));
            Assert.Equal(new[] { Path.Combine(components, "receipt.json") }, Directory.GetFiles(components, "*.json"));
        }
    }
}
