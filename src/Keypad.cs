/*
 * Draws a 3×4 touch keypad and raises Pressed with a key's label when a press and its release land
 * on the same key. The "<" key is drawn as an arrow icon. hover and down only steer the painting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>
    /// Touch keypad with digits, a decimal point and a backspace key.
    /// </summary>
    sealed class Keypad : PaintedControl
    {
        public event Action<string> Pressed;

        /// <summary>
        /// Laid out row by row: index i is column i%3, row i/3. "0", at index 10, is column 1, row
        /// 3.
        /// </summary>
        static readonly string[] KeyLabels = { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "<" };

        /// <summary>
        /// -1 means no key.
        /// </summary>
        int hover = -1, down = -1;

        public Keypad()
        {
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
        }

        Rectangle Cell(int i)
        {
            int gap = S(8);
            // Two gaps share the width with three columns, and three gaps share the height with
            // four rows. With Width 300 and a gap of 8, each cell is 94 wide.
            int cw = (Width - gap * 2) / 3;
            int ch = (Height - gap * 3) / 4;
            return new Rectangle(i % 3 * (cw + gap), i / 3 * (ch + gap), cw, ch);
        }

        int Hit(Point p)
        {
            // Points in the gaps between cells return -1.
            for (int i = 0; i < KeyLabels.Length; i++) { if (Cell(i).Contains(p)) { return i; } }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = Hit(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            // Clearing down means that dragging off the control and releasing elsewhere fires
            // nothing.
            down = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            down = Hit(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int hit = Hit(e.Location);
            // Fires only if the release is on the same key as the press.
            bool fire = hit >= 0 && hit == down;
            down = -1;
            Invalidate();
            if (fire && Pressed != null) { Pressed(KeyLabels[hit]); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            using (var f = Theme.FontOf(17f, FontStyle.Bold))
            {
                for (int i = 0; i < KeyLabels.Length; i++)
                {
                    Rectangle r = Cell(i);
                    // A pressed key's colour takes precedence over hover.
                    Color fill = i == down ? Theme.Line : i == hover ? Theme.Soft : Theme.Hover;
                    Theme.FillRound(g, fill, Theme.Line, new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10f);
                    if (KeyLabels[i] == "<")
                    {
                        UiIcons.Draw(g, "left", new Rectangle(r.X + r.Width / 2 - S(11), r.Y + r.Height / 2 - S(11), S(22), S(22)), Theme.Ink2);
                    }
                    else
                    {
                        Theme.Text(g, KeyLabels[i], f, Theme.Ink, r, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }
        }
    }
}
