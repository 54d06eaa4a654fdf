/*
 * Stages a release from a zip payload, sets which installed integrations get updated afterwards,
 * and switches an iRacing display file to borderless. Stage checks the whole archive in one pass
 * before it writes anything: entry paths, entry types, duplicates, file/directory clashes, total
 * size, and the optional copy manifest with its SHA-256 hashes. Only after those checks does it
 * extract the entries and make the manifest's duplicate files from sources already on disk. It
 * then requires a fixed set of release files and a parsable VERSION.txt. Integration updates read
 * shared JSON preferences and run the setup executable as a child process, turning any failure
 * into a saved diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace ZALSALIO.SimKit.Setup {
  internal static class InstallEngine {
    private const string PayloadCopiesManifest = "SIMKIT_PAYLOAD_COPIES.json";
    /// <summary>
    /// Upper bound on the manifest's declared length, on the bytes streamed from it, and on the
    /// JSON length the serializer will accept.
    /// </summary>
    private const int MaximumCopyManifestBytes = 512 * 1024;
    private const int MaximumPayloadCopies = 4096;

    /// <summary>
    /// Adds the sizes and throws on the first negative size or on a running total above 1610612736
    /// bytes. The check is written as size &gt; limit - total so the sum never overflows. For
    /// example, with total 1,600,000,000 and size 20,000,000 the headroom is 10,612,736, so it
    /// throws.
    /// </summary>
    internal static void ValidateReleaseSize(IEnumerable<long> entrySizes) {
      long total = 0;
      foreach (long size in entrySizes) {
        if (size < 0 || size > 1610612736L - total) throw new InvalidDataException("This update is too large to install.");
        total += size;
      }
    }

    /// <summary>
    /// Returns the full path of relative under root. Appending the separator before the prefix test
    /// stops a sibling such as "stage2" from passing as being inside "stage". Every existing
    /// ancestor of the result, up to the volume root and including those above root, is checked for
    /// a reparse point. Components that do not exist yet are skipped.
    /// </summary>
    internal static string SafePath(string root, string relative) {
      string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
      string child = Path.GetFullPath(Path.Combine(full + Path.DirectorySeparatorChar, relative));
      if (!child.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || relative.Contains(":")) throw new InvalidDataException("An installation path escapes its destination.");
      for (string current = child; current != null; current = Path.GetDirectoryName(current)) {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(current); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; }
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Installation through links or junctions is not supported: " + current);
      }
      return child;
    }

    /// <summary>
    /// Parsing the archive and running every check before Directory.CreateDirectory means a bad
    /// payload leaves the stage untouched. Extraction uses ExtractToFile and File.Copy without
    /// overwrite, so a stage that already holds the same files makes the call throw.
    /// </summary>
    internal static string Stage(Stream payload, string stage) {
      using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
        // This first check uses only the declared archive entry sizes. The check at 73 also counts
        // the sizes of the manifest copies.
        ValidateReleaseSize(archive.Entries.Select(entry => entry.Length));
        // All four collections compare case-insensitively, so "A.txt" and "a.txt" count as the
        // same destination.
        Dictionary<string, ZipArchiveEntry> files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> validatedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> directoryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Validate the entire archive before extracting or deleting anything.
        foreach (ZipArchiveEntry zipEntry in archive.Entries) {
          bool explicitDirectory = zipEntry.FullName.EndsWith("/", StringComparison.Ordinal);
          string relative = ValidatePayloadPath(explicitDirectory ? zipEntry.FullName.Substring(0, zipEntry.FullName.Length - 1) : zipEntry.FullName);
          // The high 16 bits of ExternalAttributes hold the Unix mode. Masking with 0xF000 keeps
          // the file-type bits: 0 means no Unix type, 0x8000 is a regular file and 0x4000 is a
          // directory.
          int mode = (zipEntry.ExternalAttributes >> 16) & 0xF000;
          // Accept only regular files and directories whose zero-length, stored Unix
          // directory sizes are not archive-declared data. Reject links/devices and unknown encodings.
          bool supported = ((zipEntry.ExternalAttributes & 0x0400) == 0) &&
            ((mode == 0 || mode == 0x8000 || mode == 0x4000) && (mode != 0x4000 || explicitDirectory) && (!(mode == 0x8000 && explicitDirectory)) &&
              (((zipEntry.ExternalAttributes & 0x10) == 0) || explicitDirectory) && (!explicitDirectory || zipEntry.Length == 0));
          if (!supported) throw new InvalidDataException("This update contains an unsupported file. Download it again.");
          // Paths are compared after the trailing slash is removed, so "lib" and "lib/" also count
          // as duplicates.
          if (!validatedPaths.Add(relative)) throw new InvalidDataException("This update contains duplicate files. Download it again.");
          RegisterPayloadPath(relative, explicitDirectory, filePaths, directoryPaths);
          // Called only for its checks. Its result is not used here.
          SafePath(stage, relative);
          if (!explicitDirectory) files.Add(relative, zipEntry);
        }
        // The lookup is case-insensitive, so a differently cased manifest name is found here and
        // then rejected by ReadPayloadCopies.
        files.TryGetValue(PayloadCopiesManifest, out ZipArchiveEntry manifestEntry);
        List<PayloadCopy> copies = ReadPayloadCopies(manifestEntry, files);
        foreach (PayloadCopy copy in copies) {
          RegisterPayloadPath(copy.Path, false, filePaths, directoryPaths);
          SafePath(stage, copy.Path);
        }
        // A wrong-size or malformed archive fails before anything is extracted.
        ValidateReleaseSize(archive.Entries.Select(entry => entry.Length).Concat(copies.Select(copy => copy.Size)));
        Dictionary<string, string> sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (PayloadCopy copy in copies) {
          // Several copies may share one source. The cache means each source entry is decompressed
          // and hashed only once.
          if (!sourceHashes.TryGetValue(copy.Source, out string actual)) {
            // Verify the selected source bytes only once.
            actual = PayloadEntryHash(files[copy.Source]);
            sourceHashes.Add(copy.Source, actual);
          }
          if (!string.Equals(actual, copy.Sha256, StringComparison.Ordinal)) throw new InvalidDataException("This update contains a damaged file. Download it again.");
        }
        Directory.CreateDirectory(stage);
        foreach (ZipArchiveEntry entry in archive.Entries) {
          // The manifest is used only to plan copies and is never written to the stage.
          if (!ReferenceEquals(entry, manifestEntry)) {
            string destination = SafePath(stage, entry.FullName);
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) Directory.CreateDirectory(destination);
            else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination); }
          }
        }
        // Duplicate only an already verified payload file.
        foreach (PayloadCopy copy in copies) {
          // Copy sources are files extracted just above. Copy destinations were registered as
          // files, so they cannot overlap an archive entry.
          string source = SafePath(stage, copy.Source), destination = SafePath(stage, copy.Path);
          Directory.CreateDirectory(Path.GetDirectoryName(destination));
          File.Copy(source, destination);
        }
      }
      string[] required = new[] { "desktop/ZALSALIO Sim Kit.exe", "desktop/resources/ZALSALIO.SimKit.Host/ZALSALIO.SimKit.Host.exe", "desktop/resources/ZALSALIO.SimKit.Connector.Install.exe", "connector/ZALSALIO.SimKit.Connector.dll", "VERSION.txt" };
      // These paths use forward slashes. Path.GetFullPath inside SafePath turns them into native
      // separators.
      foreach (string relative in required) if (!File.Exists(SafePath(stage, relative))) throw new InvalidDataException("Incomplete release: " + relative);
      string version = File.ReadAllText(SafePath(stage, "VERSION.txt")).Trim();
      // Called only so that a malformed version string throws. The trimmed text is what gets
      // returned.
      UpdateFeed.ParseVersion(version);
      return version;
    }

    /// <summary>
    /// Returns the path unchanged or throws. Because empty segments are rejected, leading, trailing
    /// or doubled slashes all fail. Device names are tested on the text before the first dot, with
    /// spaces trimmed: "nul.txt" gives "nul", and "con .log" gives "con", so both are rejected.
    /// </summary>
    private static string ValidatePayloadPath(string path) {
      if (string.IsNullOrEmpty(path) || path.Length > 2048 || path.IndexOfAny(new[] { '\\', ':', '~' }) >= 0) throw new InvalidDataException("This update contains an invalid file path. Download it again.");
      foreach (string segment in path.Split('/')) {
        if (segment.Length == 0 || segment.Length > 255 || segment == "." || segment == ".." || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal) ||
          segment.Any(character => character < 32 || "<>\"|?*".IndexOf(character) >= 0) || Regex.IsMatch(segment.Split('.')[0].Trim(' '), @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|CLOCK\$|COM[1-9\u00b9\u00b2\u00b3]|LPT[1-9\u00b9\u00b2\u00b3])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("This update contains an invalid file path. Download it again.");
      }
      return path;
    }

    /// <summary>
    /// Each path and all of its ancestors are registered. A file may not share a name with any
    /// earlier file or directory, and no ancestor may already be a file. A directory may repeat an
    /// implicit parent. For example, "a" registered as a file followed by "a/b.txt" throws on the
    /// parent "a".
    /// </summary>
    private static void RegisterPayloadPath(string path, bool directory, HashSet<string> files, HashSet<string> directories) {
      // Paths compare case-insensitively, so every case variant resolves to the
      // same extraction destination.
      if (files.Contains(path) || (!directory && directories.Contains(path))) throw new InvalidDataException("This update contains conflicting file paths. Download it again.");
      if (directory) directories.Add(path); else files.Add(path);
      // Walks parents from the deepest one upwards: "x/y/z.dll" yields "x/y" and then "x".
      for (int slash = path.LastIndexOf('/'); slash >= 0; slash = path.LastIndexOf('/', slash - 1)) {
        string parent = path.Substring(0, slash);
        if (files.Contains(parent)) throw new InvalidDataException("This update contains conflicting file paths. Download it again.");
        directories.Add(parent);
      }
    }

    /// <summary>
    /// Returns an empty list when there is no manifest. Otherwise every row must pass before any
    /// copy is returned, so one bad row rejects the whole payload.
    /// </summary>
    private static List<PayloadCopy> ReadPayloadCopies(ZipArchiveEntry manifest, Dictionary<string, ZipArchiveEntry> entries) {
      List<PayloadCopy> copies = new List<PayloadCopy>();
      if (manifest == null) return copies;
      // The lookup was case-insensitive, so this exact-case comparison rejects other casings of
      // the manifest name.
      if (manifest.FullName != PayloadCopiesManifest || manifest.Length > MaximumCopyManifestBytes) throw new InvalidDataException("This update's file list is invalid. Download it again.");
      string json;
      using (MemoryStream buffer = new MemoryStream()) {
        using (Stream input = manifest.Open()) {
          byte[] chunk = new byte[8192];
          // Checks the cap on each chunk as it streams, so a manifest whose declared length is too
          // small cannot grow the buffer past the limit.
          for (int count; (count = input.Read(chunk, 0, chunk.Length)) != 0;) {
            if (buffer.Length + count > MaximumCopyManifestBytes) throw new InvalidDataException("This update's file list is too large. Download it again.");
            buffer.Write(chunk, 0, count);
          }
        }
        // Constructed with throwOnInvalidBytes set, so malformed UTF-8 throws here instead of
        // turning into replacement characters.
        try { json = new UTF8Encoding(false, true).GetString(buffer.ToArray()); }
        catch (DecoderFallbackException error) { throw new InvalidDataException("This update's file list could not be read. Download it again.", error); }
      }
      Dictionary<string, object> document;
      try { document = new JavaScriptSerializer { MaxJsonLength = MaximumCopyManifestBytes, RecursionLimit = 8 }.DeserializeObject(json) as Dictionary<string, object>; }
      catch (ArgumentException error) { throw new InvalidDataException("This update's file list could not be read. Download it again.", error); }
      catch (InvalidOperationException error) { throw new InvalidDataException("This update's file list could not be read. Download it again.", error); }
      // The top level must have exactly two keys: schemaVersion equal to the integer 1 and an
      // array named copies with at most 4096 rows. Any extra key fails the Count check.
      if (document == null || document.Count != 2 || !document.TryGetValue("schemaVersion", out object schema) || !(schema is int) || (int)schema != 1 || !document.TryGetValue("copies", out object rows) || !(rows is object[]) || ((object[])rows).Length > MaximumPayloadCopies) throw new InvalidDataException("This update's file list is invalid. Download it again.");
      foreach (object rowValue in (object[])rows) {
        // Each row needs exactly these four keys. Size may come back as int or long depending on
        // the number. The hash must be 64 lowercase hex characters, which matches what
        // PayloadEntryHash produces.
        if (!(rowValue is Dictionary<string, object> row) || row.Count != 4 ||
          !row.TryGetValue("source", out object source) || !(source is string) ||
          !row.TryGetValue("path", out object destination) || !(destination is string) ||
          !row.TryGetValue("size", out object size) || (!(size is int) && !(size is long)) ||
          !row.TryGetValue("sha256", out object sha) || !(sha is string) || !Regex.IsMatch((string)sha, @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("This update's file list is invalid. Download it again.");
        PayloadCopy copy = new PayloadCopy {
          Source = ValidatePayloadPath((string)source), Path = ValidatePayloadPath((string)destination),
          Size = Convert.ToInt64(size), Sha256 = (string)sha };
        // The source must be a file entry, not a directory and not the manifest itself. Its
        // declared length must match the row's size, so the release-size check at 73 sees real
        // byte counts.
        if (string.Equals(copy.Source, PayloadCopiesManifest, StringComparison.OrdinalIgnoreCase) || !entries.TryGetValue(copy.Source, out ZipArchiveEntry sourceEntry) || copy.Size < 0 || copy.Size != sourceEntry.Length) throw new InvalidDataException("This update's file list refers to a missing or damaged file. Download it again.");
        copies.Add(copy);
      }
      return copies;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the decompressed bytes. It also requires the stream to
    /// yield exactly the declared Length bytes: producing more or fewer counts as damage.
    /// </summary>
    private static string PayloadEntryHash(ZipArchiveEntry entry) {
      using (SHA256 sha = SHA256.Create())
      using (Stream input = entry.Open()) {
        byte[] buffer = new byte[81920]; int count; long total = 0;
        while ((count = input.Read(buffer, 0, buffer.Length)) != 0) {
          // The caller has already enforced the archive and final release size limits.
          if (count > entry.Length - total) throw new InvalidDataException("This update contains a damaged file. Download it again.");
          total += count; sha.TransformBlock(buffer, 0, count, null, 0);
        }
        if (total != entry.Length) throw new InvalidDataException("This update contains a damaged file. Download it again.");
        sha.TransformFinalBlock(new byte[0], 0, 0);
        // BitConverter produces values like "AB-01". Removing the dashes and lowercasing gives the
        // form the manifest requires.
        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
      }
    }

    private sealed class PayloadCopy {
      internal string Source, Path, Sha256;
      internal long Size;
    }
  }


  /// <summary>
  /// Completed is set on success. On failure only DiagnosticPath is set and Completed stays false.
  /// </summary>
  internal sealed class IntegrationUpdateResult {
    internal bool Completed { get; set; }
    internal string DiagnosticPath { get; set; }
  }

  internal static class InstallerIntegrationUpdates {
    /// <summary>
    /// Turns an exact progress-marker line from the child's output into user text. Any other line
    /// returns null and is ignored by Run.
    /// </summary>
    internal static string ProgressDetail(string line) {
      switch (line) {
        case "SIMKIT_INTEGRATION_UPDATE:simhub": return "Updating the SimHub connector…";
        case "SIMKIT_INTEGRATION_UPDATE:obs": return "Updating the OBS plugin…";
        case "SIMKIT_INTEGRATION_UPDATE:streamDeck": return "Opening the Stream Deck plugin update…";
        default: return null;
      }
    }

    /// <summary>
    /// Never throws. Every failure, including unreadable preferences, is caught and saved through
    /// UpdateStartupDiagnostics. When no integration is selected it reports success without
    /// starting a process.
    /// </summary>
    internal static IntegrationUpdateResult Run(string executable, string localData, Action<string> progress = null, bool interactive = false) {
      try {
        IntegrationUpdatePreferences preferences = IntegrationUpdatePreferences.Read(localData);
        if (!preferences.Available) throw new InvalidDataException("Integration update preferences could not be read.");
        if (!preferences.SimHub && !preferences.Obs && !preferences.StreamDeck) return new IntegrationUpdateResult { Completed = true };
        // Only the existence of this entry file is checked. The process started below is the
        // executable itself, run with the update flag.
        string entry = Path.Combine(Path.GetDirectoryName(executable), "resources", "ZALSALIO.SimKit.Desktop", "installer-integration-entry.cjs");
        if (!File.Exists(entry)) throw new FileNotFoundException("The integration setup entry point is missing.", entry);
        progress?.Invoke("Updating your selected installed integrations…");
        ProcessStartInfo startInfo = new ProcessStartInfo(executable, "--zalsalio-update-integrations" + (interactive ? " --interactive-integration-setup" : "") + Program.LocalDataArgument(localData)) {
          UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(executable) };
        // The child uses the same local data root as this call, and the listed test and diagnostic
        // variables are not passed on to it.
        startInfo.EnvironmentVariables["LOCALAPPDATA"] = localData;
        foreach (string variable in new[] { "ZALSALIO_DESKTOP_SMOKE", "ZALSALIO_DESKTOP_TEST_ROOT", "ZALSALIO_DEV_WORKSPACE_ROOT", "ZALSALIO_UPDATE_READINESS_PATH", "ZALSALIO_UPDATE_DIAGNOSTICS_PATH" }) startInfo.EnvironmentVariables.Remove(variable);
        using (Process process = Process.Start(startInfo)) {
          if (process == null) throw new InvalidOperationException("Integration setup did not start.");
          // Standard error is drained at the same time as the line-by-line stdout reader. Reading
          // either stream only after exit could block once a pipe buffer fills.
          Task<string> errorTask = process.StandardError.ReadToEndAsync();
          Task outputTask = Task.Run(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) { string detail = ProgressDetail(line); if (detail != null) progress?.Invoke(detail); } });
          // The output task is awaited after exit so every marker line is reported before the exit
          // code is checked.
          process.WaitForExit(); outputTask.GetAwaiter().GetResult();
          string errorText = errorTask.GetAwaiter().GetResult();
          // The message carries at most 131072 characters of the child's error output.
          if (process.ExitCode != 0) throw new InvalidOperationException("Integration setup exited with code " + process.ExitCode + ". " + errorText.Substring(0, Math.Min(errorText.Length, 131072)));
        }
        return new IntegrationUpdateResult { Completed = true };
      } catch (Exception exception) {
        return new IntegrationUpdateResult { DiagnosticPath = UpdateStartupDiagnostics.SaveSetupFailure(localData, Program.Version, exception) };
      }
    }
  }

  /// <summary>
  /// All choices default to true. That is the result when the preferences file is missing or has no
  /// integrations object.
  /// </summary>
  internal sealed class IntegrationUpdatePreferences {
    internal bool Available { get; private set; } = true;
    internal bool SimHub { get; set; } = true;
    internal bool Obs { get; set; } = true;
    internal bool StreamDeck { get; set; } = true;

    private static string PreferencePath(string localData) { return Path.Combine(localData, "ZALSALIO Sim Kit", "Updates", "automatic-update-preferences.json"); }

    private static Dictionary<string, object> ReadDocument(string path) {
      // A missing file is treated as a default document, so Save can create the file from scratch.
      if (!File.Exists(path)) return new Dictionary<string, object> { ["schemaVersion"] = 1, ["enabled"] = true, ["dismissedId"] = "" };
      // Files over 1 MiB are rejected before they are read.
      if (new FileInfo(path).Length > 1 << 20) throw new InvalidDataException("Update preferences are too large.");
      if (!(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) is Dictionary<string, object> document) || !document.TryGetValue("schemaVersion", out object schema) || !(schema is int) || (int)schema != 1 || !document.TryGetValue("enabled", out object enabled) || !(enabled is bool) || !document.TryGetValue("dismissedId", out object dismissed) || !(dismissed is string)) throw new InvalidDataException("Update preferences could not be read.");
      return document;
    }

    /// <summary>
    /// A malformed file or an IO failure sets Available to false and clears every choice, so Run
    /// stops instead of guessing. Exception types not listed in the filter still propagate.
    /// </summary>
    internal static IntegrationUpdatePreferences Read(string localData) {
      IntegrationUpdatePreferences result = new IntegrationUpdatePreferences();
      try {
        Dictionary<string, object> document = ReadDocument(PreferencePath(localData));
        if (!document.TryGetValue("integrations", out object value)) return result;
        if (!(value is Dictionary<string, object> integrations) || !integrations.TryGetValue("simhub", out object simhub) || !(simhub is bool) || !integrations.TryGetValue("obs", out object obs) || !(obs is bool) || !integrations.TryGetValue("streamDeck", out object streamDeck) || !(streamDeck is bool)) throw new InvalidDataException("Integration update choices could not be read.");
        result.SimHub = (bool)simhub; result.Obs = (bool)obs; result.StreamDeck = (bool)streamDeck;
      } catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is InvalidOperationException) { result.Available = false; result.SimHub = result.Obs = result.StreamDeck = false; }
      return result;
    }

    /// <summary>
    /// Reads the existing document again and replaces only the integrations object, so other keys
    /// survive. The content goes to a uniquely named temporary file, which then replaces the target
    /// or is moved into place. The finally block removes that temporary file if a step fails.
    /// </summary>
    internal void Save(string localData) {
      if (!Available) throw new IOException("Open Sim Kit's Software updates settings to save integration choices again.");
      string path = PreferencePath(localData);
      Dictionary<string, object> document = ReadDocument(path);
      document["integrations"] = new Dictionary<string, object> { ["simhub"] = SimHub, ["obs"] = Obs, ["streamDeck"] = StreamDeck };
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(document));
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
  }

  internal static class IracingOverlayConfiguration {
    /// <summary>
    /// Returns false without touching any file while the simulator process is running. Otherwise it
    /// edits the iRacing folder under the user's Documents.
    /// </summary>
    internal static bool EnableBorderless() {
      if (Process.GetProcessesByName("iRacingSim64DX11").Length != 0) return false;
      ConfigureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iRacing"));
      return true;
    }

    internal static void ConfigureDirectory(string directory) {
      string monitorPath = Path.Combine(directory, "rendererDX11Monitor.ini");
      // The monitor-specific file is preferred when it exists. If neither file exists, nothing
      // happens.
      string renderPath = File.Exists(monitorPath) ? monitorPath : Path.Combine(directory, "rendererDX11.ini");
      if (!File.Exists(renderPath)) return;
      bool changed;
      string contents = ConfigureContents(File.ReadAllText(renderPath), out changed);
      if (!changed) return;
      // The backup is made only once, so later runs keep the first unmodified copy.
      if (!File.Exists(renderPath + ".zalsalio-sim-kit.backup")) File.Copy(renderPath, renderPath + ".zalsalio-sim-kit.backup");
      File.WriteAllText(renderPath, contents, new UTF8Encoding(false));
    }

    internal static string ConfigureContents(string original, out bool changed) {
      // Matches from the [Display] header line up to the next line that starts with '[', or to the
      // end of the text. Only that section is edited.
      Match display = Regex.Match(original, @"(?mi)^[ \t]*\[Display\][ \t]*\r?$[\s\S]*?(?=^[ \t]*\[|\z)");
      if (!display.Success) { changed = false; return original; }
      // Lines that SetInteger appends use CRLF whenever the file contains any CRLF, and LF
      // otherwise.
      string newline = original.Contains("\r\n") ? "\r\n" : "\n";
      string updated = SetInteger(display.Value, "fullScreen", 0, newline);
      updated = SetInteger(updated, "border", 0, newline);
      changed = updated != display.Value;
      // The section is spliced back in at its original index, so text outside it is kept byte for
      // byte.
      return changed ? original.Remove(display.Index, display.Length).Insert(display.Index, updated) : original;
    }

    /// <summary>
    /// Sets every matching name=value line in the section to the requested number and keeps any
    /// trailing comment. For example, "fullScreen = 1 ; note" becomes "fullScreen = 0 ; note". If
    /// the key is missing, it appends "name=value" plus a newline, first adding a newline when the
    /// text does not end with one.
    /// </summary>
    private static string SetInteger(string contents, string name, int requested, string newline) {
      // In multiline mode $ matches before "\n", so a trailing "\r" is part of the match. The
      // replacement puts it back to preserve CRLF endings.
      string pattern = @"(?mi)^(?<prefix>[ \t]*" + Regex.Escape(name) + @"[ \t]*=[ \t]*)(?<value>[^;\r\n]*?)(?<suffix>[ \t]*(?:;[^\r\n]*)?)\r?$";
      return Regex.IsMatch(contents, pattern)
        ? Regex.Replace(contents, pattern, match => match.Groups["prefix"].Value + requested + match.Groups["suffix"].Value + (match.Value.EndsWith("\r", StringComparison.Ordinal) ? "\r" : ""))
        : contents + (contents.EndsWith("\n", StringComparison.Ordinal) ? "" : newline) + name + "=" + requested + newline;
    }
  }

}
