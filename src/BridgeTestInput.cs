/*
 * Plain mutable holder for server address, proxy endpoint, credentials, expiry text and Xray
 * settings, with no logic or validation.
 */
namespace Quaratra
{
    public sealed class BridgeTestInput
    {
        public string serverUrl { get; set; }
        public ProxyEndpoint proxy { get; set; }
        public string username { get; set; }
        public string accessToken { get; set; }
        public string token { get; set; }
        public string expiresAt { get; set; }
        public XraySettings xray { get; set; }
        public XrayPoolSettings xrayPool { get; set; }
    }
}
