/*
 * Checks server-supplied or stored access data and throws ArgumentException with a user-facing
 * message at the first violation. Config then renders a checked profile as WireGuard configuration
 * text. LocalStore calls ServerUrl, Key and Tunnel when loading, and Config calls Key and Tunnel
 * again before building text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Quaratra
{
    public static class Validation
    {
        public static string ServerUrl(string value)
        {
            Uri address;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out address)
                || address.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(address.UserInfo)
                || !string.IsNullOrEmpty(address.Query)
                || !string.IsNullOrEmpty(address.Fragment)
                || address.AbsolutePath != "/")
            {
                throw new ArgumentException(
                    "Укажите HTTPS-адрес сервера без пути, например https://vpn.example.ru");
            }
            return address.GetLeftPart(UriPartial.Authority);
        }

        public static void Key(string key)
        {
            byte[] bytes;
            // A null key decodes as empty, so the check below rejects it with the same message as
            // malformed base64.
            try { bytes = Convert.FromBase64String(key ?? ""); }
            catch { throw new ArgumentException("Некорректный ключ WireGuard."); }
            // 43 base64 characters plus one "=" is exactly 32 bytes; a key of all zero bytes is
            // refused.
            if (key == null || key.Length != 44
                || !Regex.IsMatch(key, "^[A-Za-z0-9+/]{43}=$")
                || bytes.Length != 32 || bytes.All(b => b == 0))
            {
                throw new ArgumentException("Некорректный ключ WireGuard.");
            }
        }

        public static void Tunnel(TunnelSettings t)
        {
            if (t == null) throw new ArgumentException("Сервер не прислал настройки VPN.");
            Key(t.serverPublicKey);
            // One to four tunnel addresses, each a single host: IPv4 with /32 or IPv6 with /128.
            if (t.addresses == null || t.addresses.Length < 1 || t.addresses.Length > 4
                || !t.addresses.All(IsAddress))
                throw new ArgumentException("Некорректные адреса туннеля.");
            if (t.dns == null || t.dns.Length < 1 || t.dns.Length > 4 || !t.dns.All(IsIp))
                throw new ArgumentException("Некорректные DNS-серверы.");
            // Exactly the two full-route entries in either order, so Config can write AllowedIPs
            // literally.
            if (t.allowedIps == null || t.allowedIps.Length != 2
                || !t.allowedIps.Contains("0.0.0.0/0") || !t.allowedIps.Contains("::/0"))
                throw new ArgumentException("Полный режим должен включать IPv4 и IPv6.");
            if (t.mtu < 1280 || t.mtu > 1420) throw new ArgumentException("Некорректный MTU.");
            Uri endpoint;
            if (string.IsNullOrEmpty(t.endpoint) || t.endpoint.Length > 260
                || !Regex.IsMatch(t.endpoint, "^(?:[A-Za-z0-9.-]+|\\[[A-Fa-f0-9:]+\\]):[0-9]{1,5}$")
                || !Uri.TryCreate("udp://" + t.endpoint, UriKind.Absolute, out endpoint)
                || endpoint.Port < 1 || endpoint.Port > 65535)
                throw new ArgumentException("Некорректный адрес VPN-сервера.");
        }

        static bool IsAddress(string value)
        {
            if (value == null) return false;
            string[] parts = value.Split('/');
            IPAddress address;
            return parts.Length == 2 && IPAddress.TryParse(parts[0], out address)
                && ((address.AddressFamily == AddressFamily.InterNetwork && parts[1] == "32")
                 || (address.AddressFamily == AddressFamily.InterNetworkV6 && parts[1] == "128"));
        }

        static bool IsIp(string value)
        {
            IPAddress ip;
            return value != null && IPAddress.TryParse(value, out ip);
        }

        /// <summary>
        /// Validates again before output, so a profile changed since loading throws instead of
        /// yielding config text.
        /// </summary>
        public static string Config(DeviceProfile profile)
        {
            Key(profile.PrivateKey);
            Tunnel(profile.Tunnel);
            var t = profile.Tunnel;
            return "[Interface]\nPrivateKey = " + profile.PrivateKey
                + "\nAddress = " + string.Join(", ", t.addresses)
                + "\nDNS = " + string.Join(", ", t.dns)
                + "\nMTU = " + t.mtu
                + "\n\n[Peer]\nPublicKey = " + t.serverPublicKey
                + "\nEndpoint = " + t.endpoint
                + "\nAllowedIPs = 0.0.0.0/0, ::/0\nPersistentKeepalive = 25\n";
        }
    }
}
