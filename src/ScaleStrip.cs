namespace DalriBex.Catering
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>The scale's live reading: weight, stable / moving, tare and the port's state.</summary>
    internal sealed class ScaleStrip : PaintedControl
    {
        /// <summary>Set while a dialog waits for the reading to settle.</summary>
        public bool Waiting;

        public ScaleStrip()
        {
            BackColor = Theme.Card;
            // ScaleReader is static, so Dispose must unsubscribe or the reader keeps calling into
            // a dead strip.
            ScaleReader.Changed += OnChanged;
        }

        protected override void Dispose(bool disposing)
        {
            ScaleReader.Changed -= OnChanged;
            base.Dispose(disposing);
        }

        void OnChanged()
        {
            // Raised on the reader's thread.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)Invalidate); }
            catch (InvalidOperationException) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            Rectangle r = new Rectangle(S(16), 2, Width - S(32), Height - 4);
            string status = ScaleReader.Status;
            // These literals must match the Status strings ScaleReader sets, character for
            // character.
            bool failed = status == "打开失败" || status == "读取失败";
            bool fresh = !failed && ScaleReader.Fresh;
            // Priority is failure, then no fresh data, then stable. Waiting only changes the text
            // of an unsettled reading; its tone stays Warn.
            string state = failed ? Lang.T("win_scale_fail")
                : !fresh ? Lang.T("win_scale_nodata")
                : ScaleReader.Stable ? Lang.T("win_scale_stable")
                : Waiting ? Lang.T("win_scale_waiting") : Lang.T("win_scale_moving");
            Color tone = failed ? Theme.Danger : !fresh ? Theme.Muted : ScaleReader.Stable ? Theme.Ok : Theme.Warn;

            Theme.FillRound(g, Theme.Mix(tone, Color.White, 0.92f), Theme.Mix(tone, Color.White, 0.6f),
                new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10f);
            int pad = S(14), icon = S(22);
            UiIcons.Draw(g, "scale", new Rectangle(r.X + pad, r.Y + (r.Height - icon) / 2, icon, icon), tone);
            int x = r.X + pad + icon + S(10);
            // The port name is shown only while a reader is running.
            string port = ScaleReader.Connected ? ScaleReader.NormalizePort(AppState.Device.ScalePort) : "";
            using (Font small = Theme.FontOf(9f))
            using (Font bold = Theme.FontOf(10.5f, FontStyle.Bold))
            using (Font big = Theme.FontOf(17f, FontStyle.Bold))
            {
                Theme.Text(g, Lang.T("win_scale_prefix") + (port.Length > 0 ? " · " + port : ""), small, Theme.Muted,
                    new Rectangle(x, r.Y + S(4), S(200), r.Height / 2 - S(2)), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                Theme.Text(g, state, bold, tone, new Rectangle(x, r.Y + r.Height / 2, r.Right - x - S(150), r.Height / 2 - S(2)),
                    TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
                // The weight turns into a dash once the last frame is older than 1.5 s.
                string weight = fresh ? ScaleReader.Weight + " kg" : "—";
                Theme.Text(g, weight, big, failed ? Theme.Subtle : Theme.Ink, new Rectangle(r.Right - pad - S(180), r.Y, S(180), r.Height),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                if (fresh && ScaleReader.Tare.Length > 0)
                    Theme.Text(g, "T " + ScaleReader.Tare, small, Theme.Muted, new Rectangle(r.Right - pad - S(300), r.Y, S(110), r.Height),
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
