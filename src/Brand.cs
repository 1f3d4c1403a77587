/*
 * Supplies the application icon and two logo images, loading each once and caching it in a static
 * field. The logos come from embedded resources, with a second resource name as fallback, and are
 * cropped to their visible pixels. Failures are logged or yield null or an uncropped copy rather
 * than an exception.
 */
using System.Drawing;

namespace DalriBex.Catering
{
    static class Brand
    {
        static Image colorCached;
        static Image whiteCached;
        static Icon appIconCached;

        /// <summary>The icon of the running .exe, extracted once and cached. Null if extraction fails.</summary>
        public static Icon AppIcon()
        {
            // Only a successful extraction is cached, so a failure is retried on the next call.
            if (appIconCached != null) { return appIconCached; }
            try
            {
                string exe = System.Windows.Forms.Application.ExecutablePath;
                if (string.IsNullOrEmpty(exe)) { return null; }
                using (Icon extracted = Icon.ExtractAssociatedIcon(exe))
                {
                    // The clone outlives the disposal of the extracted icon at the end of the
                    // using block.
                    if (extracted != null) { appIconCached = (Icon)extracted.Clone(); }
                }
            }
            catch (System.Exception ex) { AppState.Log("icon " + ex.Message); }
            return appIconCached;
        }

        /// <summary>Gives a Form the application icon when one could be extracted.</summary>
        public static void ApplyFormIcon(System.Windows.Forms.Form form)
        {
            if (form == null) { return; }
            try { Icon icon = AppIcon(); if (icon != null) { form.Icon = icon; } }
            catch (System.Exception ex) { AppState.Log("icon " + ex.Message); }
        }

        /// <summary>Full-colour DalriBex mark, for light surfaces.</summary>
        public static Image ColorLogo()
        {
            if (colorCached != null) { return colorCached; }
            // If the resource is missing, both LoadRaw and CropOpaque give null, nothing is
            // cached, and loading is tried again on the next call.
            using (Image raw = LoadRaw("brand.dalribex-color.png")) { colorCached = CropOpaque(raw, skipWhite: true); }
            return colorCached;
        }

        /// <summary>Knockout mark for dark surfaces.</summary>
        public static Image WhiteLogo()
        {
            if (whiteCached != null) { return whiteCached; }
            using (Image raw = LoadRaw("brand.dalribex-white.png")) { whiteCached = CropOpaque(raw, skipWhite: false); }
            return whiteCached;
        }

        static Image LoadRaw(string name)
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                System.IO.Stream stream = asm.GetManifestResourceStream(name);
                if (stream == null) { stream = asm.GetManifestResourceStream("brand.posvoxlogo.png"); }
                if (stream == null) { return null; }
                // The image is decoded from an in-memory copy. Image.FromStream needs its stream
                // to stay open for the image's lifetime, which is why mem is not disposed.
                var mem = new System.IO.MemoryStream();
                using (stream) { stream.CopyTo(mem); }
                mem.Position = 0;
                return Image.FromStream(mem);
            }
            catch { return null; }
        }

        /// <summary>Crops the image to the bounding box of its visible pixels, plus a small padding.</summary>
        static Image CropOpaque(Image src, bool skipWhite = true)
        {
            if (src == null) { return null; }
            try
            {
                using (var bmp = new Bitmap(src))
                {
                    int left = bmp.Width, top = bmp.Height, right = 0, bottom = 0;
                    bool any = false;
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        for (int x = 0; x < bmp.Width; x++)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Pixels with alpha below 16 count as transparent. With skipWhite,
                            // near-white pixels (every channel above 248) count as background too.
                            if (c.A < 16) { continue; }
                            if (skipWhite && c.R > 248 && c.G > 248 && c.B > 248) { continue; }
                            any = true;
                            if (x < left) { left = x; }
                            if (y < top) { top = y; }
                            if (x > right) { right = x; }
                            if (y > bottom) { bottom = y; }
                        }
                    }
                    // With no visible pixel, an uncropped copy is returned.
                    if (!any) { return new Bitmap(src); }
                    const int pad = 2;
                    left = System.Math.Max(0, left - pad);
                    top = System.Math.Max(0, top - pad);
                    right = System.Math.Min(bmp.Width - 1, right + pad);
                    bottom = System.Math.Min(bmp.Height - 1, bottom + pad);
                    // For visible pixels at x 10–89 in a 100-wide image, the padded range 8–91
                    // gives width 84.
                    var rect = new Rectangle(left, top, right - left + 1, bottom - top + 1);
                    return bmp.Clone(rect, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                }
            }
            catch { return new Bitmap(src); }
        }
    }
}
