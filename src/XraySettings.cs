/*
 * Plain mutable holder for a profile's transport settings; nothing here checks any value, so
 * callers must validate them.
 */
namespace Quaratra {
public sealed class XraySettings {
    public string protocol { get; set; }
    public string transport { get; set; }
    public string server { get; set; }
    public int port { get; set; }
    public string serverName { get; set; }
    public string path { get; set; }
    public string id { get; set; }
    public string[] dns { get; set; }
    public int mtu { get; set; }
}
}
