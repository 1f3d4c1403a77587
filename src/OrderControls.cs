/*
 * Draws the dishes, cart and sent-ticket panels of an ordering screen and turns taps on them into
 * events, with loose JSON readers and a user record alongside. Each list control owns an Items
 * list that SetItems replaces whole, then repaints. Hit testing recomputes the same geometry the
 * paint code uses (Cell and TileW/TileH in the grid, RowH and Stepper in the lists), so any layout
 * change must be made in both places. The controls never change the data: they raise Picked, Step,
 * Edit or SelectionChanged and expect the owner to call SetItems again. J reads values that may be
 * typed loosely, such as numbers sent as strings or arrays sent as JSON text, and returns empty,
 * zero or a fallback instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering
{
    // Grid of dish tiles: image (or an initial letter when the dish has no photo),
    // name, price, and a short tag for sold-out, weighed or option-carrying dishes.
    internal sealed class DishGrid : PaintedControl
    {
        /// <summary>
        /// Indexes here match Cell and HitAt. Assigning the field directly skips the hover reset
        /// and repaint that SetItems performs.
        /// </summary>
        public List<Dish> Items = new List<Dish>();
        /// <summary>
        /// Raised on a left-button release over a tile. The grid does not look at SoldOut itself,
        /// so the handler decides what picking a sold-out dish does.
        /// </summary>
        public event Action<Dish> Picked;
        /// <summary>
        /// Called for every tile on every paint to draw the in-cart count; null means no count
        /// discs. The grid cannot tell when counts change, so the owner must Invalidate after
        /// changing the cart.
        /// </summary>
        public Func<Dish, int> CountOf;

        /// <summary>
        /// Index of the tile under the mouse, or -1 for none; it only affects the border colour.
        /// </summary>
        private int hover = -1;

        public DishGrid()
        {
            BackColor = Theme.Page;
        }

        /// <summary>
        /// Static counterpart of Gap, used by PageSize because it has no instance. For example,
        /// scale 1.5 gives 15 and scale 1.25 gives 12, since the value is truncated.
        /// </summary>
        private static int GapOf(float scale)
        {
            return (int)(10 * scale);
        }

        /// <summary>
        /// Truncates like GapOf: 124 at scale 1.25 gives 155.
        /// </summary>
        private static int Sx(int px, float scale)
        {
            return (int)(px * scale);
        }

        // Column count for a width, from the menu columns setting (2..6).
        public static int ColumnCount(int width, float scale, int menuColumns)
        {
            // Clamps the setting, so 9 becomes 6 and 0 becomes 2.
            int want = Math.Max(2, Math.Min(6, menuColumns));
            // Never so narrow that a tile is unreadable.
            int fit = width / Math.Max(1, Sx(124, scale));
            // The floor of 2 wins over fit, so a 200-pixel-wide control still gets two columns,
            // each narrower than 124.
            return Math.Max(2, Math.Min(want, fit));
        }

        // How many dishes fit in one screenful, counted in whole rows.
        public static int PageSize(int width, int height, float scale, int menuColumns, bool images)
        {
            // An unsized control reports one item per page, so callers never receive 0.
            if (width <= 0 || height <= 0)
            {
                return 1;
            }
            int cols = ColumnCount(width, scale, menuColumns);
            int gap = GapOf(scale);
            // Each row costs a tile height plus one gap. Example: height 700 with images at scale
            // 1 gives 700 / 142 = 4 rows, and with 4 columns the page size is 16. Partial rows are
            // not counted.
            int tileH = (images ? Sx(132, scale) : Sx(92, scale)) + gap;
            int rows = Math.Max(1, height / tileH);
            return cols * rows;
        }

        private int Gap { get { return S(10); } }
        private int Columns
        {
            get
            {
                return ColumnCount(ClientSize.Width, AppState.UiScale, AppState.Device.MenuColumns);
            }
        }

        private int TileW
        {
            get
            {
                // Splits the width left after an S(8) margin and the gaps between columns; the
                // remainder pixels are dropped. Example: width 600, 4 columns, gap 10 gives (600 -
                // 8 - 30) / 4 = 140.
                return (ClientSize.Width - S(8) - Gap * (Columns - 1)) / Columns;
            }
        }

        // Dish photos can be turned off in the device settings; off makes tiles shorter.
        private bool Images { get { return AppState.Device.ShowDishImages; } }
        /// <summary>
        /// Fixed tile heights. Like TileW, this is recomputed on every call from the current device
        /// settings, so toggling images changes the layout on the next paint.
        /// </summary>
        private int TileH { get { return Images ? S(132) : S(92); } }

        /// <summary>
        /// A null list becomes empty. Hover is cleared because the old index may now point at a
        /// different dish or past the end.
        /// </summary>
        public void SetItems(List<Dish> items)
        {
            Items = items ?? new List<Dish>();
            hover = -1;
            Invalidate();
        }

        /// <summary>
        /// Row-major layout starting at 0,0, so the S(8) margin left by TileW ends up on the right.
        /// Example: i = 5 with 4 columns, TileW 140 and gap 10 gives col 1, row 1, x = 150, y =
        /// TileH + 10.
        /// </summary>
        private Rectangle Cell(int i)
        {
            int col = i % Columns;
            int row = i / Columns;
            return new Rectangle(col * (TileW + Gap), row * (TileH + Gap), TileW, TileH);
        }

        /// <summary>
        /// Divides by the cell pitch to find a candidate cell, then checks Contains to reject
        /// points in the gaps. Example: x = 145 with TileW 140 and gap 10 gives col 0, but Cell(0)
        /// ends at 140, so the result is -1.
        /// </summary>
        private int HitAt(Point p)
        {
            // A very narrow control can give TileW 0 or less; every point then misses.
            if (TileW <= 0)
            {
                return -1;
            }
            int col = p.X / (TileW + Gap);
            int row = p.Y / (TileH + Gap);
            // A small negative coordinate truncates toward zero into row or column 0. The Contains
            // test below rejects it.
            if (col < 0 || col >= Columns || row < 0)
            {
                return -1;
            }
            int i = row * Columns + col;
            // Rejects cells past the last dish in a partly filled final row.
            if (i >= Items.Count || !Cell(i).Contains(p))
            {
                return -1;
            }
            return i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = HitAt(e.Location);
            // Repaints only when the hovered tile changes, not on every mouse move.
            if (i != hover)
            {
                hover = i;
                Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Without this reset, a hover border would remain after the pointer leaves the
            // control.
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only the left button on release picks; other buttons are ignored.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            int i = HitAt(e.Location);
            if (i >= 0 && Picked != null)
            {
                Picked(Items[i]);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // The empty state is centred on the control: an icon ring above the middle, with the
            // heading and hint below it.
            if (Items.Count == 0)
            {
                int cy = ClientSize.Height / 2;
                Rectangle ring = new Rectangle(ClientSize.Width / 2 - S(30), cy - S(70), S(60), S(60));
                Theme.FillRound(g, Theme.Soft, Color.Transparent, ring, ring.Width / 2f);
                UiIcons.Draw(g, "grid", Rectangle.Inflate(ring, -S(17), -S(17)), Theme.Subtle);
                using (Font head = Theme.FontOf(11.5f, FontStyle.Bold))
                {
                    Theme.Text(g, Lang.L("没有菜品", "沒有菜品", "No dishes"), head, Theme.Ink2,
                        new Rectangle(0, cy + 2, ClientSize.Width, S(26)),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                using (Font body = Theme.FontOf(9.5f))
                {
                    Theme.Text(g, Lang.L("换个分类或搜索词试试", "換個分類或搜尋詞試試", "Try another category or search"),
                        body, Theme.Muted,
                        new Rectangle(S(20), cy + S(30), ClientSize.Width - S(40), S(44)),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                }
                return;
            }
            // Fonts are created once per paint, shared by all tiles, and disposed when the loop
            // ends.
            using (Font name = Theme.FontOf(10.5f, FontStyle.Bold))
            using (Font priceFont = Theme.FontOf(11.5f, FontStyle.Bold))
            using (Font badge = Theme.FontOf(8f, FontStyle.Bold))
            using (Font letter = Theme.FontOf(18f, FontStyle.Bold))
            {
                // Every dish is painted, including any that fall outside the visible area.
                for (int i = 0; i < Items.Count; i++)
                {
                    PaintTile(g, Items[i], Cell(i), i == hover, name, priceFont, badge, letter);
                }
            }
        }

        /// <summary>
        /// The drawing order matters because later parts overlay earlier ones: card, image or
        /// letter, sold-out veil, name, price and unit, flag chip, then the count disc on top of
        /// the image's corner.
        /// </summary>
        private void PaintTile(Graphics g, Dish d, Rectangle r, bool isHover, Font title, Font priceFont,
            Font badge, Font letter)
        {
            bool sold = d.SoldOut;
            // A sold-out tile keeps the plain border even when hovered.
            Color border = sold ? Theme.Line : (isHover ? Theme.Blue : Theme.Line);
            // The half-pixel inset keeps the 1-pixel border inside the cell instead of straddling
            // its edge.
            Theme.FillRound(g, sold ? Theme.Soft : Theme.Card, border,
                new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10f);

            int pad = S(10);
            int nameY = r.Y + pad;

            // When images are off, the name starts at pad below the top instead of under an image
            // band.
            if (Images)
            {
                Rectangle img = new Rectangle(r.X + 1, r.Y + 1, r.Width - 2, S(56));
                // An empty path skips the cache. A null result from the cache falls through to the
                // letter placeholder, the same as having no path.
                Image photo = d.Image.Length > 0 ? ImageCache.Get(d.Image, this) : null;
                // The clip is set inside Save/Restore so it does not cut off the name, price and
                // badges drawn after it.
                GraphicsState gs = g.Save();
                using (GraphicsPath clip = new GraphicsPath())
                {
                    float radius = 10f;
                    // Rounds only the two top corners, using the same 10 radius as the card, and
                    // keeps the bottom edge straight where the text area begins. The radius is not
                    // scaled.
                    clip.AddArc(img.X, img.Y, radius * 2, radius * 2, 180, 90);
                    clip.AddArc(img.Right - radius * 2, img.Y, radius * 2, radius * 2, 270, 90);
                    clip.AddLine(img.Right, img.Bottom, img.X, img.Bottom);
                    clip.CloseFigure();
                    g.SetClip(clip);
                    if (photo != null)
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Fit can return a rectangle larger than img; the clip trims the overflow.
                        g.DrawImage(photo, Fit(photo.Size, img));
                    }
                    else
                    {
                        // No photo: a tinted square with the dish's first letter.
                        Color tint = Theme.Accent(d.Name);
                        // An alpha of 26 out of 255 makes a faint wash of the accent tint, while
                        // the letter uses the full tint.
                        using (SolidBrush wash = new SolidBrush(Color.FromArgb(26, tint)))
                        {
                            g.FillRectangle(wash, img);
                        }
                        // Takes the first UTF-16 character, upper-cased with invariant rules. An
                        // empty name shows "?".
                        string ch = d.Name.Length > 0 ? d.Name.Substring(0, 1).ToUpperInvariant() : "?";
                        Theme.Text(g, ch, letter, tint, img,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
                g.Restore(gs);
                if (sold)
                {
                    // The veil is drawn after Restore, so it covers the whole image band, fading
                    // the photo or letter under it.
                    using (SolidBrush veil = new SolidBrush(Color.FromArgb(150, 255, 255, 255)))
                    {
                        g.FillRectangle(veil, img);
                    }
                }
                // The name starts 6 scaled pixels below the image band.
                nameY = img.Bottom + S(6);
            }

            int priceH = priceFont.Height;
            // The price row is anchored to the tile bottom, and the name gets whatever height
            // remains between nameY and that row.
            Rectangle priceR = new Rectangle(r.X + pad, r.Bottom - pad - priceH, r.Width - pad * 2, priceH);
            Theme.Text(g, d.Name, title, sold ? Theme.Subtle : Theme.Ink,
                new Rectangle(r.X + pad, nameY, r.Width - pad * 2, priceR.Y - nameY - 2),
                TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);

            // ListPrice is shown for every dish; weighed dishes add a per-unit suffix below.
            string price = Money.Show(d.ListPrice);
            Theme.Text(g, price, priceFont, sold ? Theme.Subtle : Theme.Ink, priceR,
                TextFormatFlags.VerticalCenter);
            if (d.Weighted)
            {
                // Measures the price with NoPadding so "/unit" starts 2 pixels after the visible
                // digits. The suffix box is S(50) wide.
                int w = TextRenderer.MeasureText(g, price, priceFont, Size.Empty,
                    TextFormatFlags.NoPadding).Width;
                using (Font u = Theme.FontOf(8.5f))
                {
                    Theme.Text(g, "/" + d.Unit, u, Theme.Muted,
                        new Rectangle(priceR.X + w + 2, priceR.Y + 1, S(50), priceH),
                        TextFormatFlags.VerticalCenter);
                }
            }

            // Bottom-right flags: a sold-out tile says so, a weighed dish carries a
            // warm badge, and a dish with options is flagged.
            string flag = sold ? Lang.L("售罄", "售罄", "Sold out") :
                          d.Weighted ? Lang.L("称重", "稱重", "Weigh") :
                          d.HasExtras ? Lang.L("规格", "規格", "Options") : "";
            // Only one flag is shown. Sold out outranks weighed, which outranks options, so a
            // sold-out weighed dish shows only "Sold out".
            if (flag.Length > 0)
            {
                Size sz = TextRenderer.MeasureText(g, flag, badge, Size.Empty, TextFormatFlags.NoPadding);
                // The chip is right-aligned at pad from the edge and vertically centred on the
                // price row, 18 scaled pixels tall with 5 pixels of padding each side of the text.
                Rectangle chip = new Rectangle(r.Right - pad - sz.Width - S(10),
                    priceR.Y + (priceH - S(18)) / 2, sz.Width + S(10), S(18));
                Color back = sold ? Theme.DangerSoft : (d.Weighted ? Theme.WarnSoft : Theme.Soft);
                Color fore = sold ? Theme.Danger : (d.Weighted ? Theme.Warn : Theme.Muted);
                Theme.FillRound(g, back, Color.Transparent, chip, S(9));
                Theme.Text(g, flag, badge, fore, chip,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // In-cart count: a small highlighted disc on the tile's top-right.
            int qty = CountOf != null ? CountOf(d) : 0;
            if (qty > 0)
            {
                string q = qty.ToString(CultureInfo.InvariantCulture);
                // The S(22) minimum makes one digit a circle. Longer counts widen into a pill:
                // text width plus 12.
                int cw = Math.Max(S(22), TextRenderer.MeasureText(g, q, badge, Size.Empty,
                    TextFormatFlags.NoPadding).Width + S(12));
                Rectangle disc = new Rectangle(r.Right - cw - S(6), r.Y + S(6), cw, S(22));
                Theme.FillRound(g, Theme.Blue, Color.White, disc, disc.Height / 2f);
                Theme.Text(g, q, badge, Color.White, disc,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Scales by the larger ratio so both sides cover the box, then centres. Example: a 400x300
        /// image in a 140x56 box gives scale max(0.35, 0.187) = 0.35, so it is drawn at 140x105
        /// with y offset (56 - 105) / 2 = -24. The top and bottom are cropped by the clip.
        /// </summary>
        private static Rectangle Fit(Size img, Rectangle box)
        {
            // Cover-crop rather than letterbox: a photographed dish should fill its tile.
            if (img.Width <= 0 || img.Height <= 0)
            {
                return box;
            }
            float scale = Math.Max((float)box.Width / img.Width, (float)box.Height / img.Height);
            int w = (int)(img.Width * scale);
            int h = (int)(img.Height * scale);
            return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }
    }

    // The cart: one row per unsent dish, with an inline quantity stepper and the
    // line total. Tapping a row outside the stepper raises Edit; weighed lines show
    // their weight instead of a stepper.
    internal sealed class CartList : ScrollList
    {
        /// <summary>
        /// Row i is drawn at i * RowH. Tap and OnPaint both index this list directly.
        /// </summary>
        public List<CartItem> Items = new List<CartItem>();
        /// <summary>
        /// The int is -1 from the minus button or +1 from the plus button. The owner applies it. At
        /// quantity 1 the minus draws a bin, but removing the line is left to the handler.
        /// </summary>
        public event Action<CartItem, int> Step;
        /// <summary>
        /// Raised for a tap anywhere outside the stepper buttons on a unit line, and for any tap on
        /// a weighed line.
        /// </summary>
        public event Action<CartItem> Edit;
        /// <summary>
        /// The selected line is matched by Key, so selection survives a SetItems that rebuilds the
        /// items, as long as keys are kept.
        /// </summary>
        public string SelectedKey = "";

        public CartList()
        {
            BackColor = Theme.Card;
        }

        /// <summary>
        /// A fixed row height, so both ContentH and the row index of a point come from plain
        /// multiplication and division.
        /// </summary>
        private int RowH { get { return S(66); } }

        protected override int ContentH
        {
            // Reported to the scrolling base as the total content height.
            get { return Items.Count * RowH; }
        }

        /// <summary>
        /// A non-empty reveal key selects that line and scrolls its row span into view. An empty
        /// key leaves SelectedKey as it was, even if that line is gone.
        /// </summary>
        public void SetItems(List<CartItem> items, string reveal)
        {
            Items = items ?? new List<CartItem>();
            if (!string.IsNullOrEmpty(reveal))
            {
                SelectedKey = reveal;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Key == reveal)
                    {
                        // The span passed is in content coordinates: the row for index 3 at RowH
                        // 66 is 198..264.
                        Reveal(i * RowH, (i + 1) * RowH);
                    }
                }
            }
            // Clamped after the list changes, since a shorter list can leave the old scroll offset
            // past the end.
            ClampOffset();
            Invalidate();
        }

        /// <summary>
        /// The stepper is 100 wide and 32 tall, placed left of an 84-pixel reserve for the line
        /// total plus a 10-pixel gap. Tap and OnPaint share it, so the hit areas match the drawn
        /// buttons.
        /// </summary>
        private Rectangle Stepper(Rectangle row)
        {
            int w = S(100);
            int btn = S(32);
            int reserve = S(84);
            return new Rectangle(row.Right - reserve - S(10) - w, row.Y + (row.Height - btn) / 2, w, btn);
        }

        protected override void Tap(Point p)
        {
            // Rows are placed at i * RowH with no scroll offset here, unlike in OnPaint, so p is
            // handled as a point in content space.
            int i = p.Y / Math.Max(1, RowH);
            if (i < 0 || i >= Items.Count)
            {
                return;
            }
            CartItem c = Items[i];
            Rectangle row = new Rectangle(0, i * RowH, ClientSize.Width - 6, RowH);
            // The selection moves before dispatch, so a row highlights even when the tap hits its
            // stepper.
            SelectedKey = c.Key;
            Invalidate();
            if (!c.Weighted)
            {
                Rectangle st = Stepper(row);
                // Minus and plus are square hit areas at the two ends of the stepper. A tap on the
                // quantity between them falls through to Edit.
                Rectangle minus = new Rectangle(st.X, st.Y, st.Height, st.Height);
                Rectangle plus = new Rectangle(st.Right - st.Height, st.Y, st.Height, st.Height);
                if (minus.Contains(p))
                {
                    if (Step != null) { Step(c, -1); }
                    return;
                }
                if (plus.Contains(p))
                {
                    if (Step != null) { Step(c, 1); }
                    return;
                }
            }
            if (Edit != null)
            {
                Edit(c);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (Items.Count == 0)
            {
                PaintEmpty(g, "cart", Lang.L("还没点菜", "仲未落單", "Nothing added yet"),
                    Lang.L("点左边的菜品加入，确认后按「下单」送厨房",
                        "撳左邊嘅菜品加入，確認後撳「落單」送廚房",
                        "Tap dishes on the left, then Send to kitchen"));
                return;
            }
            using (Font name = Theme.FontOf(11f, FontStyle.Bold))
            using (Font meta = Theme.FontOf(9f))
            using (Font lineTotal = Theme.FontOf(11.5f, FontStyle.Bold))
            using (Font qty = Theme.FontOf(11f, FontStyle.Bold))
            {
                // Starts at the first visible row. Example: offset 140 at RowH 66 starts at row 2.
                for (int i = Math.Max(0, offset / RowH); i < Items.Count; i++)
                {
                    Rectangle row = new Rectangle(0, i * RowH - offset, ClientSize.Width - 6, RowH);
                    // Stops once a row begins below the visible area.
                    if (row.Y > ClientSize.Height)
                    {
                        break;
                    }
                    CartItem c = Items[i];
                    if (c.Key == SelectedKey)
                    {
                        using (SolidBrush sel = new SolidBrush(Theme.BlueSoft))
                        {
                            g.FillRectangle(sel, row);
                        }
                        using (SolidBrush bar = new SolidBrush(Theme.Blue))
                        {
                            g.FillRectangle(bar, row.X, row.Y, 3, row.Height);
                        }
                    }
                    using (Pen rule = new Pen(Theme.Line))
                    {
                        g.DrawLine(rule, S(14), row.Bottom - 1, row.Right, row.Bottom - 1);
                    }
                    Rectangle st = Stepper(row);
                    int left = S(14);
                    int textRight = st.X - S(10);
                    int half = row.Height / 2;
                    Theme.Text(g, c.Name, name, Theme.Ink,
                        new Rectangle(left, row.Y + S(6), textRight - left, half - S(4)),
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);

                    // Second line: options, modifier tags, note. Anything the cashier set.
                    List<string> bits = new List<string>();
                    if (c.SpecSummary.Length > 0) { bits.Add(c.SpecSummary); }
                    if (c.Tags.Count > 0) { bits.Add(string.Join(" ", c.Tags.ToArray())); }
                    if (c.Remarks.Length > 0) { bits.Add(c.Remarks); }
                    // If nothing was set, the second line falls back to unit price and quantity;
                    // weighed lines omit "×qty". Set details use the warning colour so they stand
                    // out.
                    string second = bits.Count > 0 ? string.Join(" · ", bits.ToArray()) :
                        Money.Show(c.Price) + (c.Weighted ? "" : " ×" + c.Qty);
                    Theme.Text(g, second, meta, bits.Count > 0 ? Theme.Warn : Theme.Muted,
                        new Rectangle(left, row.Y + half + 2, textRight - left, half - S(8)),
                        TextFormatFlags.EndEllipsis);

                    if (c.Weighted)
                    {
                        Theme.FillRound(g, Theme.WarnSoft, Color.Transparent, st, st.Height / 2f);
                        // Shows the entered weight with its unit, or otherwise GoodsWeight with a
                        // gram suffix.
                        string piece = c.WeightQty.Length > 0 ? c.WeightQty + " " + c.WeightUnit :
                            c.GoodsWeight + " g";
                        Theme.Text(g, piece, qty, Theme.Warn, st,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    else
                    {
                        Theme.FillRound(g, Theme.Card, Theme.LineStrong,
                            new RectangleF(st.X + 0.5f, st.Y + 0.5f, st.Width - 1, st.Height - 1), st.Height / 2f);
                        Rectangle minus = new Rectangle(st.X, st.Y, st.Height, st.Height);
                        Rectangle plus = new Rectangle(st.Right - st.Height, st.Y, st.Height, st.Height);
                        // At one, minus shows a bin: the next step removes the line.
                        UiIcons.Draw(g, c.Qty <= 1 ? "trash" : "minus",
                            Rectangle.Inflate(minus, -S(9), -S(9)),
                            c.Qty <= 1 ? Theme.Danger : Theme.Ink2);
                        UiIcons.Draw(g, "plus", Rectangle.Inflate(plus, -S(9), -S(9)), Theme.Blue);
                        Theme.Text(g, c.Qty.ToString(CultureInfo.InvariantCulture), qty, Theme.Ink,
                            new Rectangle(minus.Right, st.Y, plus.X - minus.Right, st.Height),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                    // The line total is right-aligned in the 84-pixel reserve that Stepper leaves
                    // free.
                    Theme.Text(g, Money.Show(c.LineTotal), lineTotal, Theme.Ink,
                        new Rectangle(row.Right - S(84) - S(6), row.Y, S(84), row.Height),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
            // The scroll thumb is drawn last so it sits over the rows.
            PaintThumb(g);
        }
    }

    // The sent ticket for the active table: queued, cooking, served. Voided and gifted
    // lines stay visible with a strikethrough, and a line can be selected.
    internal sealed class OrderedList : ScrollList
    {
        public List<OrderLine> Items = new List<OrderLine>();
        /// <summary>
        /// 0 means no selection; SetItems and Tap both use 0 that way.
        /// </summary>
        public long SelectedId;
        /// <summary>
        /// Raised after every SetItems and every tap, even when the selected id did not change.
        /// </summary>
        public event Action SelectionChanged;

        public OrderedList()
        {
            BackColor = Theme.Card;
        }

        private int RowH { get { return S(62); } }

        protected override int ContentH
        {
            get { return Items.Count * RowH; }
        }

        /// <summary>
        /// A linear search by Id. It returns null when nothing is selected or the selected line is
        /// no longer in Items.
        /// </summary>
        public OrderLine Selected
        {
            get
            {
                foreach (OrderLine l in Items)
                {
                    if (l.Id == SelectedId)
                    {
                        return l;
                    }
                }
                return null;
            }
        }

        public void SetItems(List<OrderLine> items)
        {
            Items = items ?? new List<OrderLine>();
            // A refresh that drops the selected line clears the selection instead of keeping a
            // stale id.
            if (Selected == null)
            {
                SelectedId = 0;
            }
            ClampOffset();
            Invalidate();
            if (SelectionChanged != null)
            {
                SelectionChanged();
            }
        }

        protected override void Tap(Point p)
        {
            int i = p.Y / Math.Max(1, RowH);
            if (i < 0 || i >= Items.Count)
            {
                return;
            }
            // Tapping the selected row again deselects it.
            SelectedId = Items[i].Id == SelectedId ? 0 : Items[i].Id;
            Invalidate();
            if (SelectionChanged != null)
            {
                SelectionChanged();
            }
        }

        /// <summary>
        /// Checks run in priority order: voided, comped, on hold, served, cooking, then queued. A
        /// line that is both served and voided reads as Voided.
        /// </summary>
        public static void State(OrderLine l, out string text, out Color fore, out Color back)
        {
            if (l.Void)
            {
                text = Lang.L("已退", "已退", "Voided");
                fore = Theme.Muted;
                back = Theme.Soft;
                return;
            }
            if (l.Gift)
            {
                text = Lang.L("赠送", "贈送", "Comp");
                fore = Theme.Ok;
                back = Theme.OkSoft;
                return;
            }
            if (l.Hold)
            {
                text = Lang.L("等叫", "等叫", "On hold");
                fore = Theme.Warn;
                back = Theme.WarnSoft;
                return;
            }
            if (l.Done)
            {
                text = Lang.L("已出", "已出", "Served");
                fore = Theme.Ok;
                back = Theme.OkSoft;
                return;
            }
            if (l.Cooking)
            {
                text = Lang.L("制作中", "製作中", "Cooking");
                fore = Theme.Blue;
                back = Theme.BlueSoft;
                return;
            }
            text = Lang.L("待制作", "待製作", "Queued");
            fore = Theme.Ink2;
            back = Theme.Soft;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (Items.Count == 0)
            {
                PaintEmpty(g, "receipt", Lang.L("这桌还没下单", "呢枱仲未落單", "No items sent yet"),
                    Lang.L("下单后菜品会出现在这里", "落單後菜品會喺呢度顯示", "Sent items appear here"));
                return;
            }
            using (Font name = Theme.FontOf(10.5f, FontStyle.Bold))
            using (Font nameVoid = Theme.FontOf(10.5f, FontStyle.Bold | FontStyle.Strikeout))
            using (Font meta = Theme.FontOf(8.5f))
            using (Font badge = Theme.FontOf(8f, FontStyle.Bold))
            using (Font amount = Theme.FontOf(11f, FontStyle.Bold))
            {
                for (int i = Math.Max(0, offset / RowH); i < Items.Count; i++)
                {
                    Rectangle row = new Rectangle(0, i * RowH - offset, ClientSize.Width - 6, RowH);
                    if (row.Y > ClientSize.Height)
                    {
                        break;
                    }
                    OrderLine l = Items[i];
                    if (l.Id == SelectedId)
                    {
                        using (SolidBrush sel = new SolidBrush(Theme.BlueSoft))
                        {
                            g.FillRectangle(sel, row);
                        }
                        using (SolidBrush bar = new SolidBrush(Theme.Blue))
                        {
                            g.FillRectangle(bar, row.X, row.Y, 3, row.Height);
                        }
                    }
                    using (Pen rule = new Pen(Theme.Line))
                    {
                        g.DrawLine(rule, S(14), row.Bottom - 1, row.Right, row.Bottom - 1);
                    }
                    string text;
                    Color fore;
                    Color back;
                    State(l, out text, out fore, out back);
                    // An 80-pixel right column holds the amount. The state chip sits to its left,
                    // in the upper half of the row.
                    int stateW = S(80);
                    int half = row.Height / 2;
                    int left = S(14);
                    Size sz = TextRenderer.MeasureText(g, text, badge, Size.Empty, TextFormatFlags.NoPadding);
                    Rectangle chip = new Rectangle(row.Right - stateW - S(8) - sz.Width - S(14),
                        row.Y + (half - S(18)) / 2 + S(4), sz.Width + S(14), S(18));
                    // Weighed lines skip "×qty" here; their weight label goes on the second line.
                    string weight = l.Weighed ? "" : " ×" + l.Qty;
                    Theme.Text(g, l.Name + weight, l.Void ? nameVoid : name,
                        l.Void ? Theme.Subtle : Theme.Ink,
                        new Rectangle(left, row.Y + S(6), chip.X - left - S(6), half - S(4)),
                        TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    Theme.FillRound(g, back, Color.Transparent, chip, S(9));
                    Theme.Text(g, text, badge, fore, chip,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                    // Second line: rush, weight, options, remarks, then the order time.
                    List<string> bits = new List<string>();
                    // Rush is not shown on a voided line, and the line then also drops the red
                    // colour.
                    if (l.Urgent && !l.Void)
                    {
                        bits.Add(Lang.L("催", "催", "Rush"));
                    }
                    if (l.Weighed)
                    {
                        bits.Add(l.WeightLabel);
                    }
                    if (l.SpecSummary.Length > 0)
                    {
                        bits.Add(l.SpecSummary);
                    }
                    if (l.RemarkTags.Length > 0)
                    {
                        bits.Add(l.RemarkTags);
                    }
                    if (l.Remarks.Length > 0)
                    {
                        bits.Add(l.Remarks);
                    }
                    // An empty clock text is skipped, so no trailing separator appears.
                    string sent = TimeText.Clock(l.OrderedAt);
                    if (sent.Length > 0)
                    {
                        bits.Add(sent);
                    }
                    Theme.Text(g, string.Join(" · ", bits.ToArray()), meta,
                        l.Urgent && !l.Void ? Theme.Danger : Theme.Muted,
                        new Rectangle(left, row.Y + half + 2, row.Right - stateW - left - S(12), half - S(8)),
                        TextFormatFlags.EndEllipsis);

                    // Voided and comped lines show the original amount struck through and greyed,
                    // instead of the charged amount.
                    string money = l.Void || l.Gift ? Money.Show(l.Original) : Money.Show(l.Amount);
                    Theme.Text(g, money, l.Void || l.Gift ? nameVoid : amount,
                        l.Void || l.Gift ? Theme.Subtle : Theme.Ink,
                        new Rectangle(row.Right - stateW - S(6), row.Y, stateW, row.Height),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
            PaintThumb(g);
        }
    }

    // JSON field readers. Numbers may arrive as strings and arrays may arrive as
    // JSON text inside a string; these read either shape without throwing.
    internal static class J
    {
        // First non-empty value among a field's alternate names. Never returns null
        // and never throws: a missing field reads as empty string.
        public static string Str(JToken t, params string[] names)
        {
            // Anything that is not an object reads as empty.
            if (t == null || t.Type != JTokenType.Object)
            {
                return "";
            }
            foreach (string n in names)
            {
                JToken v = t[n];
                // Containers are skipped so they never come back as JSON text; the next name is
                // tried instead.
                if (v == null || v.Type == JTokenType.Null ||
                    v.Type == JTokenType.Array || v.Type == JTokenType.Object)
                {
                    continue;
                }
                string s = v.ToString().Trim();
                // A value that trims to empty, or equals the "<nil>" text, counts as missing, and
                // the next name is tried.
                if (s.Length > 0 && s != "<nil>")
                {
                    return s;
                }
            }
            return "";
        }

        /// <summary>
        /// Tries a whole integer first, then a decimal truncated toward zero: "12.9" gives 12 and
        /// "-3.7" gives -3. Text that parses as neither, including a missing field, gives 0.
        /// </summary>
        public static long Long(JToken t, string name)
        {
            string s = Str(t, name);
            long l;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
            {
                return l;
            }
            decimal d;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                return (long)d;
            }
            return 0;
        }

        /// <summary>
        /// A plain cast of Long's result, so Long's truncation and its 0-on-failure rule carry
        /// over.
        /// </summary>
        public static int Int(JToken t, string name)
        {
            return (int)Long(t, name);
        }

        /// <summary>
        /// Reads through Str, so a missing or null field reaches Money.Parse as an empty string.
        /// </summary>
        public static decimal Dec(JToken t, string name)
        {
            return Money.Parse(Str(t, name));
        }

        // "", "0" and "false" read as false; "1", "true" and true read as true;
        // absent or anything else reads as the fallback.
        public static bool Bool(JToken t, string name, bool fallback = false)
        {
            if (t == null || t.Type != JTokenType.Object)
            {
                return fallback;
            }
            JToken v = t[name];
            if (v == null || v.Type == JTokenType.Null)
            {
                return fallback;
            }
            if (v.Type == JTokenType.Boolean)
            {
                // A real JSON boolean is returned as it is.
                return (bool)v;
            }
            // Other values are compared as lower-cased text: "TRUE" is true, "" is false, and 2 or
            // "yes" give the fallback.
            string s = v.ToString().Trim().ToLowerInvariant();
            if (s == "1" || s == "true") { return true; }
            if (s == "0" || s == "false" || s.Length == 0) { return false; }
            return fallback;
        }

        // Always returns a JArray. Accepts a real array or a JSON string that parses
        // to one; anything else reads as an empty array, so callers never branch.
        public static JArray Arr(JToken t, string name)
        {
            if (t == null || t.Type != JTokenType.Object)
            {
                return new JArray();
            }
            JToken v = t[name];
            if (v == null)
            {
                return new JArray();
            }
            if (v.Type == JTokenType.Array)
            {
                // The token's own array is returned, not a copy, so changes to it also change the
                // source document.
                return (JArray)v;
            }
            if (v.Type == JTokenType.String)
            {
                string s = v.ToString().Trim();
                // Only text starting with '[' is parsed. A parse failure is swallowed and gives a
                // new empty array.
                if (s.StartsWith("["))
                {
                    try { return JArray.Parse(s); } catch { }
                }
            }
            return new JArray();
        }

        /// <summary>
        /// Unlike Arr, this returns null when the field is missing or is not an object, so callers
        /// must check for it.
        /// </summary>
        public static JObject Obj(JToken t, string name)
        {
            if (t == null || t.Type != JTokenType.Object)
            {
                return null;
            }
            return t[name] as JObject;
        }
    }

    /// <summary>
    /// The string fields start empty so Display can test Length without a null check.
    /// </summary>
    internal sealed class UserInfo
    {
        public long Id;
        public string Token = "";
        public string Nickname = "";
        public string Username = "";
        public string Role = "";
        public string Display { get { return Nickname.Length > 0 ? Nickname : Username; } }
    }
}
