/*
 * Sends HTTP requests for the app's own API hosts with failover across the request's origin and
 * fixed backup origins, and sends other https URLs to their single address. SendAsync builds the
 * candidate list with Candidates, copies the request for each attempt with Copy, and sends each
 * copy through Once, which can buffer the response under a byte cap. Reads try the candidates in
 * turn with a 4-second budget each. Writes to managed hosts first probe each origin's status
 * endpoint, then send once to the first origin that answers as healthy. A success on a managed
 * host is stored in a shared, lock-guarded preference that puts that origin first for up to 60
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quaratra
{
    internal static class ControlHttp
    {
        /// <summary>
        /// Holds one origin and the time it was chosen, in seconds from the shared Clock.
        /// </summary>
        internal sealed class OriginPreference
        {
            private string origin;
            private double since;

            /// <summary>
            /// Returns the stored origin only while it is less than 60 seconds old. For example, an
            /// origin remembered at 100.0 is returned at 159.9 and gives null at 160.0. A now
            /// earlier than since also gives null.
            /// </summary>
            internal string Current(double now)
            {
                return origin != null && now >= since && now - since < 60 ? origin : null;
            }

            /// <summary>
            /// Replaces the entry only when the value differs from the live one, so remembering the
            /// same origin again does not extend its 60-second window. Once the window has expired,
            /// Current is null, so any value, including the same one, restarts the window.
            /// </summary>
            internal void Remember(string value, double now)
            {
                if (Current(now) != value)
                {
                    origin = value;
                    since = now;
                }
            }
        }

        internal static readonly string[] Backups = new string[] {
            "https://ru.quaratra.example",
            "https://backup1.quaratra.example:9443",
            "https://backup2.quaratra.example:9443"
        };
        internal static readonly string[] BackupIps = new string[] {
            "203.0.113.10",
            "203.0.113.11",
            "203.0.113.12"
        };
        /// <summary>
        /// One client is shared by every request. The handler follows no redirects and uses no
        /// cookies, proxy or decompression. The infinite timeout leaves all time limits to the
        /// cancellation tokens in SendAsync.
        /// </summary>
        private static readonly HttpClient Client = NewClient();
        /// <summary>
        /// Guards Preferred, which concurrent requests both read and write.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Stopwatch time is monotonic, so the 60-second preference window does not depend on the
        /// wall clock.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly OriginPreference Preferred = new OriginPreference();

        private static HttpClient NewClient()
        {
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.None
            });
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        /// <summary>
        /// True only when scheme and authority match one of the two API hosts exactly, so a
        /// non-default port on the same host counts as unmanaged.
        /// </summary>
        internal static bool Managed(Uri uri)
        {
            return uri != null && (uri.GetLeftPart(UriPartial.Authority) == "https://api1.quaratra.example" ||
                uri.GetLeftPart(UriPartial.Authority) == "https://api.quaratra.example");
        }

        internal static Uri[] Candidates(Uri canonical, bool sticky = true)
        {
            if (canonical == null || canonical.Scheme != "https" || canonical.UserInfo != "" || canonical.Fragment != "")
            {
                throw new ArgumentException("Некорректный адрес сервера.");
            }
            if (!Managed(canonical))
            {
                return new Uri[] { canonical };
            }
            if (!canonical.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal) &&
                canonical.AbsolutePath != "/downloads/QuaratraSetup.exe")
            {
                throw new ArgumentException("Неподдерживаемый путь сервера.");
            }
            var origins = new List<string> { canonical.GetLeftPart(UriPartial.Authority) };
            origins.AddRange(Backups);
            string recent = null;
            lock (Gate)
            {
                if (sticky)
                {
                    recent = Preferred.Current(Clock.Elapsed.TotalSeconds);
                }
            }
            // A preferred origin that is not in this list, such as the other API host, is ignored.
            // Remove takes the origin out so that it appears only once.
            if (recent != null && origins.Remove(recent))
            {
                origins.Insert(0, recent);
            }
            return origins.Select(origin => new Uri(origin + canonical.PathAndQuery)).ToArray();
        }

        /// <summary>
        /// Stores only the authority, so a success on one path makes that origin preferred for
        /// every path.
        /// </summary>
        private static void Remember(Uri uri)
        {
            lock (Gate)
            {
                Preferred.Remember(uri.GetLeftPart(UriPartial.Authority), Clock.Elapsed.TotalSeconds);
            }
        }

        /// <summary>
        /// Matches non-GET calls to the orders collection or to any order under it. SendAsync sends
        /// these only to their original URI and never to a backup.
        /// </summary>
        internal static bool CanonicalWrite(HttpRequestMessage request)
        {
            string path = request.RequestUri.AbsolutePath;
            return request.Method != HttpMethod.Get &&
                (path == "/api/v1/account/orders" || path.StartsWith("/api/v1/account/orders/", StringComparison.Ordinal));
        }

        /// <summary>
        /// Treats 502, 503 and 504 as a problem with that origin, which lets the caller try the
        /// next one.
        /// </summary>
        internal static bool RetryStatus(HttpStatusCode code)
        {
            return code == HttpStatusCode.BadGateway || code == HttpStatusCode.ServiceUnavailable ||
                code == HttpStatusCode.GatewayTimeout;
        }

        /// <summary>
        /// Transport errors, cancellations and timeouts are retryable on another origin, except TLS
        /// failures, which always propagate.
        /// </summary>
        private static bool RetryError(Exception error)
        {
            return !XrayPoolPolicy.TlsFailure(error) &&
                (error is HttpRequestException || error is OperationCanceledException || error is TimeoutException);
        }

        /// <summary>
        /// Default entry: a 256 KiB response cap, buffered, with a sticky preference. It uses
        /// headers-read completion so Once can check the length and read the body itself.
        /// </summary>
        internal static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token,
            int maximumBytes = 262144, bool buffered = true)
        {
            return SendAsync(request, token, maximumBytes, buffered,
                (message, stop) => Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, stop), true);
        }

        /// <summary>
        /// The request is disposed when this returns; the response stays with the caller.
        /// </summary>
        internal static async Task<HttpResponseMessage> GetAsync(string url, CancellationToken token,
            int maximumBytes, bool buffered = true)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return await SendAsync(request, token, maximumBytes, buffered).ConfigureAwait(false);
            }
        }

        internal static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken token, int maximumBytes, bool buffered,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
            bool sticky)
        {
            token.ThrowIfCancellationRequested();
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // Candidates validates the URL and throws ArgumentException before anything is sent.
            var candidates = Candidates(request.RequestUri, sticky);
            bool read = request.Method == HttpMethod.Get;
            if (CanonicalWrite(request))
            {
                candidates = new Uri[] { request.RequestUri };
            }
            // Reads the body once into memory so every attempt can send its own copy. Request
            // bodies over 256 KiB are refused.
            byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (body != null && body.Length > 262144)
            {
                throw new InvalidOperationException("Запрос слишком большой.");
            }
            using (var totalTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The 30 seconds cover every attempt, preflights included; the caller's
                // cancellation flows in through the linked token.
                totalTimeout.CancelAfter(30000);
                // Managed non-GET requests take this branch. Writes to other hosts have a single
                // candidate and use the loop below.
                if (!read && ControlHttp.Managed(request.RequestUri))
                {
                    Uri selected = null;
                    foreach (var origin in candidates)
                    {
                        totalTimeout.Token.ThrowIfCancellationRequested();
                        using (var preflight = new HttpRequestMessage(HttpMethod.Get,
                            new Uri(origin.GetLeftPart(UriPartial.Authority) + "/api/v1/status")))
                        {
                            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(totalTimeout.Token))
                            {
                                // Each preflight gets at most 3 seconds out of the overall budget.
                                budget.CancelAfter(3000);
                                try
                                {
                                    using (var response = await Once(preflight, null, send, budget.Token, 8192, true)
                                        .ConfigureAwait(false))
                                    {
                                        if (ControlHttp.RetryStatus(response.StatusCode))
                                        {
                                            continue;
                                        }
                                        // Any other non-OK status ends the whole send: the
                                        // InvalidOperationException is not retryable, so the catch
                                        // rethrows it.
                                        if (response.StatusCode != HttpStatusCode.OK)
                                        {
                                            throw new InvalidOperationException("Сервер не подтвердил готовность.");
                                        }
                                        var serializer = new JavaScriptSerializer();
                                        serializer.MaxJsonLength = 8192;
                                        serializer.RecursionLimit = 12;
                                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                        var status = serializer.Deserialize<Dictionary<string, object>>(text);
                                        // The status body must have status "ok" and service
                                        // "quaratra", as read through AccountApi.Text. The small
                                        // JSON limits keep a bad reply cheap to reject.
                                        if (AccountApi.Text(status, "status") != "ok" || AccountApi.Text(status, "service") != "quaratra")
                                        {
                                            throw new InvalidOperationException("Сервер не подтвердил готовность Потока.");
                                        }
                                        selected = origin;
                                        break;
                                    }
                                }
                                catch (Exception error)
                                {
                                    // When the overall time or the caller's token has run out, the
                                    // cancellation surfaces here instead of moving on to the next
                                    // origin.
                                    totalTimeout.Token.ThrowIfCancellationRequested();
                                    if (!ControlHttp.RetryError(error))
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                    }
                    // Reached when every origin failed its preflight with a retry status or a
                    // retryable error.
                    if (selected == null)
                    {
                        throw new AccessUnavailableException();
                    }
                    // The write is sent once, to the selected origin, limited only by the
                    // 30-second total. Its response is returned whatever its status, and only a
                    // success updates the preference.
                    using (var canonical = Copy(request, selected, body))
                    {
                        var response = await Once(canonical, body, send, totalTimeout.Token, maximumBytes, buffered).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode && sticky)
                        {
                            ControlHttp.Remember(selected);
                        }
                        return response;
                    }
                }
                for (int index = 0; index < candidates.Length; index++)
                {
                    totalTimeout.Token.ThrowIfCancellationRequested();
                    using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(totalTimeout.Token))
                    using (var candidate = Copy(request, candidates[index], body))
                    {
                        // Only reads get a 4-second limit per attempt; a write here is bounded
                        // only by the total.
                        if (read)
                        {
                            attempt.CancelAfter(4000);
                        }
                        try
                        {
                            var response = await Once(candidate, body, send, attempt.Token, maximumBytes, buffered).ConfigureAwait(false);
                            // With several candidates, a 502 to 504 on a read moves on to the next
                            // origin. If every candidate answers that way, the loop ends in
                            // AccessUnavailableException. A lone candidate's response is returned
                            // as it is.
                            if (read && ControlHttp.RetryStatus(response.StatusCode) && candidates.Length > 1)
                            {
                                response.Dispose();
                                continue;
                            }
                            if (response.IsSuccessStatusCode && sticky && ControlHttp.Managed(request.RequestUri))
                            {
                                ControlHttp.Remember(candidates[index]);
                            }
                            return response;
                        }
                        catch (Exception error)
                        {
                            totalTimeout.Token.ThrowIfCancellationRequested();
                            // Writes, lone candidates and non-retryable errors propagate. For
                            // example, a read that times out after 4 seconds on the first origin
                            // goes on to the second.
                            if (!read || candidates.Length == 1 || !ControlHttp.RetryError(error))
                            {
                                throw;
                            }
                        }
                    }
                }
                throw new AccessUnavailableException();
            }
        }

        /// <summary>
        /// Builds a fresh request for another URI with the same method and headers. Content headers
        /// are copied only when there is a body, onto a new ByteArrayContent made from the buffered
        /// bytes.
        /// </summary>
        private static HttpRequestMessage Copy(HttpRequestMessage source, Uri uri, byte[] body)
        {
            var copy = new HttpRequestMessage(source.Method, uri);
            foreach (var header in source.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (body != null)
            {
                copy.Content = new ByteArrayContent(body);
                foreach (var header in source.Content.Headers)
                {
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return copy;
        }

        private static async Task<HttpResponseMessage> Once(HttpRequestMessage request, byte[] body,
            Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send, CancellationToken token,
            int limit, bool buffered)
        {
            // Sends the request through Api.BoundedRefreshResponse under the same token that
            // bounds the body read.
            var response = await Api.BoundedRefreshResponse(send(request, token), token).ConfigureAwait(false);
            try
            {
                // Unbuffered responses are returned with their stream unread and without any size
                // check here.
                if (!buffered)
                {
                    return response;
                }
                // Missing content is replaced with an empty body, so the length check and header
                // copy below always have content to work on.
                if (response.Content == null)
                {
                    response.Content = new ByteArrayContent(new byte[0]);
                }
                long? expected = response.Content.Headers.ContentLength;
                // A declared Content-Length over the limit is rejected before reading. A missing
                // length compares false and falls through to the counted read.
                if (expected > limit && expected != null)
                {
                    throw new InvalidOperationException("Ответ сервера слишком большой.");
                }
                // Retry statuses are returned without reading their body, so discarding a 502 to
                // 504 costs no download.
                if (ControlHttp.RetryStatus(response.StatusCode))
                {
                    return response;
                }
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var storage = new MemoryStream())
                {
                    var block = new byte[4096];
                    int count;
                    try
                    {
                        // Each block read is bounded by the token. The running total is checked
                        // before writing: for example, a limit of 8192 with 8000 bytes stored and
                        // a 300-byte block gives 8300 and throws.
                        while ((count = await TransportProbe.Bounded(source.ReadAsync(block, 0, block.Length, token), token).ConfigureAwait(false)) > 0)
                        {
                            if (storage.Length + count > limit)
                            {
                                throw new InvalidOperationException("Ответ сервера слишком большой.");
                            }
                            storage.Write(block, 0, count);
                        }
                    }
                    catch (IOException error)
                    {
                        // A TLS failure keeps its IOException type so RetryError refuses to retry
                        // it. Other read errors become HttpRequestException, which the callers can
                        // retry.
                        if (XrayPoolPolicy.TlsFailure(error))
                        {
                            throw;
                        }
                        throw new HttpRequestException("Ответ сервера прерван.", error);
                    }
                    // Swaps the stream content for the buffered bytes and keeps its content
                    // headers, so the caller reads the body from memory.
                    var content = response.Content;
                    response.Content = new ByteArrayContent(storage.ToArray());
                    foreach (var header in content.Headers)
                    {
                        response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    content.Dispose();
                    return response;
                }
            }
            catch
            {
                // Any failure disposes the response before the error propagates.
                response.Dispose();
                throw;
            }
        }
    }
}
