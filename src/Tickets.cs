using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>What a customer ticket (receipt, pre-bill, reprint) carries.</summary>
    internal sealed class TicketDoc
    {
        public string Title = "";
        public string Table = "";
        public int Guests;
        public string OrderSn = "";
        public string When = "";
        public string Cashier = "";
        public string Member = "";
        public string Note = "";
        public string DueLabel = "";
        public string Due = "";
        public string Footer = "";
        public List<TicketLine> Lines = new List<TicketLine>();
        public List<KeyValuePair<string, string>> Totals = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> Payments = new List<KeyValuePair<string, string>>();
    }

    internal sealed class TicketLine
    {
        public string Name = "";
        public string Qty = "";
        public string Sub = "";
        public string Amount = "";
    }

    /// <summary>Draws tickets as bitmaps at the paper's dot width and sends them to a printer.</summary>
    internal static class Tickets
    {
        /// <summary>
        /// Empty when no user is signed in.
        /// </summary>
        public static string Cashier { get { return AppState.User == null ? "" : AppState.User.Display; } }

        public static string MemberText(Member m)
        {
            if (m == null) return "";
            // Without a name only the phone shows. Trim drops the trailing space when the phone is
            // empty.
            string who = m.Name.Length > 0 ? m.Name + " " + m.MaskedPhone : m.MaskedPhone;
            return who.Trim() + (m.Level.Length > 0 ? " · " + m.Level : "");
        }

        /// <summary>
        /// Gift lines print 0 and a comp mark. Weighed lines show the weight label instead of ×qty.
        /// </summary>
        public static TicketLine FromLine(OrderLine l)
        {
            var bits = new List<string>();
            if (l.SpecSummary.Length > 0) bits.Add(l.SpecSummary);
            if (l.RemarkTags.Length > 0) bits.Add(l.RemarkTags);
            if (l.Remarks.Length > 0) bits.Add(l.Remarks);
            return new TicketLine
            {
                Name = l.Name + (l.Gift ? Lang.L("（赠）", "（贈）", " (comp)") : ""),
                Qty = l.Weighed ? l.WeightLabel : "×" + l.Qty,
                Sub = string.Join(" · ", bits.ToArray()),
                Amount = Money.Show(l.Gift ? 0 : l.Amount)
            };
        }

        /// <summary>Dots across the head: 384 for 58 mm paper, 576 for 80 mm.</summary>
        static int Dots { get { return AppState.Device.PaperWidth == 58 ? 384 : 576; } }

        public static Bitmap Draw(TicketDoc d)
        {
            return Render(s =>
            {
                ShopInfo shop = AppState.Shop;
                if (shop != null)
                {
                    // The shop header prints only when shop info is loaded.
                    s.Center(shop.PrintName, 30, FontStyle.Bold);
                    if (shop.PrintPhone.Length > 0) s.Center(shop.PrintPhone, 20, FontStyle.Regular);
                }
                s.Center(d.Title, 26, FontStyle.Bold);
                s.Rule();
                s.Pair(Lang.L("桌号", "枱號", "Table"), d.Table + (d.Guests > 0 ? "  " + d.Guests + Lang.L(" 位", " 位", " pax") : ""), 22);
                if (d.OrderSn.Length > 0) s.Pair(Lang.L("单号", "單號", "Order"), d.OrderSn, 22);
                if (d.When.Length > 0) s.Pair(Lang.L("时间", "時間", "Time"), d.When, 22);
                if (d.Cashier.Length > 0) s.Pair(Lang.L("收银", "收銀", "Cashier"), d.Cashier, 22);
                if (d.Member.Length > 0) s.Pair(Lang.L("会员", "會員", "Member"), d.Member, 22);
                if (d.Note.Length > 0) s.Wrap(Lang.L("备注：", "備註：", "Note: ") + d.Note, 22, FontStyle.Regular, 0);
                s.Rule();
                foreach (TicketLine l in d.Lines)
                {
                    s.Pair(l.Name + "  " + l.Qty, l.Amount, 24);
                    if (l.Sub.Length > 0) s.Wrap(l.Sub, 20, FontStyle.Regular, 16);
                }
                s.Rule();
                foreach (KeyValuePair<string, string> t in d.Totals) s.Pair(t.Key, t.Value, 22);
                // The due line always prints, even when empty.
                s.Pair(d.DueLabel, d.Due, 30, FontStyle.Bold);
                foreach (KeyValuePair<string, string> p in d.Payments) s.Pair(p.Key, p.Value, 22);
                s.Rule();
                if (d.Footer.Length > 0) s.Center(d.Footer, 22, FontStyle.Regular);
                if (shop != null && shop.Notes.Length > 0) s.Wrap(shop.Notes, 20, FontStyle.Regular, 0);
            });
        }

        /// <summary>The kitchen's copy of a send: table, guests, time, each item large with what goes with it.</summary>
        public static Bitmap Kitchen(Visit visit, List<CartItem> items, bool hold)
        {
            return Render(s =>
            {
                // The hold banner goes first so it is the first thing torn off the printer.
                if (hold) s.Banner(Lang.L("等叫 · 暂不制作", "等叫 · 暫不製作", "HOLD · DO NOT FIRE"));
                s.Center(Lang.L("桌 ", "枱 ", "Table ") + visit.TableName, 40, FontStyle.Bold);
                s.Pair((visit.ZoneName.Length > 0 ? visit.ZoneName + "  " : "") + visit.Guests + Lang.L(" 位", " 位", " pax"),
                    DateTime.Now.ToString("MM-dd HH:mm"), 22);
                s.Rule();
                foreach (CartItem c in items)
                {
                    s.Pair(c.Name, c.Weighted ? c.WeightQty + " " + c.WeightUnit : "×" + c.Qty, 30, FontStyle.Bold);
                    var bits = new List<string>();
                    if (c.SpecSummary.Length > 0) bits.Add(c.SpecSummary);
                    if (c.Tags.Count > 0) bits.Add(string.Join(" ", c.Tags.ToArray()));
                    if (c.Remarks.Length > 0) bits.Add(c.Remarks);
                    if (bits.Count > 0) s.Wrap(string.Join(" · ", bits.ToArray()), 24, FontStyle.Regular, 16);
                }
                s.Rule();
                if (visit.Note.Length > 0) s.Wrap(Lang.L("整桌备注：", "整枱備註：", "Table note: ") + visit.Note, 24, FontStyle.Bold, 0);
            });
        }

        /// <summary>Prints in the background; a failure comes back through fail on the owner's thread.</summary>
        public static void Print(Control owner, Bitmap bmp, string printer, Action<Exception> fail)
        {
            // The background job disposes bmp after printing, so the caller must not use or
            // dispose it once passed.
            Bg.Run(owner, delegate { using (bmp) DocPrinter.PrintBitmap(bmp, printer); }, null, fail);
        }

        // Lays the ticket out twice: once to measure its height, once onto the bitmap.
        static Bitmap Render(Action<Sheet> body)
        {
            int height;
            // The body runs twice, once here with Draw off to only advance Y, so it must lay out
            // identically and have no side effects.
            using (var probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                var s = new Sheet(g, Dots);
                body(s);
                // Adds a 24-dot bottom margin below the last line.
                height = s.Y + 24;
            }
            var bmp = new Bitmap(Dots, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Single-bit text leaves no grey anti-aliased pixels on the printed dots.
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                body(new Sheet(g, Dots) { Draw = true });
            }
            return bmp;
        }

        sealed class Sheet
        {
            readonly Graphics g;
            readonly int width;
            const int Margin = 8;
            public bool Draw;
            public int Y = 12;

            /// <summary>
            /// The content width excludes both 8-dot margins, e.g. 384 becomes 368.
            /// </summary>
            public Sheet(Graphics g, int width) { this.g = g; this.width = width - Margin * 2; }

            /// <summary>
            /// Pixel units make px equal printer dots whatever the screen DPI.
            /// </summary>
            Font PixelFont(int px, FontStyle style) { return new Font(Theme.Family, px, style, GraphicsUnit.Pixel); }

            public void Center(string text, int px, FontStyle style)
            {
                using (Font f = PixelFont(px, style))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center })
                {
                    SizeF need = g.MeasureString(text, f, width);
                    if (Draw) g.DrawString(text, f, Brushes.Black, new RectangleF(Margin, Y, width, need.Height + 2), fmt);
                    // Y advances identically whether or not Draw is set, which keeps both passes
                    // the same height.
                    Y += (int)Math.Ceiling(need.Height) + 4;
                }
            }

            public void Wrap(string text, int px, FontStyle style, int indent)
            {
                using (Font f = PixelFont(px, style))
                {
                    SizeF need = g.MeasureString(text, f, width - indent);
                    if (Draw) g.DrawString(text, f, Brushes.Black, new RectangleF(Margin + indent, Y, width - indent, need.Height + 2));
                    Y += (int)Math.Ceiling(need.Height) + 4;
                }
            }

            /// <summary>Left text wrapped beside a right-aligned value; a value too wide to sit beside it goes under it.</summary>
            public void Pair(string left, string right, int px, FontStyle style = FontStyle.Regular)
            {
                using (Font f = PixelFont(px, style))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Far })
                {
                    float rw = g.MeasureString(right ?? "", f).Width;
                    // The left column gets at least a third of the width. At 368 wide with a
                    // 100-wide value, lw = 256; with a 300-wide value, lw = 122.
                    int lw = Math.Max(width / 3, width - (int)rw - 12);
                    SizeF need = g.MeasureString(left ?? "", f, lw);
                    // If the left text and value cannot sit side by side with 12 dots between, the
                    // value drops below the left text.
                    float vy = need.Width + 12 + (int)rw > width ? Y + need.Height : Y;
                    if (Draw)
                    {
                        g.DrawString(left ?? "", f, Brushes.Black, new RectangleF(Margin, Y, lw, need.Height + 2));
                        g.DrawString(right ?? "", f, Brushes.Black, new RectangleF(Margin, vy, width, f.Height + 2), fmt);
                    }
                    // Y moves past whichever of the two ends lower.
                    Y = (int)Math.Ceiling(Math.Max(Y + need.Height, vy + f.Height)) + 4;
                }
            }

            /// <summary>White text on a black band, for what the kitchen must not miss.</summary>
            public void Banner(string text)
            {
                using (Font f = PixelFont(30, FontStyle.Bold))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // The band is the font height plus 8 dots above and below.
                    int h = f.Height + 16;
                    if (Draw)
                    {
                        g.FillRectangle(Brushes.Black, Margin, Y, width, h);
                        g.DrawString(text, f, Brushes.White, new RectangleF(Margin, Y, width, h), fmt);
                    }
                    Y += h + 10;
                }
            }

            public void Rule()
            {
                // The rule gets 4 dots above and 10 below.
                Y += 4;
                if (Draw) using (var pen = new Pen(Color.Black, 2) { DashPattern = new float[] { 4, 3 } }) g.DrawLine(pen, Margin, Y, Margin + width, Y);
                Y += 10;
            }
        }
    }
}
