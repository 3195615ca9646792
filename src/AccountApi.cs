/*
 * Sends JSON requests to a fixed account API origin and turns the replies into dictionaries,
 * sessions and a device-ownership check. Request checks the path through RequestUri and adds an
 * optional bearer token and JSON payload. It reads the body under a 262144-byte cap and a deadline
 * linked to the caller's token, then parses it. A failure status becomes an
 * AccountRequestException carrying ErrorMessage's text. Text, Map and Flag read fields without
 * throwing on a null dictionary or a missing key, and Session and OwnsDevice build on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
  public static class AccountApi {
    internal const string Origin = "https://quaratra.example";
    internal const string InvalidLoginMessage = "Неверный пароль или адрес почты. Проверьте данные или восстановите пароль.";
    /// <summary>
    /// Paths over 512 characters or outside the pattern throw ArgumentException. The pattern allows
    /// a lowercase first segment, further segments of letters, digits, underscores or hyphens, and
    /// a query of lowercase names with numeric values. For example, "devices/x1?limit=10" passes,
    /// while "Login" or anything containing a dot fails.
    /// </summary>
    internal static Uri RequestUri(string path) {
      if (path == null || path.Length > 512
        || !Regex.IsMatch(path, @"\A[a-z][a-z0-9-]*(?:/[A-Za-z0-9_-]+)*(?:\?[a-z]+=[0-9]+(?:&[a-z]+=[0-9]+)*)?\z"))
        throw new ArgumentException("Некорректный адрес запроса аккаунта.");
      return new Uri(Origin + "/api/v1/account/" + path, UriKind.Absolute);
    }
    /// <summary>
    /// A 401 from a POST to login always yields the fixed invalid-login text, whatever the server
    /// said. Otherwise, blank server text falls back to a generic message and longer text is cut to
    /// its first 300 characters.
    /// </summary>
    internal static string ErrorMessage(string path, string method, int status, string message) {
      if (path == "login" && method == "POST" && status == 401) return InvalidLoginMessage;
      return string.IsNullOrWhiteSpace(message) ? "Не удалось выполнить запрос аккаунта." : message.Substring(0, Math.Min(300, message.Length));
    }
    public static string Text(IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
    public static IDictionary<string, object> Map(IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) ? value as IDictionary<string, object> : null; }
    /// <summary>
    /// Only a real boolean true counts; a string "true" gives false.
    /// </summary>
    public static bool Flag(IDictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value; }
    public static async Task<IDictionary<string, object>> Request(string path, string method, object payload = null, string token = null, int timeoutSeconds = 25, CancellationToken cancellation = default(CancellationToken)) {
      using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
      using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false })
      using (HttpClient http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
      using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), RequestUri(path))) {
        // Linking the cancellation to this deadline makes the same timeout also bound the body
        // reads below, which pass deadline.Token.
        deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (payload != null) request.Content = new StringContent(new JavaScriptSerializer().Serialize(payload), Encoding.UTF8, "application/json");
        using (HttpResponseMessage response = await ControlHttp.SendAsync(request, deadline.Token, 262144, true)) {
          // This rejects early when the declared length is too large, but the loop still enforces
          // the cap because the length may be absent.
          if (response.Content.Headers.ContentLength > 262144) throw new InvalidOperationException("Ответ сервера слишком большой.");
          string text;
          using (Stream body = await response.Content.ReadAsStreamAsync()) using (MemoryStream bytes = new MemoryStream()) {
            byte[] buffer = new byte[4096];
            int count;
            while ((count = await body.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0) {
              // For example, 258048 buffered bytes plus a 4096-byte chunk is exactly 262144 and is
              // allowed; one more byte throws.
              if (bytes.Length + count > 262144) throw new InvalidOperationException("Ответ сервера слишком большой.");
              bytes.Write(buffer, 0, count);
            }
            text = Encoding.UTF8.GetString(bytes.ToArray());
          }
          IDictionary<string, object> data;
          // Parsing comes before the status check so that an error reply's "error" field can feed
          // the message. JSON that is not an object leaves data null, which only the success path
          // rejects.
          try { data = new JavaScriptSerializer().DeserializeObject(text) as IDictionary<string, object>; }
          catch { throw new InvalidOperationException("Сервер вернул некорректный ответ."); }
          if (!response.IsSuccessStatusCode) throw new AccountRequestException((int)response.StatusCode, ErrorMessage(path, method, (int)response.StatusCode, Text(data, "error")));
          if (data == null) throw new InvalidOperationException("Сервер вернул некорректный ответ.");
          return data;
        }
      }
    }
    public static AccountSession Session(IDictionary<string, object> response) {
      IDictionary<string, object> user = Map(response, "user");
      // Missing fields become empty strings, and AccountStore.Validate sees the session before it
      // is returned.
      AccountSession session = new AccountSession { Token = Text(response, "accessToken"), UserId = Text(user, "id"), Email = Text(user, "email") };
      AccountStore.Validate(session);
      return session;
    }
    public static bool OwnsDevice(IDictionary<string, object> response, DeviceProfile profile) {
      if (profile == null || profile.ServerUrl != "https://" + XrayTunnel.Host) return false;
      object devices;
      if (!response.TryGetValue("devices", out devices)) return false;
      System.Collections.IEnumerable list = devices as System.Collections.IEnumerable;
      if (list == null) return false;
      foreach (object item in list) {
        IDictionary<string, object> device = item as IDictionary<string, object>; object revoked;
        // A device matches only if it has the profile's id, kind "device", platform "windows", and
        // an explicit boolean revoked of false. A missing revoked field does not match.
        if (device != null && Text(device, "id") == profile.DeviceId && Text(device, "kind") == "device" && Text(device, "platform") == "windows" && device.TryGetValue("revoked", out revoked) && revoked is bool && !(bool)revoked) return true;
      }
      return false;
    }
  }
}
