/*
 * Wraps an EscPosRaster image in an initialize command and a four-line feed, then sends the whole
 * job to the named port in one LptRaw.Write call.
 */
using System.Collections.Generic;
using System.Drawing;

namespace DalriBex.Catering
{
    internal static class LptEscPos
    {
        public static void PrintBitmap(Bitmap bmp, string portName)
        {
            if (bmp == null) return;
            // Full ESC @ reset before the raster.
            byte[] raster = EscPosRaster.FromBitmap(bmp);
            var doc = new List<byte>();
            doc.Add(0x1B); doc.Add(0x40);       // ESC @  initialize
            doc.AddRange(raster);
            doc.Add(0x1B); doc.Add(0x64); doc.Add(0x04); // feed 4 lines
            LptRaw.Write(portName, doc.ToArray());
        }
    }
}
