/*
 * Sends raw bytes to a Windows print queue through the winspool spooler API. A drawer-kick byte
 * sequence goes either to such a queue or, for LPT names, straight to the port through LptRaw.
 * Send opens the printer, starts a one-page RAW document and writes the bytes. It undoes each step
 * it started in reverse order.
 */
using System;
using System.Runtime.InteropServices;

namespace DalriBex.Catering
{
    internal static class RawPrinter
    {
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, DOCINFOW di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Passed by reference as the level-1 document info for StartDocPrinter. pOutputFile is
        /// left null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFOW
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        public static void KickDrawer(string printerName)
        {
            // A blank printer name means no drawer, so the call returns quietly.
            if (string.IsNullOrWhiteSpace(printerName)) return;
            var b = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            if (DocPrinter.IsLptPort(printerName))
            {
                // Every port error is swallowed, so a missing or busy LPT port does not disturb
                // the caller.
                try { LptRaw.Write(printerName, b); } catch { }
                return;
            }
            // Like a queue that won't open: no winspool (Mono on Linux), no drawer to kick.
            try { Send(printerName, b); } catch (DllNotFoundException) { }
        }

        public static void Send(string printerName, byte[] bytes)
        {
            IntPtr h;
            // A queue that fails to open counts as absent: Send returns with nothing written and
            // no exception.
            if (!OpenPrinter(printerName, out h, IntPtr.Zero)) return;
            try
            {
                var di = new DOCINFOW();
                di.pDocName = "DalriBex";
                // The RAW data type sends the bytes to the printer without the driver changing
                // them.
                di.pDataType = "RAW";
                // Each failed step returns early, and the finally blocks still end the document
                // and close the printer handle that were opened.
                if (!StartDocPrinter(h, 1, di)) return;
                try
                {
                    if (!StartPagePrinter(h)) return;
                    int w;
                    WritePrinter(h, bytes, bytes.Length, out w);
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
