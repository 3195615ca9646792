/*
 * Manages the per-user QuaratraVPN folders under local application data and the machine folder
 * under common application data. Every path goes through OwnedFolder, which requires a direct
 * QuaratraVPN child with no link among its ancestors. Deletion first checks the whole tree for
 * reparse points, then deletes while checking each entry again. A logout.pending marker records a
 * sign-out whose clearing failed. DeleteTree removes that marker last in its folder, so it
 * survives until everything else is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Quaratra {
    public static class LocalAccountData {
        public static bool LogoutPending { get { return LogoutPendingAt(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)); } }
        internal static bool LogoutPendingAt(string parent) {
            string folder = OwnedFolder(parent);
            string marker = Path.Combine(folder, "logout.pending");
            // A file or a directory at the marker path both count as pending.
            return File.Exists(marker) || Directory.Exists(marker);
        }
        public static void MarkLogoutPending() {
            MarkLogoutPendingAt(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        internal static void MarkLogoutPendingAt(string parent) {
            string folder = OwnedFolder(parent);
            LocalStore.SecureDirectory(folder, false);
            string marker = Path.Combine(folder, "logout.pending");
            // An existing marker that is a directory or a link is refused rather than written
            // through; a plain file is overwritten.
            if (File.Exists(marker) || Directory.Exists(marker)) {
                FileAttributes attributes = File.GetAttributes(marker);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("Не удалось безопасно сохранить состояние выхода.");
            }
            File.WriteAllText(marker, "1");
        }
        internal static string OwnedFolder(string localApplicationData) {
            // Empty or relative paths are rejected, so the folder never resolves against the
            // working directory.
            if (string.IsNullOrWhiteSpace(localApplicationData) || !Path.IsPathRooted(localApplicationData))
                throw new IOException("Некорректный каталог данных Потока.");
            // Trailing separators are trimmed so that a parent given with or without its final
            // slash compares equal to the folder's directory name.
            string parent = Path.GetFullPath(localApplicationData).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string folder = Path.GetFullPath(Path.Combine(parent, "QuaratraVPN"));
            // Guards against a parent path that would make the combined folder resolve somewhere
            // other than a direct "QuaratraVPN" child.
            if (!string.Equals(Path.GetDirectoryName(folder), parent, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(folder) != "QuaratraVPN")
                throw new IOException("Некорректный каталог данных Потока.");
            // No existing ancestor, the folder itself included, may be a reparse point.
            CheckAncestors(folder);
            return folder;
        }
        private static void CheckAncestors(string path) {
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Очистка отменена: каталог данных является ссылкой.");
        }
        internal static void DeleteOwnedFolder(string localApplicationData) {
            string folder = OwnedFolder(localApplicationData);
            if (!Directory.Exists(folder)) return;
            // The whole tree is scanned before anything is deleted, so a link anywhere aborts with
            // nothing removed.
            ValidateTree(folder);
            DeleteTree(folder);
        }
        private static void ValidateTree(string folder) {
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder)) {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Очистка отменена: в данных Потока обнаружена ссылка.");
                if ((attributes & FileAttributes.Directory) != 0) ValidateTree(entry);
            }
        }
        private static void DeleteTree(string folder) {
            // Ancestors and entries are checked again during deletion. A change since validation
            // aborts partway, and files already removed stay removed.
            CheckAncestors(folder);
            string marker = null;
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder)) {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Очистка отменена: данные изменились.");
                if ((attributes & FileAttributes.Directory) != 0) DeleteTree(entry);
                else if (Path.GetFileName(entry) == "logout.pending") marker = entry;
                else File.Delete(entry);
            }
            if (marker != null) File.Delete(marker);
            // This is a non-recursive delete, so it throws unless the folder is empty by now.
            Directory.Delete(folder, false);
        }
        /// <summary>
        /// Removes only the three credential files and leaves the rest of the folder. Absent files
        /// are skipped. A link among them throws, possibly after earlier files are already gone.
        /// </summary>
        public static void ClearIdentity() {
            string folder = OwnedFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            foreach (string name in new[] { "device.dat", "pending.dat", "bootstrap-pending.dat" }) {
                string path = Path.Combine(folder, name);
                if (!File.Exists(path)) continue;
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Данные доступа являются ссылкой.");
                File.Delete(path);
            }
        }
        public static void ClearCurrent() {
            try {
                ProxyRecovery.Recover();
                DesktopPreferences.SetStartsWithWindows(System.Reflection.Assembly.GetExecutingAssembly().Location, false);
                DeleteOwnedFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            } catch {
                try { MarkLogoutPending(); } catch { }
                throw;
            }
        }
        public static void ClearInstallationUsers() {
            // The case-insensitive set drops duplicates, such as the current user's folder also
            // listed in ProfileList.
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string current = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            folders.Add(current);
            using (RegistryKey profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")) {
                if (profiles != null)
                    foreach (string name in profiles.GetSubKeyNames()) {
                        using (RegistryKey profile = profiles.OpenSubKey(name)) {
                            // Each ProfileImagePath, with environment variables expanded, gives a
                            // path such as C:\Users\name\AppData\Local. Empty or relative values
                            // are skipped.
                            string path = profile == null ? null : profile.GetValue("ProfileImagePath") as string;
                            if (string.IsNullOrWhiteSpace(path)) continue;
                            path = Environment.ExpandEnvironmentVariables(path);
                            if (!Path.IsPathRooted(path)) continue;
                            folders.Add(Path.Combine(path, "AppData", "Local"));
                        }
                    }
            }
            // This first pass checks every folder before any deletion. A link, or another user's
            // proxy-backup.dat, aborts with nothing deleted, because that user's proxy must be
            // restored under their own account.
            foreach (string folder in folders) {
                string owned = OwnedFolder(folder);
                if (!Directory.Exists(owned)) continue;
                ValidateTree(owned);
                if (!string.Equals(Path.GetFullPath(folder), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(Path.Combine(owned, "proxy-backup.dat")))
                    throw new IOException("Сначала откройте Поток под исходной учётной записью Windows и завершите его через «Выйти» для восстановления прокси.");
            }
            // The second pass deletes, with each folder validated again by DeleteOwnedFolder.
            foreach (string folder in folders) DeleteOwnedFolder(folder);
        }
        internal static void ClearMachineFolder() {
            string folder = OwnedFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            if (!Directory.Exists(folder)) return;
            ValidateTree(folder);
            string lockPath = Path.Combine(folder, "full-vpn.lock");
            // full-vpn.lock is opened with no sharing for the whole clear, so another opener of
            // that file can't work in the folder meanwhile. The tree is validated again once the
            // lock is held, and the lock file itself is kept.
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                ValidateTree(folder);
                foreach (string entry in Directory.EnumerateFileSystemEntries(folder)) {
                    if (string.Equals(entry, lockPath, StringComparison.OrdinalIgnoreCase)) continue;
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Данные VPN изменились во время очистки.");
                    if ((attributes & FileAttributes.Directory) != 0) DeleteTree(entry);
                    else File.Delete(entry);
                }
            }
        }
    }
}
