using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Quaratra;

/// <summary>
/// Binds every VLESS and freedom outbound of a generated Xray config to one local IPv4 source
/// (sendThrough). Everything else in the config is left as it was.
/// </summary>
internal static class OutboundSourceBinding
{
    /// <summary>
    /// Only canonical dotted-quad unicast IPv4 passes: no leading zeros, shorthand, decimal or
    /// IPv6 forms, and not 0/8, loopback, link-local, multicast/reserved/broadcast or the local
    /// TUN range 172.31.253.0/30.
    /// </summary>
    internal static bool ValidSource(string value)
    {
        if (value == null || !Regex.IsMatch(value, @"\A(?:(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9][0-9]|[1-9]?[0-9])\z"))
            return false;
        string[] parts = value.Split('.');
        int a = int.Parse(parts[0]), b = int.Parse(parts[1]), c = int.Parse(parts[2]), d = int.Parse(parts[3]);
        return a != 0 && a != 127 && a < 224 && !(a == 169 && b == 254) && !(a == 172 && b == 31 && c == 253 && d < 4);
    }

    /// <summary>
    /// A null source returns the config unchanged. Errors never carry the rejected address, the
    /// raw input or an inner exception.
    /// </summary>
    internal static string Apply(string json, string sourceIpv4)
    {
        if (sourceIpv4 == null) return json;
        if (!ValidSource(sourceIpv4)) throw new InvalidOperationException("Некорректный адрес сетевого подключения.");
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        Dictionary<string, object> config;
        try { config = serializer.Deserialize<Dictionary<string, object>>(json); }
        catch (Exception) { config = null; }
        int bound = 0;
        if (config != null && config.TryGetValue("outbounds", out object outbounds) && outbounds is IEnumerable)
            foreach (object item in (IEnumerable)outbounds)
            {
                Dictionary<string, object> outbound = item as Dictionary<string, object>;
                if (outbound == null || !outbound.TryGetValue("protocol", out object protocol)) continue;
                if ((protocol as string) == "vless" || (protocol as string) == "freedom") { outbound["sendThrough"] = sourceIpv4; bound++; }
            }
        if (bound == 0) throw new InvalidOperationException("Не удалось привязать подключение к сетевому адресу.");
        return serializer.Serialize(config);
    }
}
