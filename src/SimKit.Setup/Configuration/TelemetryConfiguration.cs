/*
 * Brings three integer settings in iRacing's app.ini to fixed values: irsdkLogAllCars=1,
 * serverTransmitMaxCars=64 and irsdkEnableMem=1. EnableFullField finds the file under the user's
 * Personal folder. It does nothing if the file is absent or a process named iRacingSim64DX11 is
 * running, and otherwise passes the text through ConfigureContents. ConfigureContents chains
 * SetInteger once per setting, feeding each call's output into the next. SetInteger rewrites a
 * matching line in place or hands off to AddMiscValue, which adds the line under a [Misc] section.
 * The file is written back only when at least one setting differed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALSALIO.SimKit.Setup
{
    /// <summary>
    /// Owns the narrow iRacing full-telemetry settings in app.ini.
    /// </summary>
    internal static class TelemetryConfiguration
    {
        internal static void EnableFullField()
        {
            var appIni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iRacing", "app.ini");
            if (!File.Exists(appIni) || Process.GetProcessesByName("iRacingSim64DX11").Length != 0)
            {
                return;
            }

            bool changed;
            var contents = ConfigureContents(File.ReadAllText(appIni), out changed);
            if (!changed)
            {
                return;
            }
            // The backup is made only when none exists, so later runs keep the copy taken before
            // the first change.
            if (!File.Exists(appIni + ".zalsalio-sim-kit.backup"))
            {
                File.Copy(appIni, appIni + ".zalsalio-sim-kit.backup");
            }
            // A UTF8Encoding built with false writes the text without a byte-order mark.
            File.WriteAllText(appIni, contents, new UTF8Encoding(false));
        }

        internal static string ConfigureContents(string original, out bool changed)
        {
            bool logAllCarsChanged;
            bool transmitChanged;
            bool memoryChanged;
            var configured = SetInteger(original, "irsdkLogAllCars", 1, out logAllCarsChanged);
            configured = SetInteger(configured, "serverTransmitMaxCars", 64, out transmitChanged);
            configured = SetInteger(configured, "irsdkEnableMem", 1, out memoryChanged);
            // One changed flag covers all three settings, so a file that already holds every value
            // is never rewritten.
            changed = logAllCarsChanged || transmitChanged || memoryChanged;
            return configured;
        }

        private static string SetInteger(string contents, string name, int requested, out bool changed)
        {
            // Multiline pattern for one line: optional indentation, the exact escaped name, '=',
            // then a lazily captured value that stops before trailing blanks, an optional ';'
            // comment or a CR. For example, "  irsdkLogAllCars = 0 ; x" gives value "0" and suffix
            // " ; x". Only the first matching line is used.
            var match = Regex.Match(contents, "(?m)^(?<prefix>[ \\t]*" +
                Regex.Escape(name) + "[ \\t]*=[ \\t]*)(?<value>[^;\\r\\n]*?)(?<suffix>[ \\t]*(?:;[^\\r\\n]*)?)\\r?$");
            if (!match.Success)
            {
                // A missing key counts as a change and is appended rather than replaced.
                changed = true;
                return AddMiscValue(contents, name, requested);
            }
            int currentValue;
            // A value that does not parse as an integer, such as "yes", is treated as different
            // and is overwritten.
            changed = !int.TryParse(match.Groups["value"].Value.Trim(), out currentValue) || currentValue != requested;
            if (!changed)
            {
                return contents;
            }
            var value = match.Groups["value"];
            // Only the value span is replaced, so indentation and any trailing comment survive:
            // "serverTransmitMaxCars = 32 ;c" becomes "serverTransmitMaxCars = 64 ;c".
            return contents.Remove(value.Index, value.Length).Insert(value.Index, requested.ToString());
        }

        private static string AddMiscValue(string contents, string name, int requested)
        {
            // If any CRLF appears in the file, new lines use CRLF. Otherwise they use LF.
            var newLine = contents.Contains("\r\n") ? "\r\n" : "\n";
            var value = name + "=" + requested + newLine;
            // The header match ignores case and allows surrounding blanks, so "  [misc]" also
            // counts.
            var section = Regex.Match(contents, @"(?mi)^[ \t]*\[Misc\][ \t]*\r?$");
            if (section.Success)
            {
                var lineEnd = contents.IndexOf('\n', section.Index + section.Length);
                if (lineEnd >= 0)
                {
                    // The new setting goes on the line directly after the header, ahead of any
                    // existing entries.
                    return contents.Insert(lineEnd + 1, value);
                }
                // The header is the last line and has no line break, so a break is added before
                // the setting.
                return contents + newLine + value;
            }

            // With empty input, the result is just "[Misc]", the setting and a break. A separator
            // is added only when the text does not already end in a line break.
            var separator = contents.Length == 0 || contents.EndsWith("\n", StringComparison.Ordinal)
                ? string.Empty : newLine;
            return contents + separator + "[Misc]" + newLine + value;
        }
    }
}
