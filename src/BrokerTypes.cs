using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Quaratra
{
    /// <summary>
    /// One control frame from the desktop client to the broker. ToJson writes the canonical version
    /// 1 object; Parse accepts only that shape: a known command, exact JSON types, a GUID device id,
    /// tokens without line breaks and no other fields.
    /// </summary>
    internal sealed class BrokerRequest
    {
        static readonly string[] Commands = { "hello", "status", "connect", "disconnect", "clear" };
        static readonly string[] Fields = { "version", "command", "deviceId", "deviceToken", "accountToken", "adFilter" };
        internal string Command, DeviceId, DeviceToken, AccountToken;
        internal bool AdFilter;

        internal string ToJson()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "version", 1 }, { "command", Command }, { "deviceId", DeviceId },
                { "deviceToken", DeviceToken }, { "accountToken", AccountToken }, { "adFilter", AdFilter } });
        }

        internal static BrokerRequest Parse(string json)
        {
            IDictionary<string, object> map = BrokerRequest.Object(json, Fields);
            object version, command, ads;
            if (!map.TryGetValue("version", out version) || !(version is int) || (int)version != 1
                || !map.TryGetValue("command", out command) || !Commands.Contains(command as string))
                throw new BrokerException("protocol");
            BrokerRequest request = new BrokerRequest {
                Command = (string)command, DeviceId = BrokerRequest.Text(map, "deviceId"),
                DeviceToken = BrokerRequest.Text(map, "deviceToken"), AccountToken = BrokerRequest.Text(map, "accountToken") };
            if (map.TryGetValue("adFilter", out ads) && !(ads is bool)) throw new BrokerException("protocol");
            request.AdFilter = ads is bool && (bool)ads;
            Guid id;
            // Only connect carries a device and its tokens; the other commands may leave them out.
            if (request.Command == "connect" && (!Guid.TryParseExact(request.DeviceId ?? "", "D", out id)
                || !Token(request.DeviceToken) || !Token(request.AccountToken)))
                throw new BrokerException("protocol");
            return request;
        }

        static bool Token(string token) { return !string.IsNullOrEmpty(token) && token.IndexOfAny(new[] { '\r', '\n' }) < 0; }

        internal void ForgetTokens() { DeviceToken = null; AccountToken = null; }

        /// <summary>
        /// A JSON object whose fields are all among the known ones.
        /// </summary>
        internal static IDictionary<string, object> Object(string json, string[] fields)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 };
            IDictionary<string, object> map = serializer.DeserializeObject(json) as IDictionary<string, object>;
            if (map == null || map.Keys.Any(key => !fields.Contains(key))) throw new BrokerException("protocol");
            return map;
        }

        internal static string Text(IDictionary<string, object> map, string key)
        {
            object value;
            if (!map.TryGetValue(key, out value) || value == null) return null;
            if (!(value is string)) throw new BrokerException("protocol");
            return (string)value;
        }
    }

    /// <summary>
    /// The broker's reply. The lower-case public fields are the JSON fields; ClientGeneration is the
    /// client's own stamp and is never serialized.
    /// </summary>
    internal sealed class BrokerStatus
    {
        static readonly string[] Fields = { "ready", "active", "owned", "starting", "connected", "error", "diagnostic" };
        public bool ready, active, owned, starting, connected;
        public string error, diagnostic;
        internal int ClientGeneration { get; set; }
        /// <summary>
        /// The tunnel is in use by another Windows account or logon session.
        /// </summary>
        internal bool OtherUser { get { return active && !owned && error == "busy"; } }

        internal static BrokerStatus Parse(string json)
        {
            IDictionary<string, object> map = BrokerRequest.Object(json, Fields);
            Func<string, bool> flag = delegate (string key) {
                object value;
                if (!map.TryGetValue(key, out value) || !(value is bool)) throw new BrokerException("protocol");
                return (bool)value;
            };
            BrokerStatus status = new BrokerStatus {
                ready = flag("ready"), active = flag("active"), owned = flag("owned"), starting = flag("starting"),
                connected = flag("connected"), error = BrokerRequest.Text(map, "error"), diagnostic = BrokerRequest.Text(map, "diagnostic") };
            // Only the owner's own connection can be reported as connected.
            if (status.connected && !status.owned) throw new BrokerException("protocol");
            return status;
        }
    }

    /// <summary>
    /// The Windows caller behind one pipe channel, as the operating system reports it.
    /// </summary>
    internal sealed class BrokerActor
    {
        internal string Sid;
        internal int SessionId, ProcessId;
        internal Guid ChannelId;

        /// <summary>
        /// The same account in the same logon session; the channel may differ.
        /// </summary>
        internal bool SameUser(BrokerActor other) { return other != null && Sid == other.Sid && SessionId == other.SessionId; }
    }

    /// <summary>
    /// Where the installer puts the program that the broker service runs.
    /// </summary>
    internal static class BrokerContract
    {
        internal static string InstallFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuaratraVPN"); } }
        internal static string Executable { get { return Path.Combine(InstallFolder, "Quaratra.exe"); } }
    }

    /// <summary>
    /// The user text for each broker error code.
    /// </summary>
    internal static class BrokerError
    {
        internal static string Message(string code)
        {
            switch (code)
            {
                case "account": return "Вход в аккаунт не подтверждён или аккаунт заблокирован. Войдите в аккаунт ещё раз.";
                case "device": return "Это устройство не привязано к вашему аккаунту. Добавьте его в аккаунте заново.";
                case "expired": return "Доступ к VPN закончился. Продлите подписку в аккаунте.";
                case "network": return "Не удалось связаться с сервером. Проверьте подключение к интернету и повторите попытку.";
                case "cancelled": return "Подключение отменено.";
                case "busy": return "VPN уже используется или ещё переключается. Подождите и повторите попытку.";
                case "cleanup": return "Прошлое подключение не удалось остановить полностью. Нажмите «Отключить» и повторите попытку.";
                case "denied": return "Подключение включено в другой учётной записи Windows; отсюда его не остановить.";
                case "unavailable": return "Служба подключения VPN не отвечает. Перезапустите компьютер или переустановите Поток.";
                case "not-installed": return "Служба подключения VPN не установлена. Переустановите Поток.";
                case "untrusted-service": return "Служба подключения VPN не прошла проверку. Переустановите Поток.";
                case "protocol": return "Служба подключения VPN ответила некорректно. Обновите Поток.";
                default: return "Не удалось подключить VPN. Повторите попытку.";
            }
        }
    }
}
