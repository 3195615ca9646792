/*
 * Runs a two-step password reset: Request posts an email and keeps the returned challenge id with
 * its resend and expiry times, and Confirm posts that challenge with a code and new password, then
 * clears the stored state. All fields are read and written under the one lock, and only one
 * operation may be pending at a time. A generation counter stamps each operation at start, and
 * Cancel bumps it and replaces the cancellation source, so a superseded reply is discarded instead
 * of overwriting newer state. The clock is injected, and all times are plain seconds from it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra
{
    // E11 deliberately reuses only the unauthenticated password-reset API.
    // Requesting and confirming remain two separate user actions with the
    // opaque challenge returned by the reset request.
    internal sealed class PasswordResetFlow : IDisposable
    {
        internal const string RequestMessage = "Если аккаунт с этой почтой существует, мы отправим код для восстановления пароля.";
        internal const string CompleteMessage = "Пароль изменён. Войдите с новым паролем.";

        readonly Func<string, object, CancellationToken, Task<IDictionary<string, object>>> request;
        readonly Func<double> seconds;
        readonly object state = new object();
        CancellationTokenSource lifetime = new CancellationTokenSource();
        string email, challenge;
        double resendAt, expiresAt;
        int generation;
        bool pending, disposed;

        /// <summary>
        /// The default clock divides Stopwatch ticks by their frequency, giving monotonic seconds
        /// that wall-clock changes do not move.
        /// </summary>
        internal PasswordResetFlow()
            : this((path, payload, token) => AccountApi.Request(path, "POST", payload, null, 25, token),
                   () => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency)
        {
        }

        internal PasswordResetFlow(Func<string, object, CancellationToken, Task<IDictionary<string, object>>> send, Func<double> clock)
        {
            request = send;
            seconds = clock;
        }

        internal string Email { get { lock (state) return email; } }
        internal bool HasChallenge { get { lock (state) return challenge != null; } }
        internal bool Expired { get { lock (state) return challenge != null && seconds() >= expiresAt; } }
        /// <summary>
        /// Rounds up, so with resendAt 160 and a clock of 130.2 this reports 30; once past resendAt
        /// it stays 0.
        /// </summary>
        internal int ResendSeconds { get { lock (state) return Math.Max(0, (int)Math.Ceiling(resendAt - seconds())); } }
        internal bool Pending { get { lock (state) return pending; } }

        /// <summary>
        /// Accepts only a boxed int within [minimum, maximum]: 60 passes for the 1..3600 range,
        /// while 0, 3601, a missing key or a non-int value all throw the same generic message.
        /// </summary>
        static int Interval(IDictionary<string, object> data, string name, int minimum, int maximum)
        {
            object raw;
            int value;
            if (data == null || !data.TryGetValue(name, out raw) || !(raw is int) ||
                !int.TryParse(Convert.ToString(raw), out value) || value < minimum || value > maximum)
                throw new InvalidOperationException("Не удалось начать восстановление. Повторите запрос.");
            return value;
        }

        /// <summary>
        /// Used before committing a reply: throws if the caller's token was cancelled, the flow was
        /// disposed, or Cancel has bumped the generation since the operation started.
        /// </summary>
        void Current(int expected, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (disposed || expected != generation) throw new OperationCanceledException();
        }

        async Task<IDictionary<string, object>> Send(string path, object payload, CancellationToken token)
        {
            // The linked source cancels after 25 seconds or when the flow's lifetime token is
            // cancelled, whichever comes first.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(25));
                return await TransportProbe.Bounded(request(path, payload, linked.Token), linked.Token).ConfigureAwait(false);
            }
        }

        internal async Task Request(string value)
        {
            var normalized = AccountPolicy.Email(value);
            int generationAtStart;
            CancellationToken token;
            lock (state)
            {
                if (disposed) throw new ObjectDisposedException(nameof(PasswordResetFlow));
                if (pending) throw new InvalidOperationException("Дождитесь завершения запроса.");
                // Repeating the same email inside the resend window is refused, but a different
                // email may be requested at once.
                if (email == normalized && ResendSeconds > 0) throw new InvalidOperationException("Подождите перед повторной отправкой кода.");
                generationAtStart = generation;
                token = lifetime.Token;
                pending = true;
            }
            try
            {
                // The network call runs outside the lock, so property reads and Cancel are not
                // blocked while it waits.
                var data = await Send("password-reset/request", new { email = normalized, client = "native" }, token).ConfigureAwait(false);
                var challengeId = AccountApi.Text(data, "challengeId");
                // The challenge id must be exactly 64 lowercase hex characters; anything else
                // aborts before any state changes.
                if (!Regex.IsMatch(challengeId, "\\A[0-9a-f]{64}\\z"))
                    throw new InvalidOperationException("Не удалось начать восстановление. Повторите запрос.");
                var resend = Interval(data, "resendAfterSeconds", 1, 3600);
                var expires = Interval(data, "expiresInSeconds", 1, 3600);
                lock (state)
                {
                    Current(generationAtStart, token);
                    email = normalized;
                    challenge = challengeId;
                    // Both deadlines are absolute clock times: a clock of 100 with resend 60 and
                    // expiry 900 stores 160 and 1000.
                    resendAt = seconds() + resend;
                    expiresAt = seconds() + expires;
                }
            }
            finally
            {
                // If Cancel ran meanwhile, it already cleared pending and a newer operation may
                // have set it again, so only the operation of the current generation may clear it.
                lock (state) if (generationAtStart == generation) pending = false;
            }
        }

        internal async Task<string> Confirm(string code, string password)
        {
            // Code and password are checked before any state is touched, so a bad input leaves the
            // pending challenge usable.
            AccountPolicy.Code(code);
            AccountPolicy.Password(password);
            string challengeId, normalized;
            int generationAtStart;
            CancellationToken token;
            lock (state)
            {
                if (disposed) throw new ObjectDisposedException(nameof(PasswordResetFlow));
                if (pending) throw new InvalidOperationException("Дождитесь завершения запроса.");
                // Expired compares the clock with expiresAt, so a challenge still held past its
                // deadline cannot be confirmed.
                if (challenge == null || Expired) throw new InvalidOperationException("Срок действия кода истёк. Запросите новый код.");
                challengeId = challenge;
                normalized = email;
                generationAtStart = generation;
                token = lifetime.Token;
                pending = true;
            }
            try
            {
                var data = await Send("password-reset/confirm", new
                {
                    challengeId = challengeId,
                    code = code,
                    password = password,
                    client = "native"
                }, token).ConfigureAwait(false);
                // A reply without a non-blank message is treated as a failed confirmation, and the
                // challenge is kept.
                if (string.IsNullOrWhiteSpace(AccountApi.Text(data, "message")))
                    throw new InvalidOperationException("Не удалось подтвердить смену пароля. Попробуйте войти с новым паролем или повторите восстановление.");
                lock (state)
                {
                    Current(generationAtStart, token);
                    challenge = null;
                    email = null;
                    resendAt = expiresAt = 0;
                }
                // Returns the email captured at the start, because the stored one has just been
                // cleared.
                return normalized;
            }
            finally
            {
                lock (state) if (generationAtStart == generation) pending = false;
            }
        }

        internal void Cancel()
        {
            lock (state)
            {
                if (disposed) return;
                ++generation;
                // Cancelling the old source aborts any in-flight Send, and its later Current check
                // also fails on the new generation.
                lifetime.Cancel();
                lifetime.Dispose();
                lifetime = new CancellationTokenSource();
                pending = false;
                email = challenge = null;
                resendAt = expiresAt = 0;
            }
        }

        public void Dispose()
        {
            lock (state)
            {
                if (disposed) return;
                // Cancel must run before disposed is set, since it returns early on a disposed
                // flow; the fresh source it creates is then disposed.
                Cancel();
                disposed = true;
                lifetime.Dispose();
            }
        }
    }
}
