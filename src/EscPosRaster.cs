/*
 * Turns a bitmap into one ESC/POS GS v 0 raster command. The image is shrunk to a thermal head
 * width and drawn on white, then each row is packed into bits with the leftmost pixel in the high
 * bit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DalriBex.Catering
{
    // Bitmap -> ESC/POS GS v 0 raster for direct LPT printing.
    internal static class EscPosRaster
    {
        public static byte[] FromBitmap(Bitmap source)
        {
            // Thermal head width: 576 dots for 80mm, 384 for 58mm.
            int targetWidth = source.Width > 576 ? 576 : source.Width > 384 ? 384 : source.Width;
            // For example, a 600-wide image shrinks to 576, a 500-wide one to 384, and a 300-wide
            // one keeps its size. The height follows the same ratio and is at least 1.
            float scale = (float)targetWidth / source.Width;
            int targetHeight = Math.Max(1, (int)(source.Height * scale));
            using (var b = new Bitmap(targetWidth, targetHeight))
            using (var g = Graphics.FromImage(b))
            {
                // A new bitmap starts transparent black, which would read as dark, so white keeps
                // transparent source areas blank.
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, targetWidth, targetHeight);

                int bytesPerRow = (targetWidth + 7) / 8;
                var bytes = new List<byte>();
                bytes.Add(0x1D); bytes.Add(0x76); bytes.Add(0x30); bytes.Add(0x00);
                // Width in bytes, then height in dots, each low byte first; 576 dots wide gives 72
                // bytes, sent as 0x48, 0x00.
                bytes.Add((byte)(bytesPerRow & 0xFF));
                bytes.Add((byte)(bytesPerRow >> 8));
                bytes.Add((byte)(targetHeight & 0xFF));
                bytes.Add((byte)(targetHeight >> 8));

                for (int y = 0; y < targetHeight; y++)
                {
                    for (int by = 0; by < bytesPerRow; by++)
                    {
                        byte val = 0;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = by * 8 + bit;
                            if (x >= targetWidth) continue;
                            var px = b.GetPixel(x, y);
                            // A pixel prints when its RGB sum is under 620. Pure white sums to 765
                            // and stays clear.
                            if (px.R + px.G + px.B < 620)
                                val |= (byte)(0x80 >> bit);
                        }
                        bytes.Add(val);
                    }
                }
                return bytes.ToArray();
            }
        }
    }
}
