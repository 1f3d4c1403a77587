/*
 * Opens a port such as LPT1 as a Win32 device through kernel32 and writes a byte buffer to it in
 * one synchronous call. Any failure to open or write becomes a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalriBex.Catering
{
    internal static class LptRaw
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share,
            IntPtr security, uint disp, uint flags, IntPtr tmpl);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(IntPtr handle, byte[] buffer, int size,
            out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        const uint GenericWrite = 0x40000000;
        const uint OpenExisting = 3;
        const uint FileShareWrite = 2;

        public static void Write(string port, byte[] data)
        {
            // Null or empty data returns before the port is opened.
            if (data == null || data.Length == 0) return;
            string p = (port ?? "").Trim();
            // Turns the name into a device path: "LPT1:" and " LPT1 " both become \\.\LPT1, and a
            // name already starting with \\.\ is not prefixed again.
            if (p.EndsWith(":")) p = p.Substring(0, p.Length - 1);
            if (!p.StartsWith("\\\\.\\", StringComparison.Ordinal))
                p = "\\\\.\\" + p;

            IntPtr h = CreateFile(p, GenericWrite, FileShareWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            // CreateFile reports failure as INVALID_HANDLE_VALUE, which is -1 and so negative
            // here.
            if (h == IntPtr.Zero || h.ToInt64() < 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                int written;
                if (!WriteFile(h, data, data.Length, out written, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { CloseHandle(h); }
        }
    }
}
