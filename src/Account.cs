/*
 * Checks account input and stores the signed-in session encrypted for the current Windows user.
 * AccountPolicy normalizes or rejects email, password, code and user id, throwing
 * ArgumentException with a user-facing message. AccountStore.Validate reuses the email and id
 * rules on a whole session. Save validates, serializes to JSON, encrypts with DPAPI and writes
 * through a temporary file. Load reverses those steps and returns null while a logout is pending
 * or no file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Quaratra {
    public sealed class AccountSession {
        public string Token { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
    }

    public sealed class AccountRequestException : InvalidOperationException {
        public int Status { get; private set; }
        public AccountRequestException(int status, string message)
            : base(message) { Status = status; }
    }

    public static class AccountPolicy {
        public static string Email(string value) {
            value = (value ?? "").Trim().ToLowerInvariant();
            if (value.Length > 254 || !Regex.IsMatch(value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) throw new ArgumentException("Укажите адрес электронной почты.");
            return value;
        }
        public static void Password(string value) { if (value == null || value.Length < 8 || value.Length > 128) throw new ArgumentException("Пароль должен содержать от 8 до 128 символов."); }
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline after six digits is rejected,
        /// where $ would let it through.
        /// </summary>
        public static void Code(string value) { if (!Regex.IsMatch(value ?? "", @"\A[0-9]{6}\z")) throw new ArgumentException("Введите 6 цифр из письма."); }
        /// <summary>
        /// AccountStore.Validate also calls this as a plain check and ignores the prefixed result.
        /// </summary>
        public static string PendingIdentity(string userId) { if (string.IsNullOrWhiteSpace(userId) || userId.Length > 128) throw new ArgumentException("Некорректный аккаунт."); return "account:" + userId; }
        /// <summary>
        /// Only an AccountRequestException with status 401 counts as expired. Network errors and
        /// other statuses return false.
        /// </summary>
        public static bool SessionExpired(Exception error) { AccountRequestException failure = error as AccountRequestException; return failure != null && failure.Status == (int)HttpStatusCode.Unauthorized; }
        /// <summary>
        /// Changes are allowed when no state is known (null) or the service is Stopped. Any running
        /// or pending state blocks them.
        /// </summary>
        public static bool CanChangeProfile(System.ServiceProcess.ServiceControllerStatus? state) { return state == null || state == System.ServiceProcess.ServiceControllerStatus.Stopped; }
    }

    public static class AccountStore {
        static readonly string FileName = System.IO.Path.Combine(LocalStore.Folder, "account.dat");
        /// <summary>
        /// Protect and Unprotect must use the same entropy. With different bytes, existing account
        /// files fail to decrypt.
        /// </summary>
        public static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaratraVPN/account/v1");
        public static AccountSession Load() {
            // The logout barrier is checked first, so a half-finished sign-out does not bring back
            // the old session.
            if (LocalAccountData.LogoutPending || !File.Exists(FileName)) return null;
            byte[] protectedBytes = File.ReadAllBytes(FileName);
            byte[] clear = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // Decryption or validation failures propagate to the caller. In either case the
            // cleartext bytes are zeroed.
            try { AccountSession session = new JavaScriptSerializer().Deserialize<AccountSession>(Encoding.UTF8.GetString(clear)); Validate(session); return session; }
            finally { Array.Clear(clear, 0, clear.Length); }
        }
        public static void Validate(AccountSession value) {
            // Tokens must be 32 to 512 characters long and contain no control characters.
            if (value == null || string.IsNullOrEmpty(value.Token) || value.Token.Length < 32 || value.Token.Length > 512 || value.Token.Any(char.IsControl)) throw new ArgumentException("Некорректная сессия аккаунта.");
            AccountPolicy.Email(value.Email); AccountPolicy.PendingIdentity(value.UserId);
        }
        public static void Save(AccountSession value) {
            Validate(value); LocalStore.SecureDirectory(LocalStore.Folder, false);
            byte[] clear = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            try {
                byte[] protectedBytes = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                // The temporary file is created in the same folder so that Replace or Move stays
                // on one volume.
                string temp = Path.Combine(LocalStore.Folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(temp, protectedBytes);
                // File.Replace needs an existing destination, so the first save uses Move instead.
                if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName);
            } finally { Array.Clear(clear, 0, clear.Length); }
        }
        public static void Clear() { if (File.Exists(FileName)) File.Delete(FileName); }
    }
}
