/*
 * Tests, without starting any process, the rules the installer and launcher apply to data. The
 * rules cover staging payloads from zips built in memory, the edits to the telemetry and iRacing
 * display settings text, the integration preferences file, the shutdown order of overlay host
 * processes, and argument quoting. Release builds a minimal valid payload from Required, and extra
 * or missing entries turn it into the bad cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ZALSALIO.SimKit.Launcher;
using Xunit;

namespace ZALSALIO.SimKit.Setup.Tests
{
    public class RulesTests : TempFolder
    {
        /// <summary>
        /// These are the entries every payload must hold. Removing any one of them must fail
        /// staging, with its name in the message.
        /// </summary>
        static readonly string[] Required =
        {
            "VERSION.txt", "desktop/ZALSALIO Sim Kit.exe", "desktop/resources/ZALSALIO.SimKit.Host/ZALSALIO.SimKit.Host.exe",
            "desktop/resources/ZALSALIO.SimKit.Connector.Install.exe", "connector/ZALSALIO.SimKit.Connector.dll"
        };

        static MemoryStream Zip(IEnumerable<KeyValuePair<string, string>> entries)
        {
            var zip = new MemoryStream();
            // leaveOpen keeps the stream usable after disposing the archive writes its closing
            // records. The position is then rewound so the stream can be read.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var entry in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open())) { writer.Write(entry.Value); }
                }
            }
            zip.Position = 0;
            return zip;
        }

        static IEnumerable<KeyValuePair<string, string>> Release(params string[] extra)
        {
            // VERSION.txt gets 1.2.3 and every other entry the single byte x. Extras are appended,
            // so Release("VERSION.txt") creates a duplicate entry.
            return Required.Concat(extra).Select(name => new KeyValuePair<string, string>(name, name == "VERSION.txt" ? "1.2.3\n" : "x"));
        }

        string Stage(IEnumerable<KeyValuePair<string, string>> entries)
        {
            // Every call stages into the same Root\stage folder, which the refusal test checks for
            // afterwards.
            return InstallEngine.Stage(Zip(entries), Path.Combine(Root, "stage"));
        }

        [Fact]
        public void StageExtractsAReleaseWithVerifiedCopies()
        {
            // Asks for a copy of the one-byte connector file at desktop/connector.dll, giving that
            // file's size and hash.
            var manifest = "{\"schemaVersion\":1,\"copies\":[{\"source\":\"connector/ZALSALIO.SimKit.Connector.dll\",\"path\":\"desktop/connector.dll\",\"size\":1," +
                "\"sha256\":\"2d711642b726b04401627ca9fbac32f5c8530fb1903cc4db02258717921a4881\"}]}";
            Assert.Equal("1.2.3", Stage(Release().Concat(new[] { new KeyValuePair<string, string>("SIMKIT_PAYLOAD_COPIES.json", manifest) })));
            Assert.Equal("x", File.ReadAllText(Path.Combine(Root, "stage", "desktop", "connector.dll")));
            // The copies manifest is used up and not left in the stage.
            Assert.False(File.Exists(Path.Combine(Root, "stage", "SIMKIT_PAYLOAD_COPIES.json")));
        }

        [Fact]
        public void StageRefusesBadReleasesBeforeExtracting()
        {
            var wrongHash = new KeyValuePair<string, string>("SIMKIT_PAYLOAD_COPIES.json",
                "{\"schemaVersion\":1,\"copies\":[{\"source\":\"VERSION.txt\",\"path\":\"copy.txt\",\"size\":6,\"sha256\":\"" + new string('0', 64) + "\"}]}");
            foreach (var payload in new[]
            {
                Release("../escape.txt"), Release("desktop/a:b.txt"), Release("CON.txt"), Release("VERSION.txt"), Release("desktop/ZALSALIO SIM KIT.exe"),
                Release().Concat(new[] { wrongHash }), Release().Concat(new[] { new KeyValuePair<string, string>("SIMKIT_PAYLOAD_COPIES.json", "[]") })
            })
            {
                Assert.Throws<InvalidDataException>(() => Stage(payload));
                // Each of these is refused before anything is written, so the stage folder does
                // not exist.
                Assert.False(Directory.Exists(Path.Combine(Root, "stage")));
            }
            foreach (var missing in Required)
            {
                var error = Assert.Throws<InvalidDataException>(() => Stage(Release().Where(entry => entry.Key != missing)));
                Assert.Contains(missing == "VERSION.txt" ? "VERSION.txt" : missing, error.Message);
                // Unlike the cases above, a missing required entry leaves the stage folder behind,
                // so the folder is deleted before the next case.
                Directory.Delete(Path.Combine(Root, "stage"), true);
            }
        }

        [Fact]
        public void TelemetryTurnsOnFullFieldOnce()
        {
            bool changed;
            // From empty text, a [Misc] section with the three keys is written, using \n line
            // endings.
            Assert.Equal("[Misc]\nirsdkEnableMem=1\nserverTransmitMaxCars=64\nirsdkLogAllCars=1\n", TelemetryConfiguration.ConfigureContents("", out changed));
            Assert.True(changed);
            var configured = TelemetryConfiguration.ConfigureContents("[Misc]\r\nirsdkLogAllCars=0 ; note\r\nserverTransmitMaxCars=64\r\n[Other]\r\n", out changed);
            // An existing section keeps its CRLF endings, its trailing comment and the order of
            // its lines. The wrong value becomes 1, the missing key is added right under the
            // header, and the correct one is left as it is.
            Assert.Equal("[Misc]\r\nirsdkEnableMem=1\r\nirsdkLogAllCars=1 ; note\r\nserverTransmitMaxCars=64\r\n[Other]\r\n", configured);
            // Running the edit again on its own output changes nothing.
            Assert.Equal(configured, TelemetryConfiguration.ConfigureContents(configured, out changed));
            Assert.False(changed);
        }

        [Fact]
        public void IracingDisplayBecomesBorderlessOnlyInItsSection()
        {
            bool changed;
            // Without a [Display] section, the text is returned untouched.
            Assert.Equal("[Other]\nfullScreen=1\n", IracingOverlayConfiguration.ConfigureContents("[Other]\nfullScreen=1\n", out changed));
            Assert.False(changed);
            var configured = IracingOverlayConfiguration.ConfigureContents("[Display]\r\nfullScreen=1 ; on\r\n[Other]\r\nborder=1\r\n", out changed);
            Assert.True(changed);
            // Only [Display] changes: fullScreen goes to 0 and keeps its comment, and border=0 is
            // added, while the border=1 in [Other] stays.
            Assert.Equal("[Display]\r\nfullScreen=0 ; on\r\nborder=0\r\n[Other]\r\nborder=1\r\n", configured);
            IracingOverlayConfiguration.ConfigureContents(configured, out changed);
            Assert.False(changed);
        }

        [Fact]
        public void IntegrationChoicesAreSavedBesideTheUpdatePreferences()
        {
            var preferences = IntegrationUpdatePreferences.Read(LocalData);
            // With no file yet, Read reports all three integrations as on.
            Assert.True(preferences.Available && preferences.SimHub && preferences.Obs && preferences.StreamDeck);
            preferences.Obs = false;
            preferences.Save(LocalData);
            var path = Path.Combine(Data, "Updates", "automatic-update-preferences.json");
            Assert.Contains("\"enabled\":true", File.ReadAllText(path));
            var read = IntegrationUpdatePreferences.Read(LocalData);
            Assert.True(read.Available && read.SimHub && !read.Obs && read.StreamDeck);
            File.WriteAllText(path, "{\"schemaVersion\":1,\"enabled\":true,\"dismissedId\":\"\",\"integrations\":{\"simhub\":true}}");
            var broken = IntegrationUpdatePreferences.Read(LocalData);
            // A file whose integrations lack obs and streamDeck reads as unavailable with every
            // choice off, and Save then refuses with an IOException.
            Assert.False(broken.Available || broken.SimHub || broken.Obs || broken.StreamDeck);
            Assert.Throws<IOException>(() => broken.Save(LocalData));
        }

        [Fact]
        public void ShutdownOrderPutsParentsFirstAndRefusesUnknownAncestry()
        {
            var parents = new Dictionary<int, int> { { 30, 20 }, { 20, 10 }, { 10, 1 }, { 40, 10 }, { 1, 0 } };
            // Parents come before children: 10 is an ancestor of all the others, 20 and 40 are its
            // children, and 30 is the child of 20. Process 1 was not asked for, so it does not
            // appear.
            Assert.Equal(new[] { 10, 20, 40, 30 }, OverlayHostShutdown.ApplicationShutdownOrder(new[] { 30, 40, 20, 10 }, parents));
            Assert.Equal(new[] { 30, 40 }, OverlayHostShutdown.ApplicationShutdownOrder(new[] { 40, 30 }, parents));
            // A process missing from the parent map, or a parent loop such as the one between 5
            // and 6, makes the method refuse with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => OverlayHostShutdown.ApplicationShutdownOrder(new[] { 99 }, parents));
            Assert.Throws<InvalidOperationException>(() => OverlayHostShutdown.ApplicationShutdownOrder(new[] { 5 }, new Dictionary<int, int> { { 5, 6 }, { 6, 5 } }));
        }

        [Fact]
        public void QuotedArgumentsSurviveBackslashesAndQuotes()
        {
            // A trailing backslash is doubled, so it cannot escape the closing quote.
            Assert.Equal("\"C:\\Sim Kit\\\\\"", LaunchTarget.QuoteArgument("C:\\Sim Kit\\"));
            // Each embedded quote gets a backslash, and a backslash in front of a quote is doubled
            // first, so a, backslash, quote, b becomes a, three backslashes, quote, b.
            Assert.Equal("\"say \\\"hi\\\" a\\\\\\\"b\"", LaunchTarget.QuoteArgument("say \"hi\" a\\\"b"));
            // The empty string becomes a pair of quotes, so it still counts as an argument.
            Assert.Equal("\"\"", LaunchTarget.QuoteArgument(""));
        }
    }
}
