/*
 * Registers this Windows device with a control server, refreshes its tunnel settings, revokes it,
 * and stores the results locally. Activation first loads or creates a pending record through
 * PrepareActivation. That record holds a key pair, plus a random token for the bootstrap flow.
 * ActivateDevice then posts it, checks the reply and saves a DeviceProfile before clearing the
 * pending record. Refresh fetches the current settings with the stored bearer token and passes
 * them to ApplyRefresh, which validates the reply, swaps the profile fields and restores them if
 * saving fails. RefreshedPool and RefreshedHttpsPool decide whether each pool comes from the reply
 * or from the stored profile.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace Quaratra {
public static class Api {
    /// <summary>
    /// Fills 32 bytes from the cryptographic generator. BitConverter yields pairs like "AB-CD-…",
    /// so removing the dashes and lowercasing gives exactly 64 lowercase hex characters, which is
    /// the form ValidBootstrapToken accepts. The finally block clears the byte buffer after the
    /// string is built; the returned string itself is not cleared.
    /// </summary>
    internal static string CreateBootstrapToken() {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random =
               RandomNumberGenerator.Create()) {
            random.GetBytes(bytes);
        }
        try { return BitConverter.ToString(bytes)
            .Replace("-", "").ToLowerInvariant(); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }
    internal static bool ValidBootstrapToken(string token) {
        // \A and \z anchor the whole string, so a trailing newline fails, which $ would allow.
        // Uppercase hex or any other length also fails, and a null token returns false instead of
        // throwing.
        return token != null && Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z");
    }
    /// <summary>
    /// Builds the JSON body, whose property names come from the anonymous types. The bootstrap body
    /// carries the stored token and ignores code, while the code body carries the code. Both send
    /// the public key, the fixed platform and the machine name, but never the private key.
    /// </summary>
    internal static string ActivationPayload(
        PendingActivation pending, string code, bool bootstrap) {
        JavaScriptSerializer js =
            new JavaScriptSerializer();
        if (bootstrap) {
            if (!ValidBootstrapToken(pending.BootstrapToken)) {
                throw new InvalidOperationException(
                    "Не удалось прочитать сохранённый запрос доступа. " +
                    "Обратитесь в поддержку.");
            }
            return js.Serialize(new {
                bootstrapToken = pending.BootstrapToken,
                publicKey = pending.PublicKey,
                platform = "windows",
                clientName = Environment.MachineName
            });
        }
        return js.Serialize(new {
            code = code, publicKey = pending.PublicKey,
            platform = "windows",
            clientName = Environment.MachineName
        });
    }
    /// <summary>
    /// Stands in for an access code as the pending-record identity in the bootstrap flow, so it is
    /// what gets hashed into CodeHash.
    /// </summary>
    internal const string BootstrapIdentity =
        "bootstrap:windows:v1";
    /// <summary>
    /// Reuses any pending record the load callback returns, so a retried activation sends the same
    /// public key and bootstrap token. Otherwise it generates a pair, taking index 0 as private and
    /// index 1 as public, and saves the record before returning. Because of that early save, a
    /// request that fails later can be retried with the same keys.
    /// </summary>
    internal static async Task<PendingActivation> PrepareActivation(
        string server, string identity, bool bootstrap,
        Func<bool, PendingActivation> load,
        Func<Task<string[]>> generate,
        Action<PendingActivation, bool> save) {
        PendingActivation pending = load(bootstrap);
        if (pending != null) {
            // A stored bootstrap record with a malformed token is rejected rather than replaced
            // with a new token.
            if (bootstrap && !ValidBootstrapToken(
                    pending.BootstrapToken)) {
                throw new InvalidOperationException(
                    "Не удалось прочитать сохранённый запрос доступа. " +
                    "Обратитесь в поддержку.");
            }
            return pending;
        }
        string[] pair = await generate();
        pending = new PendingActivation {
            ServerUrl = server,
            CodeHash = PendingActivation.HashCode(identity),
            PrivateKey = pair[0], PublicKey = pair[1]
        };
        if (bootstrap) {
            pending.BootstrapToken = CreateBootstrapToken();
        }
        save(pending, bootstrap);
        return pending;
    }
    public static Task<DeviceProfile> Bootstrap() {
        // Activates against the fixed XrayTunnel host with no code. ActivateDevice turns the null
        // code into an empty string and skips the code-length check when bootstrap is true.
        return ActivateDevice(
            "https://" + XrayTunnel.Host,
            null, BootstrapIdentity, true);
    }
    /// <summary>
    /// Requests the config endpoint without a token; the overload below sends the session token.
    /// </summary>
    public static Task<IDictionary<string, object>> PublicConfig() { return AccountApi.Request("config", "GET"); }
    public static Task<IDictionary<string, object>> Config(AccountSession session) { return AccountApi.Request("config", "GET", null, session.Token); }
    /// <summary>
    /// Throws for a missing profile, an invalid server URL, or an empty device id or token before
    /// any request. Cancellation comes from the caller and from a 15-second deadline. A
    /// caller-supplied applyGuard controls whether and when the changes are written, and save
    /// defaults to LocalStore.Save.
    /// </summary>
    public static async Task Refresh(DeviceProfile profile,
        Func<Action, bool> applyGuard = null,
        CancellationToken cancellation = default(CancellationToken),
        Action<DeviceProfile> save = null) {
        if (profile == null) { throw new InvalidOperationException("Сначала активируйте доступ."); }
        string server = Validation.ServerUrl(profile.ServerUrl);
        if (string.IsNullOrEmpty(profile.DeviceId) ||
            string.IsNullOrEmpty(profile.AccessToken)) {
            throw new InvalidOperationException("Сохранённый доступ повреждён. Повторно активируйте устройство.");
        }
        // A linked source fires on either the caller's token or the deadline set below, and the
        // guarded apply checks that same token.
        using (CancellationTokenSource timeout =
               CancellationTokenSource.CreateLinkedTokenSource(
                   cancellation)) {
            using (HttpClientHandler handler = new HttpClientHandler()) {
                handler.AllowAutoRedirect = false;
                handler.UseProxy = false;
                handler.UseCookies = false;
                using (HttpClient http = new HttpClient(handler)) {
                    http.Timeout = TimeSpan.FromSeconds(15);
                    using (HttpRequestMessage request = new HttpRequestMessage(
                        HttpMethod.Get, server + "/api/v1/devices/current")) {
                        // The deadline starts just before sending. It covers the request, the body
                        // read and the moment the changes are applied.
                        timeout.CancelAfter(TimeSpan.FromSeconds(15));
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", profile.AccessToken);
                        using (HttpResponseMessage response = await ControlHttp.SendAsync(
                            request, timeout.Token, 32 * 1024, true)) {
                            // 401 and 403 become AccessRevokedException, which is kept separate
                            // from failures that may be temporary.
                            if (response.StatusCode ==
                                HttpStatusCode.Unauthorized ||
                                response.StatusCode == HttpStatusCode.Forbidden) {
                                throw new AccessRevokedException();
                            }
                            if (!response.IsSuccessStatusCode) {
                                int code = (int)response.StatusCode;
                                // 5xx, 408 and 429 are treated as temporary and raise
                                // AccessUnavailableException. Any other non-success code becomes a
                                // generic error.
                                if (code >= 500 || code == 408 || code == 429) {
                                    throw new AccessUnavailableException();
                                }
                                throw new InvalidOperationException("Сервер не подтвердил настройки доступа.");
                            }
                            using (Stream stream = await response.Content.
                                ReadAsStreamAsync()) {
                                using (MemoryStream bytes = new MemoryStream()) {
                                    byte[] buffer = new byte[4096];
                                    int count;
                                    try {
                                        // Each read is bounded by the token through
                                        // TransportProbe.Bounded. The cap is checked before
                                        // writing: with 30 KiB buffered, a further 4096-byte read
                                        // makes 34816, which is over 32768 and throws.
                                        while ((count = await TransportProbe.Bounded(
                                            stream.ReadAsync(buffer, 0, buffer.Length,
                                            timeout.Token), timeout.Token)) > 0) {
                                            if (bytes.Length + count > 32 * 1024) {
                                                throw new InvalidOperationException(
                                                    "Некорректный ответ сервера.");
                                            }
                                            bytes.Write(buffer, 0, count);
                                        }
                                    } catch (IOException exception) {
                                        if (XrayPoolPolicy.TlsFailure(exception)) {
                                            throw;
                                        }
                                        throw new AccessUnavailableException();
                                    }
                                    string json = Encoding.UTF8.GetString(
                                        bytes.ToArray());
                                    // A body of JSON null deserializes to null, which
                                    // ValidateRefresh then rejects as another device's settings.
                                    ActivationResponse updated = new JavaScriptSerializer()
                                        .Deserialize<ActivationResponse>(json);
                                    // Checked again after parsing, so an expired deadline stops
                                    // the update before anything is validated or written.
                                    timeout.Token.ThrowIfCancellationRequested();
                                    DeviceProfile finalProfile = profile;
                                    ActivationResponse success = updated;
                                    Action<DeviceProfile> persist = save ??
                                        new Action<DeviceProfile>(LocalStore.Save);
                                    // Wraps the apply step so the token is checked at the moment
                                    // it runs, even inside the caller's guard. Without a caller
                                    // guard, it runs at once and reports true. Refresh ignores the
                                    // result of ApplyRefresh.
                                    Func<Action, bool> guard = (apply) => {
                                        Action guarded = () => {
                                            timeout.Token.ThrowIfCancellationRequested();
                                            apply();
                                        };
                                        if (applyGuard != null) { return applyGuard(guarded); }
                                        guarded();
                                        return true;
                                    };
                                    Api.ApplyRefresh(finalProfile, success, persist, guard);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// If the bounded wait throws, for example on cancellation, the underlying send may still
    /// complete later. The continuation disposes that late response, or reads its Exception so the
    /// fault counts as observed, and then the original exception is rethrown.
    /// </summary>
    internal static async Task<HttpResponseMessage> BoundedRefreshResponse(
        Task<HttpResponseMessage> response, CancellationToken cancellation) {
        try { return await TransportProbe.Bounded(response, cancellation); }
        catch {
            Task ignored = response.ContinueWith(done => {
                if (done.Status == TaskStatus.RanToCompletion) {
                    done.Result.Dispose();
                } else { GC.KeepAlive(done.Exception); }
            }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
            throw;
        }
    }
    /// <summary>
    /// Validation, expiry parsing, pool selection and the field swap all run inside one action. A
    /// guard therefore either runs them all or none. The return value is the guard's result, or
    /// true when there is no guard.
    /// </summary>
    internal static bool ApplyRefresh(DeviceProfile profile,
        ActivationResponse updated, Action<DeviceProfile> save,
        Func<Action, bool> applyGuard = null) {
        Action apply = () => {
            ValidateRefresh(profile, updated);
            // Срок авторизации парсится до записи: иначе старый отказал
            // бы после сохранения новых адресов, ключей и VPN-пула.
            DateTime expiry;
            // A timestamp with no zone is read as UTC, and one with an offset is converted to UTC.
            // The parsed value only validates the string; the profile keeps the raw server string.
            if (!DateTime.TryParse(updated.expiresAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal |
                    DateTimeStyles.AdjustToUniversal,
                out expiry)) {
                throw new InvalidOperationException(
                    "Сервер прислал некорректный срок доступа.");
            }
            // Both pools are computed before any field changes, so a validation throw here leaves
            // the profile untouched.
            XrayPoolSettings pool = RefreshedPool(profile, updated);
            XrayHttpsPoolSettings https = RefreshedHttpsPool(
                profile, updated, pool);
            // These snapshots of the five fields the swap replaces feed the rollback below.
            // DeviceId, AccessToken and the keys are never modified by a refresh.
            TunnelSettings tunnel = profile.Tunnel;
            XraySettings reality = profile.Xray;
            XrayPoolSettings oldPool = profile.XrayPool;
            XrayHttpsPoolSettings oldHttps = profile.XrayHttpsPool;
            string oldExpiry = profile.ExpiresAt;
            profile.Tunnel = updated.tunnel;
            profile.Xray = updated.xray;
            profile.XrayPool = pool;
            profile.XrayHttpsPool = https;
            profile.ExpiresAt = updated.expiresAt;
            // If persisting fails, all five fields are restored and the exception is rethrown. The
            // in-memory profile then matches the last saved state.
            try { save(profile); } catch {
                profile.Tunnel = tunnel;
                profile.Xray = reality;
                profile.XrayPool = oldPool;
                profile.XrayHttpsPool = oldHttps;
                profile.ExpiresAt = oldExpiry;
                throw;
            }
        };
        // The guard may decline and return false without ever running apply, leaving the profile
        // unchanged.
        if (applyGuard != null) { return applyGuard(apply); }
        apply();
        return true;
    }
    public static void ValidateRefresh(DeviceProfile profile,
        ActivationResponse updated) {
        // The device id must match exactly (ordinal). Platform and accessToken may be omitted, but
        // if present they must equal "windows" and the current token; otherwise the reply is
        // treated as another device's.
        if (updated == null || !string.Equals(profile.DeviceId,
            updated.deviceId, StringComparison.Ordinal) ||
            ((updated.platform != null && updated.platform != "windows") ||
             (updated.accessToken != null &&
              updated.accessToken != profile.AccessToken))) {
            throw new InvalidOperationException("Сервер прислал настройки другого устройства.");
        }
        // The tunnel is always validated, while xray settings are validated only when present. The
        // pool helpers then run only for their checks, and their results are discarded here.
        Validation.Tunnel(updated.tunnel);
        if (updated.xray != null) {
            XrayTunnel.ValidateSettings(updated.xray);
        }
        XrayPoolSettings pool = RefreshedPool(profile, updated);
        RefreshedHttpsPool(profile, updated, pool);
    }
    internal static XrayPoolSettings RefreshedPool(DeviceProfile profile,
        ActivationResponse updated) {
        // HasXrayPool distinguishes a field sent as null from a field left out. Sent as null is
        // rejected; left out keeps the stored pool.
        if (updated.HasXrayPool && updated.xrayPool == null) {
            throw new InvalidOperationException(
                "Сервер прислал некорректные настройки пула VPN.");
        }
        XrayPoolSettings pool = updated.HasXrayPool
            ? updated.xrayPool : profile.XrayPool;
        if (pool != null) {
            // The pool, new or kept, is checked against the device id and the reply's xray id, or
            // null when the reply has no xray section.
            XrayPoolPolicy.Validate(pool, profile.DeviceId,
                updated.xray == null ? null : updated.xray.id);
        }
        return pool;
    }
    internal static XrayHttpsPoolSettings RefreshedHttpsPool(
        DeviceProfile profile, ActivationResponse updated,
        XrayPoolSettings reality) {
        // The same presence rule applies as for the Reality pool: an explicit null is an error,
        // and omission keeps the stored HTTPS pool.
        if (updated.HasXrayHttpsPool && updated.xrayHttpsPool == null) {
            throw new InvalidOperationException(
                "Сервер прислал некорректный резерв HTTPS.");
        }
        XrayHttpsPoolSettings https = updated.HasXrayHttpsPool
            ? updated.xrayHttpsPool : profile.XrayHttpsPool;
        // A kept HTTPS pool paired with a Reality pool is first validated on its own. If any
        // Reality endpoint id differs, ignoring case, from the first HTTPS endpoint id, the stored
        // pool is dropped. Example: Reality ids "a" and "b" against an HTTPS first id "a" fail on
        // "b" and return null.
        if (!updated.HasXrayHttpsPool && https != null && reality != null) {
            XrayHttpsPoolPolicy.Validate(
                https, profile.DeviceId,
                updated.xray == null ? null : updated.xray.id, null);
            if (reality.endpoints.Any(e => !string.Equals(
                e.id, https.endpoints[0].id, StringComparison.OrdinalIgnoreCase))) {
                // Пул Reality сменился, а резерв в ответе не пришёл —
                // устаревший HTTPS нельзя пересечь с новым пулом, он не перепроверится.
                return null;
            }
        }
        // Any HTTPS pool still selected is finally validated against the chosen Reality pool.
        if (https != null) {
            XrayHttpsPoolPolicy.Validate(
                https, profile.DeviceId,
                updated.xray == null ? null : updated.xray.id, reality);
        }
        return https;
    }
    /// <summary>
    /// Must be called while disconnected. It sends DELETE with the bearer token and no cancellation
    /// token. A 401 counts as success, but any other failure status throws.
    /// </summary>
    public static async Task Revoke(DeviceProfile profile) {
        Engine.RequireDisconnected();
        string server = Validation.ServerUrl(profile.ServerUrl);
        using (HttpClientHandler handler = new HttpClientHandler()) {
            handler.AllowAutoRedirect = false;
            handler.UseProxy = false;
            handler.UseCookies = false;
            using (HttpClient http = new HttpClient(handler)) {
                http.Timeout = TimeSpan.FromSeconds(25);
                using (HttpRequestMessage request = new HttpRequestMessage(
                    HttpMethod.Delete, server + "/api/v1/devices/current")) {
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer", profile.AccessToken);
                    using (HttpResponseMessage response = await ControlHttp.SendAsync(
                        request, CancellationToken.None, 32 * 1024, true)) {
                    // Сервер мог отозвать токен раньше; локальный отзыв разрешён.
                    if (!response.IsSuccessStatusCode &&
                        response.StatusCode != HttpStatusCode.Unauthorized) {
                        throw new InvalidOperationException(
                            "Сервер не подтвердил отзыв устройства. Повторите попытку позже.");
                    }
                }
                    // Checked again after the server call, so a connection started during the
                    // request makes the revoke throw.
                    Engine.RequireDisconnected();
                }
            }
        }
    }
    /// <summary>
    /// pendingIdentity lets the caller key the pending record on something other than the code; by
    /// default the trimmed code is used.
    /// </summary>
    public static Task<DeviceProfile> Activate(string server,
        string code, string pendingIdentity = null)
    {
        return ActivateDevice(server, code, pendingIdentity, false);
    }
    private static async Task<DeviceProfile> ActivateDevice(string server,
        string code, string pendingIdentity, bool bootstrap) {
        Engine.RequireDisconnected();
        server = Validation.ServerUrl(server);
        // A null code becomes empty. A non-bootstrap code must be 8–256 characters after trimming
        // and contain no control characters, so "abc 1234" passes because a space is not a control
        // character.
        code = (code ?? "").Trim();
        if (!bootstrap && (code.Length < 8 || code.Length > 256 ||
            code.Any(char.IsControl))) {
            throw new ArgumentException("Введите действующий код доступа, выданный владельцем сервиса.");
        }
        string keyIdentity = pendingIdentity ?? code;
        // The load callback passes the validated server and key identity along with the flow flag,
        // so the lookup depends on all three. Missing records lead to new keys from
        // Engine.GenerateKeys, which are saved through LocalStore.SavePending.
        PendingActivation pending = await PrepareActivation(
            server, keyIdentity, bootstrap,
            flow => LocalStore.LoadPending(server, keyIdentity, flow),
            Engine.GenerateKeys, LocalStore.SavePending);
        JavaScriptSerializer js = new JavaScriptSerializer();
        // This single 25-second token bounds both the send and the body read.
        using (CancellationTokenSource timeout =
               new CancellationTokenSource(TimeSpan.FromSeconds(25)))
        using (HttpClientHandler handler = new HttpClientHandler()) {
            handler.AllowAutoRedirect = false;
            handler.UseProxy = false;
            handler.UseCookies = false;
            using (HttpClient http = new HttpClient(handler)) {
                http.Timeout = TimeSpan.FromSeconds(25);
                string payload = Api.ActivationPayload(
                    pending, code, bootstrap);
                using (HttpRequestMessage request = new HttpRequestMessage(
                    HttpMethod.Post, server + (bootstrap
                        ? "/api/v1/devices/bootstrap"
                        : "/api/v1/devices"))) {
                    request.Content = new StringContent(
                        payload, Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await
                           ControlHttp.SendAsync(request, timeout.Token, 32 * 1024, true)) {
                        // Each status gets a message suited to the flow: bootstrap failures point
                        // to the account or support, while code failures mention the code or its
                        // device limit.
                        if (response.StatusCode == HttpStatusCode.Unauthorized ||
                            response.StatusCode == HttpStatusCode.Forbidden) {
                            throw new InvalidOperationException(bootstrap
                                ? "Свободное подключение недоступно или " +
                                  "пробный доступ завершён. Проверьте доступ " +
                                  "в личном кабинете."
                                : "Код доступа не принят или истёк.");
                        }
                        if (response.StatusCode == HttpStatusCode.Conflict) {
                            throw new InvalidOperationException(bootstrap
                                ? "Сервер не принял запрос этого устройства. " +
                                  "Обратитесь в поддержку."
                                : "Для этого кода достигнут лимит устройств.");
                        }
                        if (response.StatusCode == (HttpStatusCode)429) {
                            throw new InvalidOperationException("Слишком много попыток. Подождите немного.");
                        }
                        if (!response.IsSuccessStatusCode) {
                            throw new InvalidOperationException("Сервер не завершил активацию. Попробуйте позже.");
                        }
                        // A declared length over 32 KiB is rejected before reading. When the
                        // length header is missing, GetValueOrDefault yields 0, and the read loop
                        // below still enforces the same cap.
                        if (response.Content.Headers.ContentLength.GetValueOrDefault() >
                            32 * 1024 &&
                            response.Content.Headers.ContentLength.HasValue) {
                            throw new InvalidOperationException("Некорректный ответ сервера.");
                        }
                        string json;
                        using (Stream stream = await response.Content
                               .ReadAsStreamAsync())
                        using (MemoryStream bytes = new MemoryStream()) {
                            byte[] buffer = new byte[4096];
                            int count;
                            while ((count = await stream.ReadAsync(
                                buffer, 0, buffer.Length, timeout.Token)) > 0) {
                                if (bytes.Length + count > 32 * 1024) {
                                    throw new InvalidOperationException(
                                        "Некорректный ответ сервера.");
                                }
                                bytes.Write(buffer, 0, count);
                            }
                            json = Encoding.UTF8.GetString(bytes.ToArray());
                        }
                        ActivationResponse activation =
                            js.Deserialize<ActivationResponse>(json);
                        // The device id must be 1–128 characters and the token 16–1024 characters;
                        // a reply of JSON null also lands here.
                        if (activation == null ||
                            string.IsNullOrEmpty(activation.deviceId) ||
                            activation.deviceId.Length > 128 ||
                            string.IsNullOrEmpty(activation.accessToken) ||
                            activation.accessToken.Length < 16 ||
                            activation.accessToken.Length > 1024) {
                            throw new InvalidOperationException("Неполный ответ сервера.");
                        }
                        // The validation order matches ValidateRefresh. Here the HTTPS pool is
                        // checked against the Reality pool from this same reply, since there is no
                        // stored pool to fall back on.
                        Validation.Tunnel(activation.tunnel);
                        if (activation.xray != null) {
                            XrayTunnel.ValidateSettings(activation.xray);
                        }
                        if (activation.HasXrayPool &&
                            activation.xrayPool == null) {
                            throw new InvalidOperationException(
                                "Сервер прислал некорректные настройки пула VPN.");
                        }
                        if (activation.xrayPool != null) {
                            XrayPoolPolicy.Validate(
                                activation.xrayPool,
                                activation.deviceId,
                                activation.xray == null
                                    ? null : activation.xray.id);
                        }
                        if (activation.HasXrayHttpsPool &&
                            activation.xrayHttpsPool == null) {
                            throw new InvalidOperationException(
                                "Сервер прислал некорректный резерв HTTPS.");
                        }
                        if (activation.xrayHttpsPool != null) {
                            XrayHttpsPoolPolicy.Validate(
                                activation.xrayHttpsPool,
                                activation.deviceId,
                                activation.xray == null
                                    ? null : activation.xray.id,
                                activation.xrayPool);
                        }
                        // Joins the server's identity and settings with the key pair from the
                        // pending record, which this method created or reused.
                        DeviceProfile profile = new DeviceProfile {
                            ServerUrl = server,
                            DeviceId = activation.deviceId,
                            AccessToken = activation.accessToken,
                            PrivateKey = pending.PrivateKey,
                            PublicKey = pending.PublicKey,
                            Tunnel = activation.tunnel,
                            Xray = activation.xray,
                            XrayPool = activation.xrayPool,
                            XrayHttpsPool = activation.xrayHttpsPool,
                            ExpiresAt = activation.expiresAt
                        };
                        // Rechecked just before writing, so a connection opened during the request
                        // aborts activation without saving. The profile is saved before the
                        // pending record is cleared, so if Save throws, the pending keys remain
                        // for a retry.
                        Engine.RequireDisconnected();
                        LocalStore.Save(profile);
                        LocalStore.ClearPending(bootstrap);
                        return profile;
                    }
                }
            }
        }
    }
}
}
