/*
 * Checks a JSON update manifest, downloads the installer it names into a local cache folder, and
 * starts that installer. A manifest is always run through ValidateRelease, which yields a
 * normalised copy with a lower-case hash and non-null notes, and IsNewer before any download or
 * launch. DownloadAsync returns a PreparedUpdate, and LaunchInstaller takes it back and re-checks
 * the path, version and file hash before starting the process. The cached file name holds the
 * version and hash, so DownloadAsync reuses a matching earlier download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
    /// <summary>
    /// Fields of the server manifest; JavaScriptSerializer fills them by name, so the lower-case
    /// property names must match the JSON keys.
    /// </summary>
    public sealed class UpdateRelease {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
        public string publishedAt { get; set; }
    }
    /// <summary>
    /// Created only inside this assembly, after a download whose size and hash matched the release.
    /// </summary>
    public sealed class PreparedUpdate {
        public string FilePath { get; private set; }
        public UpdateRelease Release { get; private set; }
        internal PreparedUpdate(string filePath, UpdateRelease release) {
            FilePath = filePath;
            Release = release;
        }
    }
    public static class Updates {
        /// <summary>
        /// Used both for the User-Agent header and as the version a release must exceed to count as
        /// newer.
        /// </summary>
        public const string CurrentVersion = "0.5.28";
        /// <summary>
        /// 268435456 bytes is 256 MiB, the upper bound ValidateRelease allows for release.size.
        /// </summary>
        public const long MaximumInstallerBytes = 268435456L;
        public static readonly string ManifestUrl = "https://quaratra.example/api/v1/updates/windows";
        public static readonly string InstallerUrl = "https://quaratra.example/downloads/QuaratraSetup.exe";
        private static readonly string CacheFolder = Path.Combine(LocalStore.Folder, "Updates");

        /// <summary>
        /// Accepts exactly three dot-separated parts, each 0 or 1 to 4 digits with no leading zero:
        /// "0.5.28" passes, "01.2.3" and "10000.0.0" are rejected. Version then compares parts
        /// numerically, so "0.10.0" is greater than "0.5.28".
        /// </summary>
        public static Version ParseVersion(string value) {
            if (value == null || !Regex.IsMatch(value, @"\A(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\.(?:0|[1-9][0-9]{0,3})\z")) throw new ArgumentException("Сервер прислал некорректную версию обновления.");
            return new Version(value);
        }
        /// <summary>
        /// Throws ArgumentException on the first failed rule and otherwise returns a new object,
        /// leaving the caller's instance unchanged.
        /// </summary>
        public static UpdateRelease ValidateRelease(UpdateRelease release) {
            if (release == null) throw new ArgumentException("Нет данных об обновлении.");
            ParseVersion(release.version);
            if (!string.Equals(release.url, InstallerUrl, StringComparison.Ordinal)) throw new ArgumentException("Обновление должно поступать с сайта Потока.");
            if (release.sha256 == null || !Regex.IsMatch(release.sha256, @"\A[a-fA-F0-9]{64}\z")) throw new ArgumentException("Не удалось проверить сведения об обновлении.");
            if (release.size < 1024 || release.size > MaximumInstallerBytes) throw new ArgumentException("Некорректный размер обновления.");
            // Rejects C0 control characters other than tab, line feed and carriage return.
            if (release.notes != null && (release.notes.Length > 2048 || Regex.IsMatch(release.notes, @"[\x00-\x08\x0B\x0C\x0E-\x1F]"))) throw new ArgumentException("Некорректное описание обновления.");
            DateTimeOffset publishedAt;
            if (string.IsNullOrEmpty(release.publishedAt) || release.publishedAt.Length > 40 || !DateTimeOffset.TryParse(release.publishedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out publishedAt)) throw new ArgumentException("Некорректная дата обновления.");
            // The hash is lower-cased here because StreamMatches compares it ordinally against
            // lower-case hex.
            return new UpdateRelease { version = release.version, url = release.url, sha256 = release.sha256.ToLowerInvariant(), size = release.size, notes = release.notes ?? "", publishedAt = release.publishedAt };
        }
        public static bool IsNewer(UpdateRelease release) {
            return ParseVersion(ValidateRelease(release).version) > ParseVersion(CurrentVersion);
        }
        private static HttpClient Client() {
            // Redirects, cookies, proxy and decompression are all off, and the timeout is
            // infinite, so time limits come only from the linked cancellation tokens in the
            // callers.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.None };
            var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Quaratra/" + CurrentVersion + " (Windows)");
            return client;
        }
        public static async Task<UpdateRelease> CheckAsync(CancellationToken cancellationToken) {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var client = Client()) {
                // The linked source ends the whole check after 15 seconds, or earlier if the
                // caller cancels.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                using (var message = await ControlHttp.GetAsync(ManifestUrl, timeout.Token, 16 * 1024, true).ConfigureAwait(false)) {
                    message.EnsureSuccessStatusCode();
                    // EnsureSuccessStatusCode still lets other 2xx codes through, such as 204;
                    // only 200 is accepted.
                    if (message.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Сведения об обновлении временно недоступны.");
                    long? length = message.Content.Headers.ContentLength;
                    // The header is only a first check; it may be absent, so the read loop below
                    // enforces the same 16 KiB limit byte by byte.
                    if (length > 16L * 1024 && length.HasValue) throw new IOException("Ответ сервера обновлений слишком большой.");
                    using (var body = await message.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var memory = new MemoryStream()) {
                        var buffer = new byte[4096];
                        int read;
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                            if (memory.Length + read > 16L * 1024) throw new IOException("Ответ сервера обновлений слишком большой.");
                            memory.Write(buffer, 0, read);
                        }
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 };
                        var release = ValidateRelease(serializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(memory.ToArray())));
                        // Returns null when the server's release is not newer than CurrentVersion.
                        return IsNewer(release) ? release : null;
                    }
                }
            }
        }
        /// <summary>
        /// Putting the version and hash in the name means a cached file for a different release
        /// never matches this path.
        /// </summary>
        private static string Target(UpdateRelease release) {
            return Path.Combine(CacheFolder, "QuaratraSetup-" + release.version + "-" + release.sha256 + ".exe");
        }
        private static void CheckRegularFile(string file) {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Файл обновления не должен быть ссылкой.");
        }
        /// <summary>
        /// Size is compared first so a wrong-length file is rejected without hashing; the position
        /// is reset because callers may pass a stream that was just written. The release must
        /// already be validated, or an upper-case hash would never match.
        /// </summary>
        internal static bool StreamMatches(Stream stream, UpdateRelease release) {
            if (stream.Length != release.size) return false;
            stream.Position = 0;
            using (var hash = SHA256.Create()) {
                string value = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                return string.Equals(value, release.sha256, StringComparison.Ordinal);
            }
        }
        public static async Task<PreparedUpdate> DownloadAsync(UpdateRelease manifest, IProgress<int> progress, CancellationToken cancellationToken) {
            var release = ValidateRelease(manifest);
            if (!IsNewer(release)) throw new ArgumentException("Уже установлена актуальная версия Потока.");
            // Prepares the cache folder before any file in it is read or created.
            LocalStore.SecureDirectory(CacheFolder, false);
            string target = Target(release);
            // A cached file with the right size and hash is returned at once; a mismatching one is
            // left and overwritten after the new download.
            if (File.Exists(target)) {
                CheckRegularFile(target);
                using (var existing = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                    if (StreamMatches(existing, release)) {
                        if (progress != null) progress.Report(100);
                        return new PreparedUpdate(target, release);
                    }
            }
            // A random name with CreateNew below keeps concurrent downloads apart and fails
            // instead of reusing an existing file.
            string partial = Path.Combine(CacheFolder, Guid.NewGuid().ToString("N") + ".partial");
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (var client = Client()) {
                    timeout.CancelAfter(TimeSpan.FromMinutes(5));
                    using (var message = await ControlHttp.GetAsync(release.url, timeout.Token, 0, false).ConfigureAwait(false)) {
                        message.EnsureSuccessStatusCode();
                        if (message.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Обновление временно недоступно.");
                        long? length = message.Content.Headers.ContentLength;
                        // A declared length that differs from the manifest stops the download
                        // before anything is written.
                        if (length.HasValue && length.Value != release.size) throw new IOException("Размер обновления изменился. Проверьте обновления ещё раз.");
                        using (var source = await message.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var destination = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, true)) {
                            long total = 0;
                            int last = -1, read;
                            var buffer = new byte[64 * 1024];
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                                total += read;
                                if (total > release.size) throw new IOException("Получен неожиданный размер обновления.");
                                await destination.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
                                // Integer percent of bytes so far, e.g. 1000 of 2000 bytes gives
                                // 50; last starts at -1 so the first value is always reported, and
                                // repeats are skipped.
                                int percent = (int)(total * 100 / release.size);
                                if (progress != null && percent != last) { progress.Report(percent); last = percent; }
                            }
                            await destination.FlushAsync(timeout.Token).ConfigureAwait(false);
                            timeout.Token.ThrowIfCancellationRequested();
                            // Hashes the same handle the data was written through, which is why
                            // the stream is opened ReadWrite.
                            if (!StreamMatches(destination, release)) throw new IOException("Проверка обновления не пройдена. Файл не будет установлен; попробуйте загрузить его снова.");
                        }
                    }
                }
                // Checked once more so a cancel that arrives after verification still leaves
                // target untouched.
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(target)) {
                    CheckRegularFile(target);
                    // Replace swaps the verified file over an existing target without keeping a
                    // backup.
                    File.Replace(partial, target, null);
                } else File.Move(partial, target);
                if (progress != null) progress.Report(100);
                return new PreparedUpdate(target, release);
            } finally {
                // After a successful Move or Replace the partial file is gone, so this only
                // removes leftovers from failed or cancelled downloads.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        public static void LaunchInstaller(PreparedUpdate update) {
            if (update == null) throw new ArgumentException("Сначала скачайте обновление.");
            var release = ValidateRelease(update.Release);
            // The path must be exactly the cache name for this release, compared ignoring case, so
            // a PreparedUpdate pointing anywhere else is refused.
            if (!IsNewer(release) || !string.Equals(update.FilePath, Target(release), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Некорректный файл обновления.");
            LocalStore.SecureDirectory(CacheFolder, false);
            CheckRegularFile(update.FilePath);
            // The hash check and Process.Start happen while this read handle is open;
            // FileShare.Read keeps other writers out between the check and the start.
            using (var file = new FileStream(update.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (!StreamMatches(file, release)) throw new IOException("Файл обновления изменён. Загрузите его снова.");
                Process.Start(new ProcessStartInfo { FileName = update.FilePath, WorkingDirectory = CacheFolder, UseShellExecute = true });
            }
        }
    }
}
