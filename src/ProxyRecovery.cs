/*
 * Keeps an encrypted copy of proxy settings on disk and restores from it. The lease created here
 * receives Save and Clear as callbacks, and Recover later reads the same file. The data is JSON,
 * encrypted with Windows DPAPI for the current user using fixed entropy.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Quaratra {
    public static class ProxyRecovery {
        static readonly string FileName = Path.Combine(LocalStore.Folder, "proxy-backup.dat");
        /// <summary>
        /// Save and Recover must use identical entropy, or Unprotect fails.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaratraVPN/proxy-backup/v1");
        /// <summary>
        /// The lease is given Save and Clear as callbacks, so its backups go to FileName.
        /// </summary>
        public static ProxySettingsLease CreateLease() { return new ProxySettingsLease(new WindowsProxySettings(), Save, Clear); }
        static void Save(ProxyBackup value) {
            LocalStore.SecureDirectory(LocalStore.Folder, false);
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            byte[] protectedValue = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a uniquely named temp file first means readers see the old file or the
            // new one, never a partial write.
            string temp = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, protectedValue);
            // File.Replace requires the destination to exist, so the first save moves the file
            // instead.
            if (File.Exists(FileName)) File.Replace(temp, FileName, null); else File.Move(temp, FileName);
            Array.Clear(json, 0, json.Length);
        }
        static void Clear() { if (File.Exists(FileName)) File.Delete(FileName); }
        public static void Recover() {
            if (!File.Exists(FileName)) return;
            byte[] value = ProtectedData.Unprotect(File.ReadAllBytes(FileName), Entropy, DataProtectionScope.CurrentUser);
            try {
                var serializer = new JavaScriptSerializer();
                ProxyBackup backup = serializer.Deserialize<ProxyBackup>(Encoding.UTF8.GetString(value));
                // The backup is used only if it holds both states and its applied auto-config URL
                // points at 127.0.0.1.
                if (backup == null || backup.Previous == null || backup.Applied == null ||
                    !backup.Applied.AutoUrl.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                    throw new InvalidOperationException("Не удалось восстановить прежний прокси. Проверьте параметры сети Windows.");
                CreateLease().Recover(backup);
            } finally { Array.Clear(value, 0, value.Length); }
        }
    }
}
