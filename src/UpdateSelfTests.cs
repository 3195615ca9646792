/*
 * Self-checks for the update path, reported through an assert callback that the caller supplies. A
 * helper builds a release that validation accepts, and each negative case takes a fresh copy and
 * changes exactly one field, so a rejection can be traced to that field. The cases cover version
 * ordering and parsing, release validation, isolation of the validated copy, and digest checking
 * of installer bytes held in memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Quaratra {
    public static class UpdateSelfTests {
        /// <summary>
        /// Baseline release whose installer URL comes from Updates itself, with a digest of 64 hex
        /// characters and a size of 2048. That size later matches the in-memory installer buffer,
        /// and the final validation case shows ValidateRelease accepts this release with version
        /// 0.6.0.
        /// </summary>
        private static UpdateRelease Release(string version) {
            return new UpdateRelease {
                version = version,
                url = Updates.InstallerUrl,
                sha256 = new string('a', 64),
                size = 2048,
                notes = "Новая версия",
                publishedAt = "2026-11-10T00:00:00Z"
            };
        }

        public static void Run(Action<bool, string> assert) {
            // Passes a case only when the action throws ArgumentException. A call that returns
            // normally is reported as false, and any other exception type escapes Run instead of
            // counting as a failed assertion.
            Action<Action, string> rejects = (action, message) => {
                bool rejected = false;
                try { action(); } catch (ArgumentException) { rejected = true; }
                assert(rejected, message);
            };
            assert(!Updates.IsNewer(Release("0.5.28")),
                   "same release must not trigger update");
            // Ordinal string comparison would put "0.10.0" before "0.5.28", so this case passes
            // only if the version parts are compared as numbers.
            assert(Updates.IsNewer(Release("0.10.0")),
                   "numeric version comparison handles minor10");
            assert(!Updates.IsNewer(Release("0.4.99")),
                   "old release must not trigger downgrade");
            rejects(() => { Updates.ParseVersion("01.2.3"); },
                    "reject ambiguous leading-zero version");
            rejects(() => { Updates.ParseVersion("0.5.1\n"); },
                    "reject version controls");
            rejects(() => { Updates.ParseVersion("0.5.1/../../x"); },
                    "reject version path injection");
            rejects(() => { Updates.ParseVersion("0.5.1.2"); },
                    "require canonical three-part release version");
            var release = Release("0.6.0");
            release.url = "https://evil.example/QuaratraSetup.exe";
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject untrusted installer host");
            release = Release("0.6.0");
            // Host and path stay untouched, so the appended query alone must cause rejection.
            release.url = Updates.InstallerUrl + "?redirect=evil";
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject installer query redirects");
            release = Release("0.6.0");
            release.url = Updates.InstallerUrl.Replace("https:", "http:");
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject cleartext update");
            release = Release("0.6.0");
            // The digest keeps its 64 valid hex characters and only gains a trailing newline.
            release.sha256 = new string('a', 64) + "\n";
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject hash controls");
            release = Release("0.6.0");
            release.size = 268435457L;
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject unbounded update size");
            release = Release("0.6.0");
            release.notes = new string('x', 2049);
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject excessive release notes");
            release = Release("0.6.0");
            release.publishedAt = "not-a-date";
            rejects(() => { Updates.ValidateRelease(release); },
                    "reject invalid publication date");
            release = Release("0.6.0");
            var validated = Updates.ValidateRelease(release);
            // Changing the input after validation must not reach the returned object, so
            // ValidateRelease has to return its own copy rather than the argument.
            release.sha256 = new string('b', 64);
            assert(validated.sha256 == new string('a', 64),
                   "validated release is isolated from caller mutations");
            // The buffer length equals the release's declared size of 2048, and one byte is set so
            // it can be altered later.
            byte[] bytes = new byte[2048];
            bytes[10] = 1;
            using (SHA256 sha = SHA256.Create()) {
                // Puts the buffer's real digest in place of the placeholder. BitConverter produces
                // uppercase pairs separated by dashes, so removing the dashes and lowercasing
                // gives 64 lowercase hex characters for the 32-byte SHA-256 result.
                validated.sha256 = BitConverter.ToString(
                    sha.ComputeHash(bytes)).Replace("-", "")
                    .ToLowerInvariant();
            }
            using (MemoryStream stream = new MemoryStream(bytes)) {
                assert(Updates.StreamMatches(stream, validated),
                       "verify complete installer hash");
            }
            // The length stays the same and only one byte changes, so only the digest comparison
            // can tell the streams apart.
            bytes[11] = 2;
            using (MemoryStream stream = new MemoryStream(bytes)) {
                assert(!Updates.StreamMatches(stream, validated),
                       "reject tampered installer");
            }
            // This stream holds 100 bytes against a declared size of 2048, which is the
            // truncated-download case.
            using (MemoryStream stream = new MemoryStream(new byte[100])) {
                assert(!Updates.StreamMatches(stream, validated),
                       "reject truncated installer");
            }
        }
    }
}
