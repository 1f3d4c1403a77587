using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>A row of filter chips; the selected one is highlighted and a tap picks another.</summary>
    internal sealed class ChipBar : PaintedControl
    {
        public event Action<string> Picked;
        List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
        string selected = "";

        public ChipBar()
        {
            BackColor = Theme.Page;
            Cursor = Cursors.Hand;
        }

        public void SetItems(List<KeyValuePair<string, string>> list, string selectedId)
        {
            // Keys are the ids Picked reports, and values are the labels drawn.
            items = list ?? new List<KeyValuePair<string, string>>();
            selected = selectedId ?? "";
            Invalidate();
        }

        /// <summary>Width that shows every chip in full.</summary>
        public int PreferredContentWidth()
        {
            int w = 0;
            // Uses unfitted widths, so the result is the last chip's right edge. No items gives 0.
            foreach (Rectangle r in Chips(false)) w = r.Right;
            return w;
        }

        /// <summary>The chips at their natural widths or, when those don't fit, shrunk to share the bar.</summary>
        List<Rectangle> Chips(bool fit = true)
        {
            var widths = new List<int>();
            using (Font f = Theme.FontOf(10f, FontStyle.Bold))
                foreach (KeyValuePair<string, string> it in items) widths.Add(TextRenderer.MeasureText(it.Value, f).Width + S(18));
            int gap = S(6), total = 0;
            foreach (int w in widths) total += w + gap;
            // When the natural row (chips plus gaps, without the trailing gap) is wider than the
            // bar, every chip is scaled by one factor and the gaps stay intact. Example: widths 60
            // and 80, gap 6, Width 120: total - gap is 146 > 120, so k = (120 - 6) / (152 - 12) ≈
            // 0.81. The total > 0 check keeps an empty bar at k = 1.
            float k = fit && total - gap > Width && total > 0 ? (float)(Width - gap * (widths.Count - 1)) / (total - gap * widths.Count) : 1f;
            var list = new List<Rectangle>();
            int x = 0, h = Math.Max(S(24), Height - 2);
            foreach (int w in widths)
            {
                // Each chip keeps a minimum width of S(24) even after shrinking.
                int cw = Math.Max(S(24), (int)(w * k));
                list.Add(new Rectangle(x, (Height - h) / 2, cw, h));
                x += cw + gap;
            }
            return list;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Hit-tests against the same fitted rectangles OnPaint draws, so taps match what is
            // shown. Tapping the chip that is already selected still raises Picked.
            List<Rectangle> chips = Chips();
            for (int i = 0; i < chips.Count; i++)
            {
                if (!chips[i].Contains(e.Location)) continue;
                selected = items[i].Key;
                Invalidate();
                if (Picked != null) Picked(selected);
                return;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(this));
            List<Rectangle> chips = Chips();
            using (Font f = Theme.FontOf(10f, FontStyle.Bold))
                for (int i = 0; i < chips.Count; i++)
                {
                    // A selectedId that matches no key leaves every chip unhighlighted.
                    bool on = items[i].Key == selected;
                    Rectangle r = chips[i];
                    Theme.FillRound(g, on ? Theme.Blue : Theme.Card, on ? Theme.Blue : Theme.Line,
                        new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), r.Height / 2f);
                    // A chip squeezed below its text's width gets a smaller face.
                    int need = TextRenderer.MeasureText(items[i].Value, f).Width;
                    // The font scales with the room left after S(12) of padding, with a floor of
                    // 6.5pt. Example: 60px of room for 80px of text gives 7.5pt.
                    float size = need <= r.Width - S(12) ? 10f : Math.Max(6.5f, 10f * (r.Width - S(12)) / need);
                    using (Font small = Theme.FontOf(size, FontStyle.Bold))
                        Theme.Text(g, items[i].Value, small, on ? Color.White : Theme.Ink2, Rectangle.Inflate(r, -S(4), 0),
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                }
        }
    }

    internal sealed class RowItem
    {
        public string Title = "";
        public string Sub = "";
        public string Right = "";
        public string RightSub = "";
        public object Tag;
    }

    /// <summary>A scrolling list of two-line rows; a tap selects, a double tap activates.</summary>
    internal sealed class RowList : ScrollList
    {
        public string Empty = "";
        public event Action SelectionChanged;
        public event Action Activated;
        List<RowItem> items = new List<RowItem>();
        int index = -1;

        public RowList()
        {
            BackColor = Theme.Card;
        }

        int RowH { get { return S(60); } }
        protected override int ContentH { get { return items.Count * RowH; } }

        public RowItem Selected { get { return index >= 0 && index < items.Count ? items[index] : null; } }

        /// <summary>Replaces the rows; the first one starts selected.</summary>
        public void SetItems(List<RowItem> rows)
        {
            items = rows ?? new List<RowItem>();
            // A new list scrolls back to the top before the first row is revealed.
            offset = 0;
            // always=true raises SelectionChanged even when the index stays 0 or the list is empty
            // (-1), so listeners refresh on every reload.
            Select(items.Count > 0 ? 0 : -1, true);
        }

        public void MoveBy(int delta)
        {
            if (items.Count == 0) return;
            // Clamped to the first and last rows. Moving past an end keeps the selection and
            // raises nothing.
            Select(Math.Max(0, Math.Min(items.Count - 1, index + delta)), false);
        }

        void Select(int i, bool always)
        {
            bool changed = always || i != index;
            index = i;
            // Scrolls just enough to show the row's full RowH band, then clamps the offset to the
            // content.
            if (i >= 0) Reveal(i * RowH, (i + 1) * RowH);
            ClampOffset();
            Invalidate();
            if (changed && SelectionChanged != null) SelectionChanged();
        }

        // Rows picked while the list was hidden and 0 px tall are scrolled against that height.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (index >= 0) Reveal(index * RowH, (index + 1) * RowH);
        }

        protected override void Tap(Point p)
        {
            // The tap's y divided by the row height gives the row index. Taps below the last row
            // are ignored.
            int i = p.Y / Math.Max(1, RowH);
            if (i >= 0 && i < items.Count) Select(i, false);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (Selected != null && Activated != null) Activated();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (items.Count == 0)
            {
                PaintEmptyText(g, Empty, S(16));
                return;
            }
            using (Font title = Theme.FontOf(11f, FontStyle.Bold))
            using (Font small = Theme.FontOf(9f))
            using (Pen rule = new Pen(Theme.Line))
                for (int i = Math.Max(0, offset / RowH); i < items.Count; i++)
                {
                    // Painting starts at the first row visible at the current scroll offset and
                    // stops at the first row below the client area.
                    Rectangle row = new Rectangle(0, i * RowH - offset, ClientSize.Width - 6, RowH);
                    if (row.Y > ClientSize.Height) break;
                    RowItem it = items[i];
                    if (i == index)
                    {
                        using (SolidBrush sel = new SolidBrush(Theme.BlueSoft)) g.FillRectangle(sel, row);
                        using (SolidBrush bar = new SolidBrush(Theme.Blue)) g.FillRectangle(bar, row.X, row.Y, 3, row.Height);
                    }
                    g.DrawLine(rule, S(14), row.Bottom - 1, row.Right, row.Bottom - 1);
                    int half = row.Height / 2, rightW = S(130);
                    // The title column gets what is left after S(14) margins on both sides and the
                    // S(130) right column.
                    Rectangle text = new Rectangle(S(14), row.Y, row.Width - S(28) - rightW, half);
                    Theme.Text(g, it.Title, title, Theme.Ink, new Rectangle(text.X, row.Y + S(4), text.Width, half - S(4)), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    Theme.Text(g, it.Sub, small, Theme.Muted, new Rectangle(text.X, row.Y + half + 2, text.Width, half - S(6)), TextFormatFlags.EndEllipsis);
                    Rectangle right = new Rectangle(row.Right - S(14) - rightW, row.Y, rightW, half);
                    Theme.Text(g, it.Right, title, Theme.Ink, new Rectangle(right.X, row.Y + S(4), rightW, half - S(4)), TextFormatFlags.Right | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    Theme.Text(g, it.RightSub, small, Theme.Muted, new Rectangle(right.X, row.Y + half + 2, rightW, half - S(6)), TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
                }
            PaintThumb(g);
        }
    }

    /// <summary>A bill or detail read-out: section heads, key / value rows, notes and a row of metric tiles.</summary>
    internal sealed class KvView : ScrollList
    {
        public string Empty = "";

        sealed class Entry
        {
            public char Kind;   // s section, r row, n note, m metrics
            public string Key = "", Value = "";
            public Color Color;
            public List<KeyValuePair<string, string>> Pairs;
        }

        readonly List<Entry> entries = new List<Entry>();

        public KvView()
        {
            BackColor = Theme.Card;
        }

        int HeightOf(Entry e)
        {
            // These heights must match what OnPaint lays out, because ContentH sums them for
            // scrolling.
            return e.Kind == 's' ? S(36) : e.Kind == 'm' ? S(84) : e.Kind == 'n' ? S(26) : S(30);
        }

        protected override int ContentH
        {
            get { int h = 0; foreach (Entry e in entries) h += HeightOf(e); return h; }
        }

        /// <summary>
        /// Clearing also scrolls back to the top.
        /// </summary>
        public void Clear() { entries.Clear(); offset = 0; Invalidate(); }
        public void Section(string title) { Add(new Entry { Kind = 's', Key = title }); }
        /// <summary>
        /// An omitted color (default, IsEmpty) falls back to Theme.Ink.
        /// </summary>
        public void Row(string key, string value, Color color = default(Color)) { Add(new Entry { Kind = 'r', Key = key, Value = value, Color = color.IsEmpty ? Theme.Ink : color }); }
        public void Note(string text) { Add(new Entry { Kind = 'n', Key = text }); }
        public void Metrics(List<KeyValuePair<string, string>> pairs) { Add(new Entry { Kind = 'm', Pairs = pairs }); }

        void Add(Entry e) { entries.Add(e); Invalidate(); }

        /// <summary>
        /// Read-only, so taps do nothing.
        /// </summary>
        protected override void Tap(Point content) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (entries.Count == 0)
            {
                PaintEmptyText(g, Empty, 0);
                return;
            }
            int w = ClientSize.Width - 8, y = -offset;
            using (Font head = Theme.FontOf(9.5f, FontStyle.Bold))
            using (Font body = Theme.FontOf(10.5f))
            using (Font value = Theme.FontOf(10.5f, FontStyle.Bold))
            using (Font big = Theme.FontOf(15f, FontStyle.Bold))
            using (Pen rule = new Pen(Theme.Line))
                foreach (Entry en in entries)
                {
                    int h = HeightOf(en);
                    Rectangle r = new Rectangle(0, y, w, h);
                    y += h;
                    // Entries outside the view are skipped, but y still advances so later entries
                    // keep their places.
                    if (r.Bottom < 0 || r.Y > ClientSize.Height) continue;
                    switch (en.Kind)
                    {
                        case 's':
                            Theme.Text(g, en.Key, head, Theme.Muted, new Rectangle(0, r.Y, w, h - S(6)), TextFormatFlags.Bottom);
                            g.DrawLine(rule, 0, r.Bottom - 2, w, r.Bottom - 2);
                            break;
                        case 'n':
                            Theme.Text(g, en.Key, head, Theme.Warn, r, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                            break;
                        case 'm':
                            // Tiles split the width evenly around S(8) gaps. Example: w 400, three
                            // pairs, S(8) = 8 gives (400 - 16) / 3 = 128. n has a floor of 1, so
                            // an empty list can't divide by zero.
                            int n = Math.Max(1, en.Pairs.Count), tw = (w - S(8) * (n - 1)) / n;
                            for (int i = 0; i < en.Pairs.Count; i++)
                            {
                                Rectangle t = new Rectangle(i * (tw + S(8)), r.Y + S(4), tw, h - S(8));
                                Theme.FillRound(g, Theme.Soft, Color.Transparent, t, 10f);
                                Theme.Text(g, en.Pairs[i].Key, head, Theme.Muted, new Rectangle(t.X + S(12), t.Y + S(8), t.Width - S(24), S(22)), TextFormatFlags.EndEllipsis);
                                Theme.Text(g, en.Pairs[i].Value, big, Theme.Ink, new Rectangle(t.X + S(12), t.Y + S(30), t.Width - S(24), t.Height - S(36)), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                            }
                            break;
                        default:
                            // The value takes its measured width, capped at half the row. The key
                            // gets the rest minus S(8).
                            int vw = Math.Min(w / 2, TextRenderer.MeasureText(en.Value ?? "", value).Width + S(4));
                            Theme.Text(g, en.Key, body, Theme.Ink2, new Rectangle(0, r.Y, w - vw - S(8), h), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                            Theme.Text(g, en.Value, value, en.Color, new Rectangle(w - vw, r.Y, vw, h), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                            break;
                    }
                }
            PaintThumb(g);
        }
    }

    /// <summary>A short-lived message at the top right of the main window.</summary>
    internal sealed class Toast : PaintedControl
    {
        readonly Timer timer = new Timer();
        bool danger;

        public Toast()
        {
            Visible = false;
            timer.Tick += delegate { timer.Stop(); Visible = false; };
        }

        public void Show(string text, bool isDanger)
        {
            // Without a parent there is nowhere to place the toast, and empty text shows nothing.
            // Both cases return without error.
            if (Parent == null || string.IsNullOrEmpty(text)) return;
            Text = text;
            danger = isDanger;
            using (Font f = Theme.FontOf(11f, FontStyle.Bold))
            {
                // Text wraps at S(420) wide. The toast adds S(20) padding on each side and S(12)
                // at top and bottom.
                Size need = TextRenderer.MeasureText(text, f, new Size(S(420), 999), TextFormatFlags.WordBreak);
                Size = new Size(need.Width + S(40), need.Height + S(24));
            }
            // Placed once per Show from the parent's current width, so it does not follow later
            // parent resizes.
            Location = new Point(Parent.ClientSize.Width - Width - S(20), S(76));
            Visible = true;
            BringToFront();
            Invalidate();
            // Restarting the timer gives each new message its full time: 4s for danger, 2.5s
            // otherwise.
            timer.Stop();
            timer.Interval = isDanger ? 4000 : 2500;
            timer.Start();
        }

        /// <summary>
        /// A click hides the toast early. The timer still ticks later and just hides it again.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Visible = false; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            Theme.FillRound(g, danger ? Theme.Danger : Theme.Dark, Color.Transparent, new RectangleF(0, 0, Width - 1, Height - 1), 10f);
            using (Font f = Theme.FontOf(11f, FontStyle.Bold))
                Theme.Text(g, Text, f, Color.White, new Rectangle(S(20), 0, Width - S(40), Height),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
