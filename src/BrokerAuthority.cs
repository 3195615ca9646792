/*
 * Authorizes a broker request by combining an account lookup with a device-profile refresh, under
 * a 25-second limit linked to the caller's cancellation. Authorize reads the account using the
 * request's bearer token and checks membership and device ownership. It then refreshes the
 * profile, validates it for the tunnel, and requires a current pool lease before applying the
 * ad-filter choice. Failures surface as BrokerException codes, and Error reduces any exception to
 * one such short code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra {
  /// <summary>
  /// Holds a short code, and the message text is taken from BrokerError.Message for that code.
  /// </summary>
  internal sealed class BrokerException : Exception {
    internal readonly String Code;
    internal BrokerException(String code) : base(BrokerError.Message(code)) { Code = code; }
  }

  internal static class BrokerAuthority {
    internal static async Task<DeviceProfile> Authorize(
      BrokerRequest request, CancellationToken cancellation) {
      // Cancels when either the caller cancels or 25000 ms pass, whichever comes first.
      using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
        bounded.CancelAfter(25000);
        IDictionary<String, Object> account = await ReadAccount(request.AccountToken, bounded.Token);
        DeviceProfile profile = new DeviceProfile {
          ServerUrl = "https://" + XrayTunnel.Host,
          DeviceId = request.DeviceId,
          AccessToken = request.DeviceToken
        };
        ValidateMembership(account, profile);
        // Runs only after membership and ownership pass, so an account that does not own the
        // device never reaches the refresh.
        await Api.Refresh(profile, null, bounded.Token, delegate { });
        // Checked again after the refresh so that a limit which fired during it stops the flow
        // before tunnel validation.
        bounded.Token.ThrowIfCancellationRequested();
        XrayTunnel.ValidateProfile(profile);
        if (!new PoolAccessLease(profile, null, null).Current) throw new BrokerException("expired");
        profile.FilterAds = request.AdFilter;
        return profile;
      }
    }

    internal static void ValidateMembership(
      IDictionary<String, Object> account, DeviceProfile profile) {
      // Each failure is reported as "account": no user map, not verified, "blocked" missing,
      // non-Boolean or true, or an empty id. A malformed response is therefore treated the same as
      // a disallowed account.
      IDictionary<String, Object> user = AccountApi.Map(account, "user");
      Object blocked;
      if (user == null || !AccountApi.Flag(user, "verified")
        || !user.TryGetValue("blocked", out blocked) || !(blocked is Boolean) || (Boolean)blocked
        || String.IsNullOrEmpty(AccountApi.Text(user, "id"))) {
        throw new BrokerException("account");
      }
      if (!AccountApi.OwnsDevice(account, profile))
        throw new BrokerException("device");
    }

    private static async Task<IDictionary<String, Object>> ReadAccount(
      String token, CancellationToken cancellation) {
      using (HttpClientHandler handler = new HttpClientHandler()) {
        // Redirects are not followed, so a 3xx response is not a success status and ends up as
        // "network".
        handler.UseProxy = false; handler.UseCookies = false; handler.AllowAutoRedirect = false;
        using (HttpClient client = new HttpClient(handler)) {
          client.Timeout = TimeSpan.FromSeconds(20);
          using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get,
            AccountApi.RequestUri("me"))) {
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
              "Bearer", token);
            using (HttpResponseMessage response = await ControlHttp.SendAsync(
              message, cancellation, 262144, true)) {
              // 401 and 403 mean the token or account was refused; any other non-success status is
              // treated as a network failure.
              if (response.StatusCode == HttpStatusCode.Unauthorized
                || response.StatusCode == HttpStatusCode.Forbidden)
                throw new BrokerException("account");
              if (!response.IsSuccessStatusCode) throw new BrokerException("network");
              using (Stream stream = await response.Content.ReadAsStreamAsync()) {
                Byte[] buffer = new Byte[4096]; Int32 size;
                using (MemoryStream data = new MemoryStream()) {
                  while ((size = await TransportProbe.Bounded(
                    stream.ReadAsync(buffer, 0, buffer.Length, cancellation), cancellation)) > 0) {
                    // Caps the body at 262144 bytes. For example, 260000 buffered plus a 4096-byte
                    // read gives 264096, which is rejected before writing.
                    if (data.Length + size > 262144L) throw new BrokerException("account");
                    data.Write(buffer, 0, size);
                  }
                  JavaScriptSerializer serializer = new JavaScriptSerializer();
                  serializer.MaxJsonLength = 262144;
                  serializer.RecursionLimit = 24;
                  // Returns null when the top-level JSON is not an object.
                  return serializer.DeserializeObject(Encoding.UTF8.GetString(data.ToArray()))
                    as IDictionary<String, Object>;
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Checked in order: a BrokerException keeps its own code, revoked access becomes "expired",
    /// and any cancellation (including the 25-second limit) becomes "cancelled". Transient access
    /// failures become "network", and everything else is "failed".
    /// </summary>
    internal static String Error(Exception error) {
      BrokerException broker = error as BrokerException;
      if (broker != null) return broker.Code;
      if (error is AccessRevokedException) return "expired";
      if (error is OperationCanceledException) return "cancelled";
      if (XrayPoolPolicy.TransientAccessFailure(error)) return "network";
      return "failed";
    }
  }
}
