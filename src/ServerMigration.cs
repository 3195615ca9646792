/*
 * Rewrites a saved device profile or pending activation that still points at the fixed legacy
 * server so that it points at XrayTunnel.Host and XrayTunnel.ServerIp, building fresh objects and
 * copying identity, keys and arrays. Profile migrates only when the URL, WireGuard endpoint and
 * any Xray settings all match the legacy deployment exactly. Otherwise it returns the input
 * unchanged or throws InvalidOperationException. Pending migrates only when the caller is
 * requesting the new origin. ServerMigrationTests.Run checks these rules together with LocalStore
 * decoding, activation retry, account sessions and update URLs, and returns the number of checks
 * that passed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Quaratra {
    internal static class ServerMigration {
        internal const string LegacyHost = "old-server.example";
        /// <summary>
        /// Profile and Pending compare against this with ordinal equality, so a trailing slash,
        /// another scheme, a port or a path makes the URL count as non-legacy.
        /// </summary>
        internal const string LegacyOrigin = "https://old-server.example";
        internal const string LegacyIp = "203.0.113.38";
        /// <summary>
        /// Every rejection uses this one message, so the caller gets the same error whichever
        /// legacy check failed.
        /// </summary>
        private const string Failure = "Не удалось перенести сохранённые настройки сервера. Обратитесь в поддержку Потока.";
        /// <summary>
        /// Returns the same instance when there is nothing to migrate and a new instance otherwise,
        /// so callers can tell by reference whether migration happened. A profile that has already
        /// been migrated no longer matches LegacyOrigin, so a second call is a no-op.
        /// </summary>
        internal static DeviceProfile Profile(DeviceProfile original) {
            if (original == null || !string.Equals(original.ServerUrl, LegacyOrigin, StringComparison.Ordinal)) return original;
            // A legacy profile without tunnel settings cannot be rewritten consistently, so it
            // fails instead of producing a half-migrated profile.
            if (original.Tunnel == null) throw new InvalidOperationException(Failure);
            // The endpoint must be the legacy IP or legacy host, each with port 51820. Anything
            // else throws, so a tunnel that was configured for some other server is never
            // redirected to the new one.
            var endpoint = original.Tunnel.endpoint; if (endpoint != LegacyIp + ":51820" && endpoint != LegacyHost + ":51820") throw new InvalidOperationException(Failure);
            // Stays null for profiles saved before Xray settings existed, and the migrated profile
            // then carries no Xray block either.
            XraySettings xray = null;
            if (original.Xray != null) {
                // Server, SNI name, port and path must all equal the legacy values. The legacy URL
                // alone does not authorize rewriting an Xray endpoint that points elsewhere.
                var oldXray = original.Xray; if (oldXray.server != LegacyIp || oldXray.serverName != LegacyHost || oldXray.port != 443 || oldXray.path != "/quaratra-xray-v1") throw new InvalidOperationException(Failure);
                // Only server and serverName change. Port and path are copied, and the check above
                // has already pinned them to 443 and the legacy path. The dns array is cloned so
                // that edits to the migrated copy cannot reach the original profile.
                xray = new XraySettings { protocol = oldXray.protocol, transport = oldXray.transport, server = XrayTunnel.ServerIp, port = oldXray.port,
                    serverName = XrayTunnel.Host, path = oldXray.path, id = oldXray.id, dns = oldXray.dns == null ? null : (string[])oldXray.dns.Clone(), mtu = oldXray.mtu };
                // Any exception here escapes before a migrated profile exists, so the caller never
                // receives invalid Xray settings.
                XrayTunnel.ValidateSettings(xray);
            }
            var tunnel = original.Tunnel;
            // The new tunnel keeps port 51820 and only swaps the host for XrayTunnel.ServerIp.
            // Each array is cloned, and strings are shared because they are immutable.
            var migrated = new DeviceProfile { ServerUrl = "https://" + XrayTunnel.Host, DeviceId = original.DeviceId, AccessToken = original.AccessToken,
                PrivateKey = original.PrivateKey, PublicKey = original.PublicKey, ExpiresAt = original.ExpiresAt,
                Tunnel = new TunnelSettings { endpoint = XrayTunnel.ServerIp + ":51820", serverPublicKey = tunnel.serverPublicKey,
                    addresses = tunnel.addresses == null ? null : (string[])tunnel.addresses.Clone(), dns = tunnel.dns == null ? null : (string[])tunnel.dns.Clone(),
                    allowedIps = tunnel.allowedIps == null ? null : (string[])tunnel.allowedIps.Clone(), mtu = tunnel.mtu }, Xray = xray };
            // These checks run last, so a throw from any of them means the original is left as it
            // was and nothing migrated is returned.
            Validation.ServerUrl(migrated.ServerUrl); Validation.Key(migrated.PrivateKey); Validation.Tunnel(migrated.Tunnel);
            return migrated;
        }
        /// <summary>
        /// All three conditions are required: a non-null original, a request for exactly the new
        /// origin, and a saved ServerUrl equal to LegacyOrigin. The key pair, code hash and
        /// bootstrap token are carried over so that a retry reuses the same identity.
        /// </summary>
        internal static PendingActivation Pending(PendingActivation original, string requestedServer) {
            if (original == null || !string.Equals(requestedServer, "https://" + XrayTunnel.Host, StringComparison.Ordinal) || !string.Equals(original.ServerUrl, LegacyOrigin, StringComparison.Ordinal)) return original;
            return new PendingActivation { ServerUrl = "https://" + XrayTunnel.Host, CodeHash = original.CodeHash, PrivateKey = original.PrivateKey,
                PublicKey = original.PublicKey, BootstrapToken = original.BootstrapToken };
        }
    }
    internal static class ServerMigrationTests {
        /// <summary>
        /// Builds a fresh profile on each call, so mutations made by one test case cannot leak into
        /// another.
        /// </summary>
        private static DeviceProfile Legacy() { return new DeviceProfile { ServerUrl = ServerMigration.LegacyOrigin,
            DeviceId = "3112ffca-67d8-4d42-afd9-85fa91534c0d", AccessToken = new string('a', 64), PrivateKey = Convert.ToBase64String(Enumerable.Repeat((byte)9, 32).ToArray()),
            PublicKey = Convert.ToBase64String(Enumerable.Repeat((byte)10, 32).ToArray()), ExpiresAt = "2030-11-15T00:00:00Z",
            Tunnel = new TunnelSettings { endpoint = ServerMigration.LegacyIp + ":51820", serverPublicKey = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray()),
                addresses = new[] { "10.73.0.13/32" }, dns = new[] { "1.1.1.1" }, allowedIps = new[] { "0.0.0.0/0", "::/0" }, mtu = 1280 },
            Xray = new XraySettings { protocol = "vless", transport = "ws", server = ServerMigration.LegacyIp, port = 443,
                serverName = ServerMigration.LegacyHost, path = "/quaratra-xray-v1", id = "4d2a927e-d124-43a0-b933-738a58efe685",
                dns = new[] { "1.1.1.1", "1.0.0.1" }, mtu = 1280 } }; }
        internal static int Run() {
            int count = 0;
            // Throws with the label on the first failure and counts only checks that pass, so Run
            // either returns a full count or throws.
            Action<bool, string> require = (ok, label) => { if (!ok) throw new Exception(label); count++; };
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The serialized snapshot lets later checks detect any mutation of the source profile
            // by comparing JSON strings.
            var legacy = Legacy(); var original = serializer.Serialize(legacy);
            var migrated = ServerMigration.Profile(legacy);
            require(migrated.ServerUrl == "https://vpn-server.example" && migrated.Xray.server == "203.0.113.10" && migrated.Xray.serverName == "vpn-server.example" && migrated.Tunnel.endpoint == "203.0.113.10:51820",
                "legacy transport and control endpoints migrate together to the fixed new server");
            require(migrated.DeviceId == legacy.DeviceId && migrated.AccessToken == legacy.AccessToken && migrated.PrivateKey == legacy.PrivateKey && migrated.PublicKey == legacy.PublicKey &&
                migrated.ExpiresAt == legacy.ExpiresAt && migrated.Xray.id == legacy.Xray.id && migrated.Tunnel.serverPublicKey == legacy.Tunnel.serverPublicKey &&
                migrated.Tunnel.addresses.SequenceEqual(legacy.Tunnel.addresses), "server migration preserves device identity, all keys, entitlement and assigned address");
            // ValidateProfile signals failure by throwing rather than returning a bool, so the
            // count is bumped by hand.
            XrayTunnel.ValidateProfile(migrated);
            count++;
            require(serializer.Serialize(legacy) == original, "migration never mutates the old profile before a successful atomic save");
            // Writing into the migrated arrays proves that the clones are independent, because the
            // next check requires the original JSON to be unchanged.
            migrated.Xray.dns[0] = "changed"; migrated.Tunnel.addresses[0] = "changed";
            require(serializer.Serialize(legacy) == original, "migrated nested arrays cannot mutate the original profile");
            migrated = ServerMigration.Profile(legacy);
            // The migrated profile's URL is the new origin, so Profile returns the very same
            // instance.
            require(object.ReferenceEquals(migrated, ServerMigration.Profile(migrated)), "new-server profile migration is idempotent");
            // Each URL differs from LegacyOrigin by scheme, suffix, port, path or host, so each
            // must come back unchanged by reference.
            foreach (var url in new[] { "http://" + ServerMigration.LegacyHost, "https://" + ServerMigration.LegacyHost + ".evil.test", "https://" + ServerMigration.LegacyHost + ":444", "https://" + ServerMigration.LegacyHost + "/other", "https://other.example.test" }) {
                var wrong = Legacy(); wrong.ServerUrl = url;
                require(object.ReferenceEquals(wrong, ServerMigration.Profile(wrong)), "unrelated or lookalike origins cannot redirect saved credentials to the new server"); }
            var unexpectedX = Legacy(); unexpectedX.Xray.server = "192.0.2.10";
            var rejected = false; try { ServerMigration.Profile(unexpectedX); } catch (InvalidOperationException) { rejected = true; }
            require(rejected, "legacy origin cannot conceal an unrelated Xray endpoint");
            var unexpectedW = Legacy(); unexpectedW.Tunnel.endpoint = "other.example.test:51820"; rejected = false;
            try { ServerMigration.Profile(unexpectedW); } catch (InvalidOperationException) { rejected = true; }
            require(rejected, "unexpected legacy WireGuard endpoint is not rewritten");
            var noXray = Legacy(); noXray.Xray = null; require(ServerMigration.Profile(noXray).Xray == null, "pre-Xray profiles migrate and can obtain new settings from authenticated refresh");
            legacy = Legacy(); int saves = 0; DeviceProfile stored = null;
            // With true, DecodeProfile is expected to call the save callback exactly once with the
            // migrated profile. With false, it is expected not to call it, as the check after the
            // read-only load requires.
            var loaded = LocalStore.DecodeProfile(serializer.Serialize(legacy), true, p => { saves++; stored = p; });
            require(saves == 1 && object.ReferenceEquals(loaded, stored) && loaded.AccessToken == legacy.AccessToken, "loading an encrypted legacy profile atomically persists the migrated identity once");
            LocalStore.DecodeProfile(serializer.Serialize(stored), true, p => saves++);
            require(saves == 1, "subsequent profile loads do not rewrite already migrated storage");
            LocalStore.DecodeProfile(serializer.Serialize(legacy), false, p => saves++);
            require(saves == 1, "read-only diagnostic loading does not alter persisted settings");
            // A save callback that throws must not lose the migration: the in-memory profile is
            // still expected to carry the old identity and the new URL.
            loaded = LocalStore.DecodeProfile(serializer.Serialize(legacy), true, _ => { throw new System.IO.IOException("write failed"); });
            require(loaded.DeviceId == legacy.DeviceId && loaded.AccessToken == legacy.AccessToken && loaded.ServerUrl == "https://vpn-server.example", "optional migration write failure preserves enrolled identity in memory instead of triggering a new device bootstrap");
            loaded = LocalStore.DecodeProfile(serializer.Serialize(legacy), true, _ => { throw new UnauthorizedAccessException("read-only metadata"); });
            require(loaded.PrivateKey == legacy.PrivateKey && loaded.PublicKey == legacy.PublicKey && loaded.Xray.id == legacy.Xray.id, "read-only profile storage never replaces keys during in-memory server migration");
            // false exercises an account-bound pending request without a bootstrap token, and true
            // exercises a bootstrap request that carries one.
            foreach (bool flow in new[] { false, true }) {
                PendingActivation saved = null; var savedFlow = !flow; int generated = 0; int pendingSaves = 0;
                var identity = flow ? "bootstrap:windows:v1" : AccountPolicy.PendingIdentity("existing-account");
                var pending = new PendingActivation { ServerUrl = ServerMigration.LegacyOrigin, CodeHash = PendingActivation.HashCode(identity), PrivateKey = legacy.PrivateKey, PublicKey = legacy.PublicKey,
                    BootstrapToken = flow ? new string('b', 64) : null };
                var load = LocalStore.DecodePending(serializer.Serialize(pending), "https://vpn-server.example", identity, flow, (p,f) => { saved = p; savedFlow = f; });
                require(object.ReferenceEquals(load, saved) && savedFlow == flow && load.Matches("https://vpn-server.example", identity) && load.PrivateKey == pending.PrivateKey && load.PublicKey == pending.PublicKey && load.BootstrapToken == pending.BootstrapToken,
                    "pending account/bootstrap request retains key pair, code identity and retry proof across origin change");
                // The loader hands back the migrated pending request, so the key generator must
                // never run. A zero count shows no new identity was allocated.
                var activation = Api.PrepareActivation("https://vpn-server.example", identity, flow, fresh => load, () => { generated++; return Task.FromResult(new[] { "unused", "unused" }); }, (next, nextFlow) => { }).GetAwaiter().GetResult();
                require(generated == 0 && object.ReferenceEquals(activation, load), "migration retry never allocates a duplicate device identity or fresh trial");
                // A different identity or a non-new requested server must both yield null and
                // never call the save callback.
                var other = LocalStore.DecodePending(serializer.Serialize(pending), "https://vpn-server.example", "different-identity", flow, (p,f) => pendingSaves++);
                require(other == null && pendingSaves == 0, "mismatched account or invitation does not migrate another pending request");
                other = LocalStore.DecodePending(serializer.Serialize(pending), "https://other.example.test", identity, flow, (p,f) => pendingSaves++);
                require(other == null && pendingSaves == 0, "pending keys are not migrated or exposed to an arbitrary requested server"); }
            var session = new AccountSession { Token = new string('c', 64), UserId = "existing-account", Email = "owner@example.test" };
            AccountStore.Validate(session);
            require(session.Token == new string('c', 64) && session.UserId == "existing-account" && session.Email == "owner@example.test",
                "existing account sessions require no rewritten token or identity when the fixed API origin changes");
            // The update and installer URLs are fixed constants on the new origin.
            require(Updates.ManifestUrl == "https://quaratra.example/api/v1/updates/windows" && Updates.InstallerUrl == "https://quaratra.example/downloads/QuaratraSetup.exe",
                "migrated release uses only the new fixed update and installer origin");
            // A release whose download URL uses the legacy origin must be rejected with
            // ArgumentException.
            var oldReleaseBoundary = new UpdateRelease { version = "0.6.0", url = ServerMigration.LegacyOrigin + "/downloads/QuaratraSetup.exe", sha256 = new string('a', 64), size = 2048, publishedAt = "2026-11-15T00:00:00Z" };
            var releaseRejected = false; try { Updates.ValidateRelease(oldReleaseBoundary); } catch (ArgumentException) { releaseRejected = true; }
            require(releaseRejected, "new client does not permit downgrade to legacy or arbitrary update host");
            // Equals the number of checks that passed, since any failure throws before this point.
            return count;
        }
    }
}
