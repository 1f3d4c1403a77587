using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace DalriBex.Catering
{
    /// <summary>
    /// Line glyphs drawn on a 24 × 24 grid. Each kind is a list of strokes separated by '|':
    /// "l x y x y …" a polyline, "z x y x y …" a closed one, "c x y r" a circle,
    /// "r x y w h" a rounded box, "a x y w h start sweep" an arc.
    /// </summary>
    internal static class UiIcons
    {
        static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>
        {
            { "back", "l 15 5 8 12 15 19" },
            { "left", "l 15 5 8 12 15 19" },
            { "down", "l 6 9 12 15 18 9" },
            { "plus", "l 12 5 12 19|l 5 12 19 12" },
            { "minus", "l 5 12 19 12" },
            { "close", "l 6 6 18 18|l 18 6 6 18" },
            { "check", "l 5 12 10 17 19 7" },
            { "bell", "l 6 17 6 11 7 8 9 6 12 5 15 6 17 8 18 11 18 17 20 19 4 19 6 17|l 10 21 14 21" },
            { "cart", "l 2 4 5 4 7 15 18 15 20 7 6 7|c 8 19 1.5|c 17 19 1.5" },
            { "clock", "c 12 12 9|l 12 7 12 12 15 14" },
            { "coupon", "z 3 7 21 7 21 10 19.5 12 21 14 21 17 3 17 3 14 4.5 12 3 10|l 10 7 10 17" },
            { "expand", "l 4 9 4 4 9 4|l 15 4 20 4 20 9|l 20 15 20 20 15 20|l 9 20 4 20 4 15" },
            { "fire", "z 12 3 16 8 18 13 17 17 14 20 10 20 7 17 6 13 8 9 10 11 12 3" },
            { "gift", "r 4 9 16 11|l 3 9 21 9|l 12 9 12 20|l 12 9 9 5 7 6 8 9|l 12 9 15 5 17 6 16 9" },
            { "grid", "r 4 4 7 7|r 13 4 7 7|r 4 13 7 7|r 13 13 7 7" },
            { "lock", "r 5 11 14 10|a 8 4 8 10 180 180|l 8 9 8 11|l 16 9 16 11" },
            { "logout", "l 10 4 5 4 5 20 10 20|l 9 12 20 12|l 16 8 20 12 16 16" },
            { "member", "c 12 8 4|a 5 13 14 14 180 180|l 17 4 20 4" },
            { "user", "c 12 8 4|a 5 13 14 14 180 180" },
            { "people", "c 9 8 3.5|a 3 13 12 12 180 180|c 17 9 2.5|a 14 14 8 9 200 140" },
            { "move", "l 4 8 20 8|l 16 4 20 8 16 12|l 20 16 4 16|l 8 12 4 16 8 20" },
            { "note", "z 5 3 15 3 19 7 19 21 5 21|l 8 11 16 11|l 8 15 16 15" },
            { "pause", "l 9 5 9 19|l 15 5 15 19" },
            { "print", "l 7 9 7 3 17 3 17 9|r 3 9 18 8|r 7 14 10 7" },
            { "receipt", "z 5 3 19 3 19 21 16 19 14 21 12 19 10 21 8 19 5 21|l 8 8 16 8|l 8 12 16 12" },
            { "scale", "z 4 20 20 20 18 9 6 9|c 12 14 2.5|l 12 9 12 5|l 8 5 16 5" },
            { "scan", "l 3 8 3 3 8 3|l 16 3 21 3 21 8|l 21 16 21 21 16 21|l 8 21 3 21 3 16|l 6 12 18 12" },
            { "search", "c 10.5 10.5 6|l 15 15 20 20" },
            { "server", "r 4 4 16 7|r 4 13 16 7|l 7 7.5 8 7.5|l 7 16.5 8 16.5" },
            { "settings", "c 12 12 3|c 12 12 7.5|l 12 2 12 4.5|l 12 19.5 12 22|l 2 12 4.5 12|l 19.5 12 22 12|l 5 5 6.7 6.7|l 17.3 17.3 19 19|l 19 5 17.3 6.7|l 6.7 17.3 5 19" },
            { "stock", "z 12 3 20 7 20 17 12 21 4 17 4 7|l 4 7 12 11 20 7|l 12 11 12 21" },
            { "sync", "a 4 4 16 16 200 250|l 20 4 20 9 15 9" },
            { "table", "r 3 7 18 5|l 6 12 6 20|l 18 12 18 20" },
            { "trash", "l 4 6 20 6|l 9 6 9 3 15 3 15 6|z 6 6 7 21 17 21 18 6|l 10 10 10 17|l 14 10 14 17" },
            { "wallet", "r 3 6 18 14|l 3 10 21 10|c 16.5 15 1" },
        };

        public static void Draw(Graphics g, string kind, Rectangle r, Color color)
        {
            string spec;
            if (string.IsNullOrEmpty(kind) || !Glyphs.TryGetValue(kind, out spec) || r.Width <= 0 || r.Height <= 0) return;
            float k = Math.Min(r.Width, r.Height) / 24f;
            float ox = r.X + (r.Width - 24 * k) / 2, oy = r.Y + (r.Height - 24 * k) / 2;
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(color, Math.Max(1.2f, 1.8f * k)))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                foreach (string stroke in spec.Split('|'))
                {
                    string[] t = stroke.Split(' ');
                    var n = new float[t.Length - 1];
                    for (int i = 1; i < t.Length; i++) n[i - 1] = float.Parse(t[i], CultureInfo.InvariantCulture);
                    var pts = new PointF[n.Length / 2];
                    for (int i = 0; i < pts.Length; i++) pts[i] = new PointF(ox + n[i * 2] * k, oy + n[i * 2 + 1] * k);
                    switch (t[0])
                    {
                        case "l": g.DrawLines(pen, pts); break;
                        case "z": g.DrawPolygon(pen, pts); break;
                        case "c": g.DrawEllipse(pen, ox + (n[0] - n[2]) * k, oy + (n[1] - n[2]) * k, n[2] * 2 * k, n[2] * 2 * k); break;
                        case "r": using (GraphicsPath p = Theme.Round(new RectangleF(pts[0].X, pts[0].Y, n[2] * k, n[3] * k), 2 * k)) g.DrawPath(pen, p); break;
                        case "a": g.DrawArc(pen, pts[0].X, pts[0].Y, n[2] * k, n[3] * k, n[4], n[5]); break;
                    }
                }
            }
            g.SmoothingMode = old;
        }
    }
}
