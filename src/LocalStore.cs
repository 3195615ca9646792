/*
 * Keeps the device's access profile and pending activation requests as per-user DPAPI-encrypted
 * JSON files in one local folder. Reads go through Load or LoadPending, then Unprotect, then
 * DecodeProfile or DecodePending, which run ServerMigration and Validation and write any migrated
 * result back through a save delegate. Writes go through SaveEncrypted, which secures the folder
 * first and then swaps in a temp file. Plaintext buffers are zeroed after each read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

namespace Quaratra
{
    public static class LocalStore
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaratraVPN");
        static readonly string FileName = Path.Combine(Folder, "device.dat");
        static readonly string PendingFileName = Path.Combine(Folder, "pending.dat");
        static readonly string BootstrapPendingFileName = Path.Combine(Folder, "bootstrap-pending.dat");
        /// <summary>
        /// Profile and pending files use different entropy, so bytes of one kind fail to unprotect
        /// when read as the other; the ordinary and bootstrap pending files share one value.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaratraVPN/device/v1");
        static readonly byte[] PendingEntropy = Encoding.UTF8.GetBytes("QuaratraVPN/pending/v1");

        /// <summary>
        /// Returns null when no profile file exists and writes back any migrated profile.
        /// </summary>
        public static DeviceProfile Load() { return Load(true); }

        public static DeviceProfile Load(bool persistMigration)
        {
            if (!File.Exists(FileName)) return null;
            // Unprotect succeeds only for the same user and the matching entropy; its exception is
            // not caught here, and the plaintext is cleared whatever DecodeProfile does.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FileName), Entropy,
                DataProtectionScope.CurrentUser);
            try {
                return DecodeProfile(Encoding.UTF8.GetString(plain), persistMigration, Save);
            } finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// The caller supplies save, so decoding touches no file itself; Load passes Save. A null
        /// migration result throws InvalidOperationException and Validation throws
        /// ArgumentException, so a returned profile has passed every check below.
        /// </summary>
        internal static DeviceProfile DecodeProfile(
            string json, bool persistMigration, Action<DeviceProfile> save)
        {
            DeviceProfile envelope = new JavaScriptSerializer().Deserialize<DeviceProfile>(json);
            var profile = ServerMigration.Profile(envelope);
            if (profile == null) throw new InvalidOperationException(
                "Сохранённые настройки доступа повреждены.");
            Validation.ServerUrl(profile.ServerUrl);
            Validation.Key(profile.PrivateKey);
            Validation.Tunnel(profile.Tunnel);
            if (profile.Xray != null) XrayTunnel.ValidateSettings(profile.Xray);
            // Both pool validators get the Xray id, or null when there is no Xray block, and the
            // HTTPS pool check also sees the plain pool.
            if (profile.XrayPool != null)
                XrayPoolPolicy.Validate(profile.XrayPool, profile.DeviceId,
                    profile.Xray == null ? null : profile.Xray.id);
            if (profile.XrayHttpsPool != null)
                XrayHttpsPoolPolicy.Validate(profile.XrayHttpsPool, profile.DeviceId,
                    profile.Xray == null ? null : profile.Xray.id, profile.XrayPool);
            // A failed one-way migration of an otherwise valid access file
            // must not hide active access or prevent service shutdown.
            if (persistMigration && !ReferenceEquals(envelope, profile)) {
                try { save(profile); } catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return profile;
        }

        public static void Save(DeviceProfile profile)
        {
            SaveEncrypted(FileName, profile, Entropy);
        }

        /// <summary>
        /// Ordinary and bootstrap activations each keep their own pending file, so one never
        /// overwrites the other.
        /// </summary>
        internal static string PendingPath(bool bootstrap)
        {
            return bootstrap ? BootstrapPendingFileName : PendingFileName;
        }

        // A pending activation is bound to the verifiable HTTPS
        // server address and lightweight code fingerprint so retry keeps the
        // same device identity without persisting the reusable activation code.
        public static PendingActivation LoadPending(
            string server, string code, bool bootstrap = false)
        {
            string file = PendingPath(bootstrap);
            if (!File.Exists(file)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file),
                PendingEntropy, DataProtectionScope.CurrentUser);
            try {
                return DecodePending(
                    Encoding.UTF8.GetString(plain), server, code, bootstrap, SavePending);
            } finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Returns null rather than throwing when nothing survives migration for this server or
        /// when the stored server or code hash differs, so the caller starts afresh. Unlike
        /// DecodeProfile, a failing save here propagates.
        /// </summary>
        internal static PendingActivation DecodePending(
            string json, string server, string code, bool bootstrap,
            Action<PendingActivation, bool> save)
        {
            PendingActivation raw =
                new JavaScriptSerializer().Deserialize<PendingActivation>(json);
            var pending = ServerMigration.Pending(raw, server);
            if (pending == null || !pending.Matches(server, code)) return null;
            Validation.Key(pending.PrivateKey);
            Validation.Key(pending.PublicKey);
            if (!ReferenceEquals(raw, pending)) {
                // A migrated bootstrap request is written back only if Api accepts its token;
                // otherwise reading fails with a user-facing error.
                if (bootstrap && !Api.ValidBootstrapToken(pending.BootstrapToken))
                    throw new InvalidOperationException(
                        "Не удалось прочитать сохранённый запрос доступа. Обратитесь в поддержку.");
                // Passing bootstrap through saves into the same slot the request was read from.
                save(pending, bootstrap);
            }
            return pending;
        }

        public static void SavePending(PendingActivation pending, bool bootstrap = false)
        {
            SaveEncrypted(PendingPath(bootstrap), pending, PendingEntropy);
        }

        public static void ClearPending(bool bootstrap = false)
        {
            string file = PendingPath(bootstrap);
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Serialises to JSON, encrypts for the current user and writes the cipher to a randomly
        /// named .tmp file in the same folder, then puts it in place, so the target file is never
        /// written piece by piece.
        /// </summary>
        static void SaveEncrypted(string fileName, object value, byte[] entropy)
        {
            // Creates the folder if needed and reapplies the user-inclusive ACL before each write.
            SecureDirectory(Folder, false);
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            try {
                byte[] cipher = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
                string temp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(temp, cipher);
                // File.Replace needs an existing target, so a first save moves the temp file
                // instead.
                if (File.Exists(fileName)) File.Replace(temp, fileName, null);
                else File.Move(temp, fileName);
            } finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Removes only the profile; pending files are left for ClearPending.
        /// </summary>
        public static void Delete()
        {
            if (File.Exists(FileName)) File.Delete(FileName);
        }
        
        /// <summary>
        /// Rejects the path if it or any existing ancestor is a reparse point such as a symbolic
        /// link or junction. With administratorsOnly true the current user gets no entry, leaving
        /// only SYSTEM and Administrators.
        /// </summary>
        public static void SecureDirectory(string path, bool administratorsOnly)
        {
            for (var directory = new DirectoryInfo(path); directory != null;
                 directory = directory.Parent)
            {
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Каталог настроек не должен быть символической ссылкой.");
            }
            DirectorySecurity security = new DirectorySecurity();
            // Blocks inheritance and drops already inherited entries, so only the rules added
            // below apply.
            security.SetAccessRuleProtection(true, false);
            // Container and object inheritance carry these rules to files and subfolders created
            // inside.
            const InheritanceFlags inheritance =
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var identities = new List<SecurityIdentifier>();
            identities.Add(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
            identities.Add(new SecurityIdentifier(
                WellKnownSidType.BuiltinAdministratorsSid, null));
            if (!administratorsOnly)
                identities.Add(CurrentUser());
            foreach (var identity in identities) {
                security.AddAccessRule(new FileSystemAccessRule(identity,
                    FileSystemRights.FullControl, inheritance,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            if (!Directory.Exists(path)) Directory.CreateDirectory(path, security);
            else try { Directory.SetAccessControl(path, security); } catch (PlatformNotSupportedException) { }
            // Mono on Unix keeps no Windows ACLs, so there the folder, its files and what the
            // process creates later get the owner-only mode instead.
            if (UnixMutex.Unix) { umask(0x3F); chmod(path, 0x1C0); foreach (string file in Directory.GetFiles(path)) chmod(file, 0x180); }
        }

        [DllImport("libc")] private static extern uint getuid();
        [DllImport("libc")] private static extern uint umask(uint mask);
        [DllImport("libc")] internal static extern int chmod(string path, int mode);
        /// <summary>
        /// The current user's SID. Mono on Unix has no Windows SID for the user, so there the uid
        /// stands in under the Unix-user authority S-1-22-1.
        /// </summary>
        public static SecurityIdentifier CurrentUser()
        {
            try { return WindowsIdentity.GetCurrent().User; }
            catch (NotImplementedException) { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
        }
    }
}
