/*
 * Splits a command line into argument strings with shell32, copies each returned pointer into a
 * managed string, then frees the native block.
 */
using System;
using System.Runtime.InteropServices;

namespace Quaratra;

/// <summary>
/// Splits a command line (such as a service ImagePath) the way Windows does, with
/// CommandLineToArgvW.
/// </summary>
internal static class NativeCommandLine
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CommandLineToArgvW(string commandLine, out int count);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);

    internal static string[] Split(string commandLine)
    {
        IntPtr argv = CommandLineToArgvW(commandLine, out int count);
        // A zero pointer means the split failed, and Win32Exception reads the error kept by
        // SetLastError.
        if (argv == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
        try
        {
            string[] result = new string[count];
            // Entry i sits at byte offset i times the pointer size.
            for (int i = 0; i < count; i++) result[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size));
            return result;
        }
        finally { LocalFree(argv); }
    }
}
