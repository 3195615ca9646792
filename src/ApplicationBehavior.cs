/*
 * Lets a later launch bring the running instance's window forward, and manages this program's
 * entry in the current user's Windows Run key, which starts it in the background at login.
 * DesktopPreferences builds one canonical command line, and it writes or deletes the Run value
 * only when that value matches the command. DesktopWakeup owns a named auto-reset event for each
 * user. The running instance waits on that event and restores its form, while ShowExisting, called
 * from a second launch, sets it.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quaratra;

public static class DesktopPreferences
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Quaratra";

    public static string StartupCommand(string executable)
    {
        // Quotes, CR or LF would break the quoted command, and a relative path would resolve
        // against an unknown directory. For example, C:\App\q.exe yields "C:\App\q.exe"
        // --background.
        if (string.IsNullOrWhiteSpace(executable) || executable.IndexOf('"') >= 0 || executable.IndexOf('\r') >= 0 ||
            executable.IndexOf('\n') >= 0 || !Path.IsPathRooted(executable)) throw new ArgumentException("Некорректный путь приложения.");
        return "\"" + Path.GetFullPath(executable) + "\" --background";
    }

    public static bool StartsWithWindows(string executable)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey, false))
            return key != null && string.Equals(key.GetValue(ValueName) as string, StartupCommand(executable), StringComparison.OrdinalIgnoreCase);
    }

    public static void SetStartsWithWindows(string executable, bool enabled)
    {
        var command = StartupCommand(executable);
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (key == null) throw new InvalidOperationException("Не удалось изменить автозапуск Windows.");
            if (enabled) key.SetValue(ValueName, command, RegistryValueKind.String);
            else if (string.Equals(key.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
                key.DeleteValue(ValueName, false);
        }
    }

    public static void RemoveOwnedStartup(string executable)
    {
        SetStartsWithWindows(executable, false);
        // Other users' hives are touched only when running as administrator.
        if (!Engine.IsAdministrator) return;
        var command = StartupCommand(executable);
        foreach (var user in Registry.Users.GetSubKeyNames())
        {
            // Registry.Users lists loaded hives only. The S-1-5-21- prefix keeps ordinary account
            // SIDs, and the _Classes suffix skips each user's class hive.
            if (!user.StartsWith("S-1-5-21-", StringComparison.Ordinal) || user.EndsWith("_Classes", StringComparison.Ordinal)) continue;
            using (var key = Registry.Users.OpenSubKey(user + @"\Software\Microsoft\Windows\CurrentVersion\Run", true))
                if (key != null && string.Equals(key.GetValue(ValueName) as string, command, StringComparison.OrdinalIgnoreCase))
                    key.DeleteValue(ValueName, false);
        }
    }
}

public sealed class DesktopWakeup : IDisposable
{
    private readonly EventWaitHandle signal;
    private readonly RegisteredWaitHandle registration;
    private readonly FileSystemWatcher unixWake;
    /// <summary>
    /// The user's identity in the name gives each user a separate event.
    /// </summary>
    private static string Name { get { return @"Local\QuaratraVPN.Show." + LocalStore.CurrentUser().Value; } }

    public DesktopWakeup(MainForm form) : this(form, form.RestoreFromTray) { }
    public DesktopWakeup(Form form, Action restore)
    {
        var security = new System.Security.AccessControl.EventWaitHandleSecurity();
        security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(LocalStore.CurrentUser(),
            System.Security.AccessControl.EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.EventWaitHandleRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        bool created;
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name, out created, security);
        // A timeout of -1 waits indefinitely, and executeOnlyOnce false re-arms the wait, so every
        // Set triggers one restore, which is marshalled from the pool thread to the UI thread.
        registration = ThreadPool.RegisterWaitForSingleObject(signal, delegate
        {
            // If the form is torn down between the check and BeginInvoke, the call throws and that
            // wakeup is dropped.
            try { if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke(restore); }
            catch (InvalidOperationException) { }
        }, null, -1, false);
        // Mono on Unix keeps named events inside one process, so there a second launch writes a
        // file of the event's name instead, and a watcher on it sets the event.
        if (UnixMutex.Unix)
        {
            unixWake = new FileSystemWatcher(Path.GetTempPath(), WakeFile);
            FileSystemEventHandler wake = delegate { signal.Set(); };
            unixWake.Created += wake; unixWake.Changed += wake;
            unixWake.EnableRaisingEvents = true;
        }
    }
    private static string WakeFile { get { return Name.Replace('\\', '.'); } }

    public static bool ShowExisting()
    {
        // Writing the current ticks changes the file on every call, so an existing file still
        // raises Changed.
        if (UnixMutex.Unix) { File.WriteAllText(Path.Combine(Path.GetTempPath(), WakeFile), DateTime.UtcNow.Ticks.ToString()); return true; }
        // Returns false when no instance has created the event or access is refused.
        try { using (var existing = EventWaitHandle.OpenExisting(Name, System.Security.AccessControl.EventWaitHandleRights.Modify)) return existing.Set(); }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Unregisters the wait before disposing the event it waits on.
    /// </summary>
    public void Dispose() { registration.Unregister(null); signal.Dispose(); if (unixWake != null) unixWake.Dispose(); }
}
