/*
 * Paints a floorplan of table cards in row-major order. Cards have a fixed scaled height, and
 * their width is stretched so the columns fill the client width. Each card's colours and status
 * pill come from its board, tested in a fixed priority. A left click raises Picked only when the
 * button is pressed and released over the same card, with hover and press indexes driving the
 * highlight. The static ColumnCount and PageSize repeat the instance layout arithmetic from a
 * width, height and scale, so the number of cards that fit can be computed without an instance.
 * With no items, an icon and the Empty text are painted instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    // Dine-in floorplan: one card per table, coloured by its status. Every card is a tap target.
    // Painted by hand; values are design px scaled by S().
    internal sealed class TableGrid : PaintedControl
    {
        /// <summary>
        /// Raised on left-button release with the card that was both pressed and released on.
        /// </summary>
        public event Action<TableCard> Picked;

        /// <summary>
        /// Assigning this directly neither resets hover nor repaints; SetItems does both.
        /// </summary>
        public List<TableCard> Items = new List<TableCard>();
        public string Empty = "";

        /// <summary>
        /// Indexes into Items, -1 meaning no card; they are drawn as the hover border and the
        /// pressed tint.
        /// </summary>
        private int hover = -1;
        private int pressed = -1;

        public TableGrid()
        {
            BackColor = Theme.Page;
        }

        private static int GapOf(float scale) { return (int)(14f * scale); }
        private static int CardHOf(float scale) { return (int)(136f * scale); }
        private static int Sx(int px, float scale) { return (int)(px * scale); }

        public static int ColumnCount(int width, float scale)
        {
            int gap = GapOf(scale);
            // Solves n*184 + (n-1)*14 + 8 <= width for n, at least 1; at scale 1, width 800 gives
            // 806 / 198 = 4 columns.
            return Math.Max(1, (width - Sx(8, scale) + gap) / (Sx(184, scale) + gap));
        }

        public static int PageSize(int width, int height, float scale)
        {
            // A non-positive size yields 1 rather than 0.
            if (width <= 0 || height <= 0) return 1;
            int cols = ColumnCount(width, scale);
            int gap = GapOf(scale);
            int cardH = CardHOf(scale);
            // Each row is charged a full gap; at scale 1, height 600 gives 600 / 150 = 4 rows, so
            // 4 columns give a page of 16.
            int rows = Math.Max(1, height / (cardH + gap));
            return cols * rows;
        }

        /// <summary>
        /// Instance counterparts of GapOf and CardHOf, scaled through S().
        /// </summary>
        private int Gap { get { return S(14); } }

        private int Columns { get { return ColumnCount(ClientSize.Width, AppState.UiScale); } }

        /// <summary>
        /// Splits the width left after the 8 px margin and the gaps evenly; at scale 1, width 800
        /// gives (800 - 8 - 42) / 4 = 187, never below the 184 minimum used in ColumnCount.
        /// </summary>
        private int CardW { get { return (ClientSize.Width - S(8) - Gap * (Columns - 1)) / Columns; } }

        private int CardH { get { return S(136); } }

        public void SetItems(List<TableCard> items)
        {
            // A null list becomes empty. Hover is cleared because the old index may point at a
            // different card.
            Items = items ?? new List<TableCard>();
            hover = -1;
            Invalidate();
        }

        private Rectangle Cell(int i)
        {
            int col = i % Columns;
            int row = i / Columns;
            return new Rectangle(col * (CardW + Gap), row * (CardH + Gap), CardW, CardH);
        }

        /// <summary>
        /// Linear scan; gaps between cards and space past the last card give -1.
        /// </summary>
        private int Hit(Point p)
        {
            for (int i = 0; i < Items.Count; i++)
                if (Cell(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Pressing in a gap stores -1, so that press can never pick.
            pressed = Hit(e.Location);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = Hit(e.Location);
            if (h != hover)
            {
                hover = h;
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing pressed here means a press dragged off the control cannot fire Picked when
            // released back over the card.
            hover = -1;
            pressed = -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Pressed is cleared for any button. For example, pressing card 2 and releasing over
            // card 3 raises nothing.
            int was = pressed;
            pressed = -1;
            Invalidate();
            if (e.Button != MouseButtons.Left) return;
            int i = Hit(e.Location);
            if (i >= 0 && i == was && Picked != null) Picked(Items[i]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            if (Items.Count == 0)
            {
                int iy = ClientSize.Height / 2 - S(60);
                UiIcons.Draw(g, "table", new Rectangle(ClientSize.Width / 2 - S(22), iy, S(44), S(44)), Theme.Subtle);
                using (Font font = Theme.FontOf(11f))
                    Theme.Text(g, Empty, font, Theme.Muted, new Rectangle(24, iy + S(56), ClientSize.Width - 48, S(48)), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // Fonts are built once per paint and shared by every card.
            using (Font nameFont = Theme.FontOf(17f, FontStyle.Bold)) using (Font small = Theme.FontOf(9.5f))
            using (Font pillFont = Theme.FontOf(8.5f, FontStyle.Bold)) using (Font amountFont = Theme.FontOf(13f, FontStyle.Bold))
                for (int i = 0; i < Items.Count; i++)
                    PaintCard(g, Items[i], Cell(i), i == hover, i == pressed, nameFont, small, pillFont, amountFont);
        }

        private void PaintCard(Graphics g, TableCard card, Rectangle r, bool isHover, bool isDown, Font nameFont, Font small, Font pillFont, Font amountFont)
        {
            TableBoard b = card.Board;

            Color fill, border, tone;
            string status;
            // Priority: no board means Free, then overdue outranks everything, then no lines means
            // To order, then unpaid lines means Dining, otherwise Paid; e.g. 3 lines with 1 unpaid
            // and not overdue paints blue Dining.
            if (b == null)
            {
                fill = Theme.Card; border = isHover ? Theme.LineStrong : Theme.Line;
                tone = Theme.Ok; status = Lang.L("空闲", "空枱", "Free");
            }
            else if (b.KitchenOverdue)
            {
                fill = Theme.DangerSoft; border = Theme.Mix(Theme.Danger, Color.White, 0.55f); tone = Theme.Danger;
                status = Lang.L("出菜超时", "出菜超時", "Overdue");
            }
            else if (b.Lines == 0)
            {
                fill = Theme.WarnSoft; border = Theme.Mix(Theme.Warn, Color.White, 0.60f); tone = Theme.Warn;
                status = Lang.L("待点单", "待落單", "To order");
            }
            else if (b.UnpaidLines > 0)
            {
                fill = Theme.BlueSoft; border = Theme.Mix(Theme.Blue, Color.White, 0.60f); tone = Theme.Blue;
                status = Lang.L("用餐中", "用餐中", "Dining");
            }
            else
            {
                fill = Theme.OkSoft; border = Theme.Mix(Theme.Ok, Color.White, 0.60f); tone = Theme.Ok;
                status = Lang.L("已结清", "已埋單", "Paid");
            }

            // Pressing tints the fill 12% toward the tone colour; on hover the border takes the
            // tone only for occupied tables.
            if (isDown) fill = Theme.Mix(fill, tone, 0.12f);
            if (isHover && b != null) border = tone;

            // The half-pixel inset keeps the one-pixel border inside r.
            Theme.FillRound(g, fill, border, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 12f);

            int pad = S(14);

            Size pillSize = TextRenderer.MeasureText(g, status, pillFont, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is right-aligned within the padding and 22 scaled px wider than its text,
            // leaving room for the dot at +8 and text from +16.
            Rectangle pill = new Rectangle(r.Right - pad - pillSize.Width - S(22), r.Y + pad, pillSize.Width + S(22), S(22));
            Theme.FillRound(g, b == null ? Theme.Soft : Color.White, Color.Transparent, pill, pill.Height / 2f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush d = new SolidBrush(tone)) g.FillEllipse(d, pill.X + S(8), pill.Y + pill.Height / 2f - 3f, 6f, 6f);
            Theme.Text(g, status, pillFont, b == null ? Theme.Muted : tone, new Rectangle(pill.X + S(16), pill.Y, pill.Width - S(18), pill.Height), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // The name stops 6 scaled px short of the pill and ends in an ellipsis.
            Theme.Text(g, card.Table.Name, nameFont, Theme.Ink, new Rectangle(r.X + pad, r.Y + pad - S(4), pill.X - r.X - pad - S(6), S(32)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            int row = r.Y + pad + S(36);
            int iconPx = S(16);
            // Free tables show only capacity and zone, then return before the occupied layout.
            if (b == null)
            {
                UiIcons.Draw(g, "people", new Rectangle(r.X + pad, row + 2, iconPx, iconPx), Theme.Subtle);
                string cap = card.Table.Seats > 0 ? card.Table.Seats + Lang.L(" 座", " 位", " seats") : Lang.L("不限座位", "不限座位", "Any size");
                Theme.Text(g, cap, small, Theme.Muted, new Rectangle(r.X + pad + iconPx + S(6), row, r.Width - pad * 2, S(20)), TextFormatFlags.VerticalCenter);

                if (card.Zone.Length > 0)
                    Theme.Text(g, card.Zone, small, Theme.Subtle, new Rectangle(r.X + pad, r.Bottom - pad - S(20), r.Width - pad * 2, S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }

            UiIcons.Draw(g, "people", new Rectangle(r.X + pad, row + 2, iconPx, iconPx), Theme.Ink2);
            // Shows "4/6" when seats are known, otherwise just "4".
            string guests = b.Guests + (card.Table.Seats > 0 ? "/" + card.Table.Seats : "");
            int nameW = TextRenderer.MeasureText(g, guests, small, Size.Empty, TextFormatFlags.NoPadding).Width;
            Theme.Text(g, guests, small, Theme.Ink2, new Rectangle(r.X + pad + iconPx + S(6), row, nameW + 4, S(20)), TextFormatFlags.VerticalCenter);

            // The clock follows the measured guest text plus 16 scaled px, so its position shifts
            // with the digit count.
            int clockX = r.X + pad + iconPx + S(6) + nameW + S(16);
            UiIcons.Draw(g, "clock", new Rectangle(clockX, row + 2, iconPx, iconPx), Theme.Ink2);
            Theme.Text(g, TimeText.Minutes(b.Minutes), small, Theme.Ink2, new Rectangle(clockX + iconPx + S(6), row, r.Right - pad - clockX - iconPx - S(6), S(20)), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            int bottomY = r.Bottom - pad - S(24);
            // Left blank unless the total is positive.
            string amount = b.Total > 0 ? Money.Show(b.Total) : "";
            Theme.Text(g, amount, amountFont, Theme.Ink, new Rectangle(r.X + pad, bottomY, r.Width / 2, S(24)), TextFormatFlags.VerticalCenter);

            // Label priority: a platform order number, then a member's name or masked phone, then
            // the guest name.
            string who = "";
            if (b.ShortOrderId.Length > 0) who = (b.Platform.Length > 0 ? b.Platform + " " : "") + "#" + b.ShortOrderId;
            else if (b.Member != null) who = "VIP " + (b.Member.Name.Length > 0 ? b.Member.Name : b.Member.MaskedPhone);
            else if (b.GuestName.Length > 0) who = b.GuestName;
            if (who.Length > 0)
                Theme.Text(g, who, small, Theme.Muted, new Rectangle(r.X + r.Width / 2, bottomY, r.Width / 2 - pad, S(24)), TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}
