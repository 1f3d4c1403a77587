/*
 * Builds the main window: a top bar holding a logo, shop text, a three-way view switcher, floor
 * filter chips, a clock and action buttons, over one host panel that holds five full-size views,
 * of which at most one is visible at a time. The Show* methods handle navigation: they set the
 * switcher, show or hide the top bar, chips and refresh button, then ShowView deactivates the old
 * view and activates the new one through IView. The top bar is laid out again from right to left
 * on every resize or visibility change. Session expiry and the logout button both clear the
 * signed-in state and close the form. A separate ScrollList base gives painted lists wheel and
 * drag scrolling, taps in content coordinates, a scroll thumb and an empty-state panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>
    /// Every Show* method, the refresh and key handlers and the settings flow read or set the
    /// shared `current` view pointer.
    /// </summary>
    sealed class MainForm : Form
    {
        readonly Panel top = new Panel();
        readonly Panel host = new Panel();
        PictureBox logo;
        Label shopLabel, metaLabel, clockDate, clockTime;
        readonly ChipBar floorStatus = new ChipBar();   // 桌台页的启用/可预订过滤，收进顶栏
        readonly Timer clock = new Timer();
        Segmented nav;
        FlatButton settingsBtn, refreshBtn, logoutBtn, fullBtn;
        Toast toast;
        /// <summary>
        /// Set once by OnExpired and never cleared here; it stops repeated expiry handling and
        /// silences Fail so the expiry alert is the only message shown.
        /// </summary>
        bool expired;

        public FloorView Floor;
        public OrderView Order;
        public CheckoutView Checkout;
        public BillsView Bills;
        public InventoryView Inventory;
        /// <summary>
        /// Null until the first ShowView, which runs from the Shown handler; ShowView compares
        /// against it to skip re-showing the same view.
        /// </summary>
        Control current;

        public MainForm()
        {
            Text = "DalriBex " + Lang.L("餐饮", "餐飲", "Restaurant");
            // 自绘界面按 UiScale 算坐标；禁掉 WinForms 的自动缩放 —— 切换放大比例得重新登录才生效。
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(1024, 680);
            BackColor = Theme.Page;
            Font = Theme.FontOf(10f);
            KeyPreview = true;
            DoubleBuffered = true;

            BuildTop();

            host.Dock = DockStyle.Fill;
            host.BackColor = Theme.Page;
            Controls.Add(host);
            // WinForms docks controls from the back of the z-order forward, so bringing the Fill
            // panel to the front makes it dock last and take only the space left under the top
            // bar.
            host.BringToFront();

            toast = new Toast();
            // Added after the host; ShowView lifts it to the front again after each switch so it
            // stays above the views.
            Controls.Add(toast);

            Floor = new FloorView(this);
            // 启用/可预订芯片挪到顶栏
            floorStatus.Picked += (id) => Floor.SetStatusFilter(id);
            Order = new OrderView(this);
            Checkout = new CheckoutView(this);
            Bills = new BillsView(this);
            Inventory = new InventoryView(this);

            // All views start hidden; the Shown handler's ShowFloor makes the first one visible.
            foreach (var view in new Control[] { Floor, Order, Checkout, Bills, Inventory })
            {
                view.Dock = DockStyle.Fill;
                view.Visible = false;
                host.Controls.Add(view);
            }

            // Ticks every second, but UpdateClock only writes a label when its text changes, so
            // the time label changes once a minute.
            clock.Interval = 1000;
            clock.Tick += (s, e) => UpdateClock();
            clock.Start();

            Api.SessionExpired += OnExpired;
            // Api.SessionExpired is subscribed through the type name, so the handler is removed on
            // close; otherwise a later expiry would call into a disposed form.
            FormClosed += (s, e) =>
            {
                Api.SessionExpired -= OnExpired;
                clock.Stop();
                ScaleReader.Stop();
                if (current is IView) ((IView)current).Deactivate();
            };
            Load += (s, e) => Brand.ApplyFormIcon(this);
            // Window chrome, the clock text and the scale reader are started only once the form is
            // on screen; the reader is stopped again in FormClosed.
            Shown += (s, e) =>
            {
                ApplyChrome();
                UpdateClock();
                ScaleReader.Start();
                ShowFloor();
            };
        }

        // 线条和间距随 UiScale 放大。

        static int S(int px) { return (int)(px * AppState.UiScale); }

        // ---------------- TOP BAR

        void BuildTop()
        {
            top.Dock = DockStyle.Top;
            // Height scales with UiScale, e.g. 64 px becomes 96 px at a scale of 1.5.
            top.Height = S(64);
            top.BackColor = Theme.Card;
            top.Paint += (s, e) =>
            {
                using (Pen line = new Pen(Theme.Line))
                {
                    // Bottom border on the last pixel row; the vertical divider sits at logo.Right
                    // + S(16), halfway into the S(32) gap LayoutTop leaves before the shop text.
                    e.Graphics.DrawLine(line, 0, top.Height - 1, top.Width, top.Height - 1);
                    // The Paint handler is attached before the logo is created, so a paint before
                    // that point must skip the divider.
                    if (logo != null)
                        e.Graphics.DrawLine(line, logo.Right + S(16), S(18), logo.Right + S(16), top.Height - S(18));
                }
            };
            Controls.Add(top);

            logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = Brand.ColorLogo();
            logo.BackColor = Theme.Card;
            top.Controls.Add(logo);

            shopLabel = Ui.Label("", 12.5f, FontStyle.Bold, Theme.Ink);
            top.Controls.Add(shopLabel);
            metaLabel = Ui.Label("", 9.5f, color: Theme.Muted);
            top.Controls.Add(metaLabel);

            nav = new Segmented(new string[] { Lang.L("桌台", "枱面", "Floor"), Lang.L("账单", "賬單", "Bills"), Lang.L("库存", "庫存", "Stock") }, 0);
            // Index 0 is the floor, 1 is bills, and any other index opens inventory.
            nav.Changed += (i) => { if (i == 0) ShowFloor(); else if (i == 1) ShowBills(); else ShowInventory(); };
            top.Controls.Add(nav);

            // 桌台过滤芯片条
            floorStatus.BackColor = Theme.Card;
            // Hidden until the floor view is shown; SetFloorStatusVisible toggles it and lays the
            // bar out again.
            floorStatus.Visible = false;
            top.Controls.Add(floorStatus);

            clockDate = Ui.Label("", 9f, color: Theme.Muted);
            clockDate.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            clockTime = Ui.Label("", 12f, FontStyle.Bold, Theme.Ink2);
            clockTime.TextAlign = System.Drawing.ContentAlignment.TopRight;
            top.Controls.Add(clockDate);
            top.Controls.Add(clockTime);

            settingsBtn = new FlatButton { Tone = Tone.Secondary, Glyph = "settings", Font = Theme.FontOf(10.5f, FontStyle.Bold), Text = Lang.L("设置", "設定", "Settings") };
            settingsBtn.Click += (s, e) => OpenSettings();
            top.Controls.Add(settingsBtn);

            refreshBtn = new FlatButton { Tone = Tone.Secondary, Glyph = "sync", Hint = "", Font = Theme.FontOf(10.5f, FontStyle.Bold), Text = Lang.L("刷新", "刷新", "Refresh") };
            refreshBtn.Visible = false;
            refreshBtn.Click += (s, e) => RefreshCurrent();
            top.Controls.Add(refreshBtn);

            logoutBtn = new FlatButton { Tone = Tone.Ghost, Glyph = "logout", Text = "" };
            logoutBtn.Click += (s, e) => { if (Ui.Confirm(this, Lang.L("确定退出登录？", "確定登出？", "Sign out now?"), false)) Logout(); };
            top.Controls.Add(logoutBtn);

            fullBtn = new FlatButton { Tone = Tone.Ghost, Glyph = "expand", Text = "" };
            // Toggles and saves the full-screen flag, then reapplies the window style; F11 in
            // ProcessCmdKey does the same.
            fullBtn.Click += (s, e) => { AppState.Device.FullScreen = !AppState.Device.FullScreen; AppState.SaveDevice(); ApplyChrome(); };
            top.Controls.Add(fullBtn);

            top.Resize += (s, e) => LayoutTop();
            // Only called here, so the shop name and user shown are those present when the form is
            // built.
            ApplyHeader();
        }

        void ApplyHeader()
        {
            shopLabel.Text = AppState.Shop == null ? "" : AppState.Shop.Name;
            string user = AppState.User == null ? "" : AppState.User.Display;
            // With a user display name the meta line reads "Restaurant POS  ·  <name>"; with no
            // user or an empty name the separator is left out.
            metaLabel.Text = Lang.L("餐饮收银", "餐飲收銀", "Restaurant POS") + (user.Length > 0 ? "  ·  " + user : "");
        }

        void LayoutTop()
        {
            int h = top.Height;
            // At scale 1 the logo is 36 px high and (int)(36 * 4.3) = 154 px wide, centred
            // vertically.
            int logoH = S(36), logoW = (int)(logoH * 4.3f);
            logo.SetBounds(S(20), (h - logoH) / 2, logoW, logoH);

            int textLeft = logo.Right + S(32);

            // Controls are placed from the right edge leftwards: each takes `right - width`, then
            // `right` moves past it plus a gap. At scale 1 in a 1280 px bar, fullBtn spans
            // 1224–1264, logoutBtn 1180–1220, and `right` ends at 1172.
            int right = top.Width - S(16);
            int btn = S(40);
            fullBtn.SetBounds(right - btn, (h - btn) / 2, btn, btn);
            right = fullBtn.Left - S(4);
            logoutBtn.SetBounds(right - btn, (h - btn) / 2, btn, btn);
            right = logoutBtn.Left - S(8);
            // 刷新芯片放在设置芯片左边 —— 所有功能钮踏的是同一格高。
            if (refreshBtn.Visible) {
                int rw = refreshBtn.PreferredWidth(S(24));
                refreshBtn.SetBounds(right - rw, (h - btn) / 2, rw, btn);
                right = refreshBtn.Left - S(8);
            }
            int set = settingsBtn.PreferredWidth(S(28));
            settingsBtn.SetBounds(right - set, (h - btn) / 2, set, btn);
            right = settingsBtn.Left - S(12);

            // 右侧时钟 —— 日期在上、时间在下。
            int cw = S(96);
            // The 40 px clock block is split into two 20 px rows; the date is bottom-aligned and
            // the time top-aligned so the two lines meet in the middle.
            int clockH = S(40);
            int clockY = (h - clockH) / 2;
            int half = clockH / 2;
            clockDate.SetBounds(right - cw, clockY, cw, half);
            clockTime.SetBounds(right - cw, clockY + half, cw, clockH - half);
            right = right - cw - S(16);

            int navW = S(198);
            nav.SetBounds(right - navW, (h - S(40)) / 2, navW, S(40));
            right = nav.Left - S(16);

            int contentLeft = right;
            if (floorStatus.Visible) {
                // Chips never start less than S(248) right of the shop text, keep a width between
                // S(280) and S(460), and sit flush against the switcher. Example at scale 1:
                // textLeft 186, right 700 gives chipsLeft 434 and width 280, but x = 420 is left
                // of 434, so x becomes 434 and the width 266; the width never drops below S(200),
                // even if the chips then overlap the switcher.
                int chipsLeft = textLeft + S(248), chipsAvail = right - chipsLeft;
                int chipsW = Math.Min(S(460), Math.Max(S(280), chipsAvail));
                int chipsX = right - chipsW;
                if (chipsX < chipsLeft) { chipsX = chipsLeft; chipsW = Math.Max(S(200), right - chipsX); }
                floorStatus.SetBounds(chipsX, (h - S(40)) / 2, chipsW, S(40));
                contentLeft = chipsX - S(16);
            }

            // The shop and meta labels get at least S(100) of width even when the controls to
            // their right leave less.
            int contentW = Math.Max(S(100), contentLeft - textLeft);
            shopLabel.SetBounds(textLeft, S(10), contentW, S(26));
            metaLabel.SetBounds(textLeft, S(35), contentW, S(20));
            top.Invalidate();   // 竖线随标志图宽窄一并改 —— 不重绘的话，新位置上就会一缺一块
        }

        /// <summary>
        /// Hands the chip key/value list and the selected key to the top-bar chips; a pick goes
        /// back to Floor.SetStatusFilter through the handler set in the constructor.
        /// </summary>
        internal void UpdateFloorStatus(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> items, string selected)
        {
            floorStatus.SetItems(items, selected);
        }

        void SetFloorStatusVisible(bool on)
        {
            // Returning early when nothing changes avoids a needless relayout on each navigation
            // call.
            if (floorStatus.Visible == on) return;
            floorStatus.Visible = on;
            LayoutTop();
        }

        void SetRefreshVisible(bool on)
        {
            if (refreshBtn.Visible == on) return;
            refreshBtn.Visible = on;
            LayoutTop();
        }

        internal void SetRefreshEnabled(bool enabled) { refreshBtn.Enabled = enabled; }

        void RefreshCurrent()
        {
            // Only the floor view reacts; the button is shown only while the floor is current.
            if (current == Floor) Floor.Reload();
        }

        void UpdateClock()
        {
            DateTime now = DateTime.Now;
            string day = now.ToString("yyyy-MM-dd"), hm = now.ToString("HH:mm");
            if (clockDate.Text != day) clockDate.Text = day;
            if (clockTime.Text != hm) clockTime.Text = hm;
        }

        // ---------------- NAV

        void ApplyChrome()
        {
            // Layout is suspended so the border, window-state and bounds changes are applied
            // together.
            SuspendLayout();
            if (AppState.Device.FullScreen)
            {
                // Leaving Maximized first means setting Maximized again after the border is
                // removed is a real change of state.
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Maximized;
            }
            // Mono's X11 forms ignore a maximize once shown: fill the screen by hand there.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Bounds = AppState.Device.FullScreen ? Screen.FromControl(this).Bounds : Screen.FromControl(this).WorkingArea;
            ResumeLayout();
        }

        // 点单/结账视图占满全屏，主顶栏要藏起来。
        void SetTopBarVisible(bool visible)
        {
            if (top.Visible != visible) top.Visible = visible;
        }

        static bool HidesMainTopBar(Control view)
        {
            return view is OrderView || view is CheckoutView;
        }

        void ShowView(Control view)
        {
            // Re-showing the current view does nothing here; ShowFloor, ShowOrder and ShowCheckout
            // handle that case themselves by reloading or activating again.
            if (current == view) return;
            // The outgoing view is deactivated before it is hidden and `current` moves on.
            if (current is IView) ((IView)current).Deactivate();
            if (current != null) current.Visible = false;
            current = view;
            // 点单/结账塞满全屏，主顶栏不能还躺在那儿。
            SetTopBarVisible(!HidesMainTopBar(view));
            SetFloorStatusVisible(view == Floor);
            SetRefreshVisible(view == Floor);
            view.Visible = true;
            view.BringToFront();
            ((IView)view).Activate();
            // 右上角始终保持可见
            toast.BringToFront();
        }

        public void ShowFloor()
        {
            nav.SetQuiet(0);
            nav.Visible = true;
            SetTopBarVisible(true);
            // ShowView would return early for the current view, so the chips and refresh button
            // are shown here and the floor is reloaded instead.
            if (current == Floor)
            {
                SetFloorStatusVisible(true);
                SetRefreshVisible(true);
                Floor.Reload();
            }
            else
            {
                ShowView(Floor);
            }
        }

        public void ShowBills()
        {
            nav.SetQuiet(1);
            nav.Visible = true;
            SetTopBarVisible(true);
            SetFloorStatusVisible(false);
            SetRefreshVisible(false);
            ShowView(Bills);
        }

        public void ShowInventory()
        {
            nav.SetQuiet(2);
            nav.Visible = true;
            SetTopBarVisible(true);
            SetFloorStatusVisible(false);
            SetRefreshVisible(false);
            ShowView(Inventory);
        }

        public void ShowOrder(Visit visit)
        {
            // Order and checkout fill the window, so the switcher and top bar are hidden before
            // the visit is opened.
            nav.Visible = false;
            SetTopBarVisible(false);
            Order.Open(visit);
            // Open runs before Activate so the view already holds the visit; if it is already
            // current, ShowView would skip activation, so Activate is called directly.
            if (current == Order) Order.Activate(); else ShowView(Order);
        }

        public void ShowCheckout(Visit visit)
        {
            nav.Visible = false;
            SetTopBarVisible(false);
            Checkout.Open(visit);
            if (current == Checkout) Checkout.Activate(); else ShowView(Checkout);
        }

        public void Flash(string text, bool danger) { toast.Show(text, danger); }

        public void Fail(Exception ex)
        {
            // After expiry, errors from pending work are dropped so only the expiry alert appears;
            // a null exception shows an empty danger toast.
            if (expired) return;
            Flash(ex == null ? "" : ex.Message, true);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The active view gets the key first; F11 toggles full screen only if the view did not
            // handle it.
            if (current is IView && ((IView)current).HandleKey(keyData)) return true;
            if (keyData == Keys.F11) { AppState.Device.FullScreen = !AppState.Device.FullScreen; AppState.SaveDevice(); ApplyChrome(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void OpenSettings()
        {
            // Scale and language are read before the dialog so changes can be detected; the scale
            // comparison allows a 0.001 tolerance for float error.
            float oldScale = AppState.Device.UiScale;
            string oldLang = AppState.Device.Language;
            using (SettingsForm form = new SettingsForm()) form.ShowDialog(this);

            // 界面大小和语言改了得重新登录才生效
            if (Math.Abs(oldScale - AppState.Device.UiScale) > 0.001f || oldLang != AppState.Device.Language)
            {
                // If the user accepts, the form logs out and returns before reapplying chrome;
                // otherwise the chrome is reapplied and the current floor or order view is
                // refreshed.
                if (Ui.Confirm(this, Lang.L("界面大小或语言已修改，重新登录后生效。现在重新登录？", "介面大小或語言已修改，重新登入後生效。現在重新登入？", "Display size or language changed. Sign in again to apply it now?"), false))
                { Logout(); return; }
            }
            ApplyChrome();
            if (current == Floor) Floor.Reload();
            if (current == Order) Order.Repaint();
        }

        void OnExpired()
        {
            // Only the first expiry event acts; BeginInvoke posts the alert and logout to the
            // form's UI thread, whichever thread raised the event.
            if (expired || IsDisposed) return;
            expired = true;
            BeginInvoke(new Action(() =>
            {
                Ui.Alert(this, Lang.L("登录已过期，请重新登录", "登入已過期，請重新登入", "Session expired. Please sign in again."));
                Logout();
            }));
        }

        public void Logout()
        {
            // The shared user and shop are cleared and LogoutRequested is set before Close, which
            // then runs the FormClosed cleanup.
            AppState.User = null;
            AppState.Shop = null;
            AppState.LogoutRequested = true;
            Close();
        }
    }

    // ---------------------------------------------------------------

    abstract class ScrollList : PaintedControl
    {
        /// <summary>
        /// Scroll position in pixels, kept between 0 and MaxOffset; content y equals client y plus
        /// offset.
        /// </summary>
        protected int offset;
        /// <summary>
        /// dragY of -1 means no left-button press is being tracked.
        /// </summary>
        int dragY = -1, dragOffset;
        protected bool dragged;

        protected abstract int ContentH { get; }
        protected abstract void Tap(Point content);

        /// <summary>
        /// Content 900 px high in a 600 px client gives 300; content shorter than the client gives
        /// 0, so it cannot scroll.
        /// </summary>
        protected int MaxOffset { get { return Math.Max(0, ContentH - ClientSize.Height); } }
        protected void ClampOffset() { offset = Math.Max(0, Math.Min(offset, MaxOffset)); }

        protected void Reveal(int top, int bottom)
        {
            // Scrolls the least needed to show a range: with offset 0, a 400 px client and a range
            // 500–560, offset becomes 160.
            if (top < offset) offset = top;
            else if (bottom > offset + ClientSize.Height) offset = bottom - ClientSize.Height;
            ClampOffset();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (Delta 120) moves S(60) px; a positive delta (wheel up) lowers the
            // offset.
            offset -= e.Delta * S(60) / 120;
            ClampOffset();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            dragY = e.Y;
            dragOffset = offset;
            dragged = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragY < 0 || e.Button != MouseButtons.Left) return;
            // The pointer must move 8 px, unscaled, before a press counts as a drag, so small
            // jitter still ends as a tap.
            if (!dragged && Math.Abs(e.Y - dragY) < 8) return;
            dragged = true;
            // Content follows the pointer: moving 50 px down from the press point lowers the
            // offset by 50.
            offset = dragOffset - (e.Y - dragY);
            ClampOffset();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasDrag = dragged;
            dragY = -1;
            dragged = false;
            // Only a left press that never became a drag counts as a tap, passed in content
            // coordinates.
            if (!wasDrag && e.Button == MouseButtons.Left)
                Tap(new Point(e.X, e.Y + offset));
        }

        protected void PaintThumb(Graphics g)
        {
            if (MaxOffset <= 0) return;
            // Thumb height is proportional to the visible share, at least 36 px: a 600 px client
            // over 1200 px of content gives 300 px, and y runs 0–300 as offset runs 0–600.
            int h = Math.Max(36, ClientSize.Height * ClientSize.Height / Math.Max(1, ContentH));
            int y = (ClientSize.Height - h) * offset / Math.Max(1, MaxOffset);
            Theme.FillRound(g, Theme.LineStrong, Color.Transparent, new Rectangle(ClientSize.Width - 5, y, 4, h), 2f);
        }

        protected void PaintEmpty(Graphics g, string icon, string title, string sub)
        {
            int cy = ClientSize.Height / 2;
            // Empty state: a 60 px circle centred horizontally and placed 70 px above the middle,
            // then a bold title just below the middle and a wrapped subtitle under it.
            Rectangle ic = new Rectangle(ClientSize.Width / 2 - S(30), cy - S(70), S(60), S(60));
            Theme.FillRound(g, Theme.Soft, Color.Transparent, ic, ic.Width / 2f);
            UiIcons.Draw(g, icon, Rectangle.Inflate(ic, -S(17), -S(17)), Theme.Subtle);

            using (Font f = Theme.FontOf(11.5f, FontStyle.Bold))
                Theme.Text(g, title, f, Theme.Ink2, new Rectangle(0, cy + 2, ClientSize.Width, S(26)), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (Font f = Theme.FontOf(9.5f))
                Theme.Text(g, sub, f, Theme.Muted, new Rectangle(S(20), cy + S(30), ClientSize.Width - S(40), S(44)),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
    }
}
