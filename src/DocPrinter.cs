using System;
using System.Drawing;
using System.Drawing.Printing;

namespace DalriBex.Catering
{
    // Sends a bitmap to a physical printer.
    //
    // Two routes:
    //  1. A bitmap through System.Drawing for Windows print queues.
    //  2. LPT1: and its siblings are not Windows print queues, so for LPT
    //     ports we emit ESC/POS raster raw over the port.
    internal static class DocPrinter
    {
        /// <summary>
        /// Upper-casing lets "lpt1:" match, and the device-path form "\\.\LPT1" is accepted as well
        /// as "LPT1".
        /// </summary>
        public static bool IsLptPort(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim().ToUpperInvariant();
            return name.StartsWith("LPT") || name.StartsWith("\\\\.\\LPT");
        }

        public static void PrintBitmap(Bitmap bmp, string printerName)
        {
            if (bmp == null) return;

            if (IsLptPort(printerName))
            {
                LptEscPos.PrintBitmap(bmp, printerName);
                return;
            }

            var doc = new PrintDocument();
            // A blank or null name leaves the system default printer selected.
            if (!string.IsNullOrWhiteSpace(printerName))
                doc.PrinterSettings.PrinterName = printerName;

            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.PrintPage += (sender, e) =>
            {
                // Scale the render down to the page width if needed, never up.
                var area = e.MarginBounds;
                // A 1200-dot bitmap on an 800-unit-wide area gets scale 0.667. Narrower bitmaps
                // keep scale 1, and height uses the same factor so aspect is kept.
                float scale = Math.Min((float)area.Width / bmp.Width, 1f);
                e.Graphics.DrawImage(bmp, area.Left, area.Top,
                    bmp.Width * scale, bmp.Height * scale);
                // The whole bitmap goes on one page.
                e.HasMorePages = false;
            };
            doc.Print();
        }
    }
}
