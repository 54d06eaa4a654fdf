/*
 * Reads the stable release descriptor and downloads the installer it names, accepting only files
 * that pass several checks. Check reads at most 16 KiB of JSON, deserializes it into UpdateRelease
 * and validates it. Download validates again and streams the body into a newly created file,
 * capped at the declared size. VerifyFile then checks the file's length, its SHA-256 hash and
 * UpdateTrust. Any failure during Download deletes the file. The client does not follow redirects,
 * so each request is answered by the address it names.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZALSALIO.SimKit.Setup
{
    /// <summary>
    /// Filled from the feed JSON by property name and checked only by UpdateFeed.Validate.
    /// </summary>
    internal sealed class UpdateRelease
    {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }
    internal static class UpdateFeed
    {
        internal const string Address = "https://releases.vendor.example/sim-kit/releases/stable.json";
        /// <summary>
        /// 512 MiB, which is 536,870,912 bytes.
        /// </summary>
        internal const long MaximumInstallerBytes = 512L * 1024L * 1024L;
        internal static Version ParseVersion(string value)
        {
            if (value == null || !Regex.IsMatch(value, @"^\d+\.\d+\.\d+$"))
            {
                throw new InvalidDataException("The release version is invalid.");
            }
            return Version.Parse(value);
        }
        internal static void Validate(UpdateRelease release)
        {
            if (release == null || release.schemaVersion != 1)
            {
                throw new InvalidDataException("Unsupported update feed.");
            }
            ParseVersion(release.version);
            Uri uri;
            // The installer address must be plain https on the default port, with no user info,
            // query or fragment. Its path must start with /sim-kit/releases/ and end in .exe.
            if (!Uri.TryCreate(release.url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                uri.Host != "releases.vendor.example" || !uri.IsDefaultPort ||
                uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
                !uri.AbsolutePath.StartsWith("/sim-kit/releases/", StringComparison.Ordinal) ||
                !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installer must come from the ZALSALIO release host.");
            }
            // The hash must be exactly 64 hex characters. The size must be from 1 byte up to
            // MaximumInstallerBytes.
            if (release.sha256 == null || !Regex.IsMatch(release.sha256, "^[a-fA-F0-9]{64}$") ||
                release.size <= 0 || release.size > MaximumInstallerBytes)
            {
                throw new InvalidDataException("The update checksum or size is invalid.");
            }
        }
        private static HttpClient Client()
        {
            // With redirects off, a 3xx response is not a success status, so
            // EnsureSuccessStatusCode throws.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        }
        internal static async Task<UpdateRelease> Check()
        {
            using (var client = Client())
            using (var response = await client.GetAsync(
                Address, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var buffer = new MemoryStream())
                {
                    // A descriptor longer than 16,384 bytes throws instead of being parsed.
                    await CopyBounded(stream, buffer, 16L * 1024L, null);
                    var release = new JavaScriptSerializer().Deserialize<UpdateRelease>(
                        Encoding.UTF8.GetString(buffer.ToArray()));
                    Validate(release);
                    return release;
                }
            }
        }
        internal static async Task Download(UpdateRelease release, string destination,
            Action<long> progress)
        {
            // The release is validated again, so a release that did not come from Check meets the
            // same rules.
            Validate(release);
            try
            {
                using (var client = Client())
                using (var response = await client.GetAsync(
                    release.url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        // The declared size is the limit, so a longer body is stopped mid-stream.
                        // A shorter one fails the length check in VerifyFile.
                        await CopyBounded(input, output, release.size, progress);
                    }
                }
                VerifyFile(release, destination);
            }
            catch
            {
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                throw;
            }
        }
        internal static void VerifyFile(UpdateRelease release, string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                // The hash is printed as hex, its dashes are removed, and it is compared with the
                // declared value ignoring case.
                if (stream.Length != release.size || !BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The downloaded installer failed verification. Nothing was installed.");
                }
            }
            // Runs only after the size and hash have matched.
            UpdateTrust.Verify(path);
        }
        private static async Task CopyBounded(Stream input, Stream output, long limit,
            Action<long> progress)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) != 0)
            {
                total += read;
                // The limit is checked before writing, so output never holds more than the limit.
                // If the limit is 100 and the first read returns 150 bytes, it throws with nothing
                // written.
                if (total > limit)
                {
                    throw new InvalidDataException("The download exceeds its expected size.");
                }
                await output.WriteAsync(buffer, 0, read);
                // Progress receives the running total of bytes written, not the size of each
                // chunk.
                progress?.Invoke(total);
            }
        }
    }
}
