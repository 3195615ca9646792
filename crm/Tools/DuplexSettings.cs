/*
 * Changes a printer's per-user default duplex setting through winspool P/Invoke. It opens the
 * printer, reads its current DEVMODE, patches the duplex field, lets the driver merge the change
 * and writes the result back as PRINTER_INFO_9. Failures are reported in the out error text with
 * the Win32 error code, not by exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace MyDuplexSettings
{
    /// <summary>Sets a printer's default duplex mode (1 one-sided, 2 two-sided) through winspool.</summary>
    public class DuplexSettings
    {
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string name, IntPtr outMode, IntPtr inMode, int mode);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool SetPrinter(IntPtr printer, int level, IntPtr info, int command);

        /// <summary>error is empty on success, else what failed.</summary>
        public void SetPrinterDuplex(string printerName, short duplex, out string error)
        {
            error = "";
            if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            {
                error = "OpenPrinter: " + Marshal.GetLastWin32Error();
                return;
            }
            // Called with mode 0 and no buffers, DocumentProperties returns the DEVMODE size this
            // driver needs, its private data included, so the buffer is sized from that.
            var devMode = Marshal.AllocHGlobal(DocumentProperties(IntPtr.Zero, printer, printerName, IntPtr.Zero, IntPtr.Zero, 0));
            var info = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                // Mode 2 (DM_OUT_BUFFER) fills devMode with the current settings. The 10 below is
                // DM_IN_BUFFER plus DM_OUT_BUFFER, so the driver takes the patched copy and writes
                // the merged result back into the same buffer.
                DocumentProperties(IntPtr.Zero, printer, printerName, devMode, IntPtr.Zero, 2);
                // DEVMODEW: dmFields at byte 72 (DM_DUPLEX = 0x1000), dmDuplex at byte 94.
                Marshal.WriteInt32(devMode, 72, Marshal.ReadInt32(devMode, 72) | 0x1000);
                Marshal.WriteInt16(devMode, 94, duplex);
                DocumentProperties(IntPtr.Zero, printer, printerName, devMode, devMode, 10);
                // PRINTER_INFO_9 holds only a DEVMODE pointer, so a pointer-sized block carrying
                // devMode serves as the level 9 structure.
                Marshal.WriteIntPtr(info, devMode);
                if (!SetPrinter(printer, 9, info, 0)) error = "SetPrinter: " + Marshal.GetLastWin32Error();
            }
            finally
            {
                Marshal.FreeHGlobal(info);
                Marshal.FreeHGlobal(devMode);
                ClosePrinter(printer);
            }
        }
    }
}
