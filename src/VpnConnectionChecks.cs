/*
 * Decides whether a newly started full VPN really carries traffic: the handshake timestamp must be
 * recent, and a probe must then succeed. WaitForInternet polls through injected functions for
 * service state, handshake time, probe, clock and delay. It reports failure as a
 * VpnConnectionException with a fixed message. SafeFailure passes those messages through and hides
 * the text of every other exception.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Quaratra {
    public sealed class InternetProbeResult {
        public bool Success;
        public bool DnsFailed;
        public string PublicIpv4;
        public string Failure;
    }
    /// <summary>
    /// Derives from InvalidOperationException, so handlers that catch that base type also receive
    /// these.
    /// </summary>
    public sealed class VpnConnectionException : InvalidOperationException {
        public VpnConnectionException(string message) : base(message) {}
    }
    public static class VpnConnectionChecks {
        /// <summary>
        /// Computes the age in whole Unix seconds after converting now to UTC. It accepts only
        /// positive timestamps that are not ahead of the clock and are less than 180 seconds old,
        /// so with current at 1000 a value of 821 passes and 820 fails.
        /// </summary>
        public static bool Fresh(long seconds, DateTime now) {
            long current = (long)(now.ToUniversalTime() - new DateTime(
                1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return seconds > 0 && seconds <= current &&
                   current - seconds < 180;
        }
        public static async Task WaitForInternet(
                Func<Task<long>> handshake, Func<bool> running,
                Func<Task<InternetProbeResult>> probe, Func<DateTime> clock, Func<int, Task> delay, int attempts = 10) {
            // Allows 1 to 30 attempts. The loop also stops once 30 seconds of real time have
            // passed, and that time includes awaiting the handshake and the probe.
            if (attempts < 1 || attempts > 30)
                throw new ArgumentOutOfRangeException("attempts");
            Stopwatch wait = Stopwatch.StartNew();
            for (int index = 0; index < attempts &&
                                wait.Elapsed < TimeSpan.FromSeconds(30);
                    index++) {
                // When the service is not running, this attempt skips polling but still waits
                // before the next one.
                if (running()) {
                    long last = await handshake();
                    // The first fresh handshake settles the outcome. The probe runs once, and any
                    // result that is not a success throws instead of retrying; a null result gets
                    // the general message.
                    if (Fresh(last, clock())) {
                        InternetProbeResult result = await probe();
                        if (result != null && result.Success) return;
                        if (result != null && result.DnsFailed)
                            throw new VpnConnectionException("VPN-сервер отвечает, но не удалось разрешить имена сайтов через DNS.");
                        throw new VpnConnectionException("VPN-сервер отвечает, но проверка доступа к интернету не прошла. Возможно, сеть или сервер не пропускает трафик.");
                    }
                }
                // Pauses only between attempts, so n attempts give n minus one delays.
                if (index + 1 < attempts) await delay(2000);
            }
            // Once the attempts or the time run out, a stopped service is reported ahead of a
            // missing handshake.
            if (!running())
                throw new VpnConnectionException("Служба VPN остановилась до установления соединения.");
            throw new VpnConnectionException("VPN-сервер не ответил на подключение. Возможно, эта сеть блокирует WireGuard. Попробуйте другую сеть или режим «Только YouTube».");
        }
        public static string SafeFailure(Exception error) {
            // Returns a VpnConnectionException message unchanged; the text of any other exception
            // is replaced by a fixed general message.
            if (error is VpnConnectionException) return error.Message;
            return "Не удалось запустить или проверить полный VPN.";
        }
    }
}
