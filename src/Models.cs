/*
 * Defines the data passed between the server, LocalStore and Validation: tunnel settings, the
 * activation reply, the stored device profile and a pending activation. ActivationResponse records
 * which pool fields a reply set and prefers the newer HTTPS pool field. PendingActivation keeps
 * only a hash of the activation code and matches a retry against server and code.
 */
using System;

namespace Quaratra
{
    public sealed class TunnelSettings
    {
        public string[] addresses { get; set; }
        public string[] dns { get; set; }
        public string endpoint { get; set; }
        public string serverPublicKey { get; set; }
        public string[] allowedIps { get; set; }
        public int mtu { get; set; }
    }

    public sealed class ActivationResponse
    {
        /// <summary>
        /// Each supplied flag is set whenever its setter runs, even with null, so HasXrayPool and
        /// HasXrayHttpsPool tell an explicit null apart from a setter that never ran.
        /// </summary>
        XrayPoolSettings pool;
        bool poolSupplied;
        XrayHttpsPoolSettings expandedPool;
        XrayHttpsPoolSettings httpsPool;
        bool httpsPoolSupplied;
        public string deviceId { get; set; }
        public string accessToken { get; set; }
        public TunnelSettings tunnel { get; set; }
        public XraySettings xray { get; set; }
        public XrayPoolSettings xrayPool
        {
            get => pool;
            set
            {
                poolSupplied = true;
                pool = value;
            }
        }

        internal bool HasXrayPool => poolSupplied;

        /// <summary>
        /// Write-only; a value set here wins in the xrayHttpsPool getter. Example: both set, the
        /// getter returns this one; only xrayHttpsPool set, it returns that.
        /// </summary>
        public XrayHttpsPoolSettings xrayHttpsPoolV2 { set { expandedPool = value; httpsPoolSupplied = true; } }
        public XrayHttpsPoolSettings xrayHttpsPool
        {
            get => expandedPool ?? httpsPool;
            set { httpsPoolSupplied = true; httpsPool = value; }
        }

        internal bool HasXrayHttpsPool => httpsPoolSupplied;
        public string platform { get; set; }
        public string expiresAt { get; set; }
    }

    public sealed class DeviceProfile
    {
        public string ServerUrl { get; set; }
        public string DeviceId { get; set; }
        public string AccessToken { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public TunnelSettings Tunnel { get; set; }
        public XraySettings Xray { get; set; }
        public XrayPoolSettings XrayPool { get; set; }
        public XrayHttpsPoolSettings XrayHttpsPool { get; set; }
        /// <summary>
        /// Internal fields rather than public properties, so JavaScriptSerializer neither writes
        /// nor reads them.
        /// </summary>
        internal bool UseHttpsPool;
        internal bool UseCombinedPool;
        internal bool FilterAds;
        public string ExpiresAt { get; set; }
    }

    public sealed class PendingActivation
    {
        public string ServerUrl { get; set; }
        public string CodeHash { get; set; }
        public string PrivateKey { get; set; }
        public string PublicKey { get; set; }
        public string BootstrapToken { get; set; }

        public static string HashCode(string code)
        {
            // Example: "abcd-1234 " becomes "ABCD1234" before hashing; null hashes like an empty
            // string.
            string normalized = (code ?? "")
                .Replace("-", "")
                .Trim()
                .ToUpperInvariant();
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(normalized)));
        }

        /// <summary>
        /// The server must match exactly, case included, while the code is compared through its
        /// normalized hash.
        /// </summary>
        public bool Matches(string server, string code) =>
            string.Equals(ServerUrl, server, StringComparison.Ordinal)
            && CodeHash == HashCode(code);
    }
}
