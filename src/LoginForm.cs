/*
 * A borderless sign-in window with a painted brand panel on the left and the sign-in controls on
 * the right. The right side has two modes, switched by the picking flag: entering an account and
 * password, then choosing a store. Login sends the credentials to Api.Login in the background. It
 * then reads AppState.Shops: with no stores it shows a hint, with one store it opens it directly,
 * and with several it fills shopList and switches to picking. ApplyTexts writes every text for the
 * current language and mode and then calls Relayout, which positions all right-side controls.
 * OpenShop is the only path that closes the dialog with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>
    /// The close button, and Escape outside store picking, end the dialog with DialogResult.Cancel.
    /// </summary>
    internal sealed class LoginForm : Form
    {
        // ---- Brand panel ----
        private sealed class BrandPanel : Control
        {
            /// <summary>
            /// These fields are set by ApplyTexts, which then calls Invalidate so the panel
            /// repaints with the new language.
            /// </summary>
            internal string Headline = "";
            internal string Tagline = "";
            internal string[] Points = new string[0];
            internal string Footer = "";

            internal BrandPanel()
            {
                // The panel is painted entirely by OnPaint and double-buffered. ResizeRedraw is
                // needed because the rings and the footer are placed relative to the current width
                // and height.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // The panel cannot be selected, so clicking it never takes focus away from the
                // account and password inputs.
                SetStyle(ControlStyles.Selectable, false);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = ClientRectangle;
                // Skips painting at zero size, for example when minimized, since a gradient brush
                // cannot be built from an empty rectangle.
                if (r.Width <= 0 || r.Height <= 0) return;

                using (LinearGradientBrush bg = new LinearGradientBrush(r, Theme.Blue, Theme.BluePress, 60f))
                {
                    g.FillRectangle(bg, r);
                }

                // A few translucent rings for depth.
                using (Pen ring = new Pen(Color.FromArgb(28, 255, 255, 255), 2f))
                {
                    // The rings are anchored to the right and bottom edges and partly overflow the
                    // panel, so only arcs show at the corners.
                    g.DrawEllipse(ring, r.Width - 220, -160, 420, 420);
                    g.DrawEllipse(ring, r.Width - 140, -80, 260, 260);
                    g.DrawEllipse(ring, -180, r.Height - 200, 360, 360);
                }

                // A 48-pixel margin on each side leaves the width that every text block below is
                // laid out in.
                int left = 48;
                int width = r.Width - left * 2;
                Image logo = Brand.WhiteLogo();
                if (logo != null)
                {
                    int lh = 41;
                    // Scales the logo to 41 px high while keeping its aspect ratio: a 200×50 image
                    // gives 200*41/50 = 164 px wide. If that is wider than the column, the width
                    // is capped and the height recomputed from the same ratio. The zero checks
                    // avoid dividing by zero.
                    int lw = logo.Height > 0 ? logo.Width * lh / logo.Height : lh;
                    if (lw > width) { lw = width; lh = logo.Width > 0 ? logo.Height * lw / logo.Width : lh; }
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(logo, new Rectangle(left, 48, lw, lh));
                }
                else
                {
                    // With no logo image, a bold text wordmark is drawn in the same spot instead.
                    using (Font f = Theme.FontOf(18, FontStyle.Bold))
                    {
                        Theme.Text(g, "DalriBex", f, Color.White, new Rectangle(left, 44, width, 40), TextFormatFlags.VerticalCenter);
                    }
                }

                // The headline block starts near the vertical middle but never above 130, so it
                // always clears the logo. A 620-px panel gives 620/2-130 = 180.
                int y = Math.Max(130, r.Height / 2 - 130);
                using (Font f = Theme.FontOf(28, FontStyle.Bold))
                {
                    Theme.Text(g, Headline, f, Color.White, new Rectangle(left, y, width, 56), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                    y += 62;
                }
                using (Font f = Theme.FontOf(12))
                {
                    // The wrapped tagline is measured with a practically unbounded height, so y
                    // moves down by its real height and the points below never overlap it.
                    Size ts = TextRenderer.MeasureText(Tagline, f, new Size(width, 999), TextFormatFlags.WordBreak);
                    Theme.Text(g, Tagline, f, Color.FromArgb(220, 230, 255), new Rectangle(left, y, width, ts.Height + 4), TextFormatFlags.WordBreak);
                    y += ts.Height + 36;
                }
                using (Font f = Theme.FontOf(10.5f))
                using (SolidBrush check = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                {
                    foreach (string p in Points)
                    {
                        // Each point is indented 34 px to make room for a 22-px round badge. Row
                        // height is at least 26 so the badge fits: text measuring 18 px high still
                        // gets 26. Each row is followed by a 14-px gap.
                        Size ps = TextRenderer.MeasureText(p, f, new Size(width - 34, 999), TextFormatFlags.WordBreak);
                        int lineH = Math.Max(26, ps.Height + 4);
                        g.FillEllipse(check, left, y + 2, 22, 22);
                        UiIcons.Draw(g, "check", new Rectangle(left + 4, y + 6, 14, 14), Color.White);
                        Theme.Text(g, p, f, Color.White, new Rectangle(left + 34, y + 2, width - 34, lineH), TextFormatFlags.WordBreak);
                        y += lineH + 14;
                    }
                }
                using (Font f = Theme.FontOf(9))
                {
                    // The footer is placed a fixed 60 px above the bottom edge rather than after
                    // the points.
                    Theme.Text(g, Footer, f, Color.FromArgb(180, 200, 255), new Rectangle(left, r.Height - 60, width, 24), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
        }

        // ---- Fields ----
        private readonly BrandPanel brand = new BrandPanel();
        private readonly Panel side = new Panel();
        private readonly Label title;
        private readonly Label subtitle;
        private readonly Label userLabel;
        private readonly Label passLabel;
        private readonly AccountPick userPick;
        private readonly InputBox passBox;
        private readonly Label shopLabel;
        private readonly RowList shopList = new RowList();
        private readonly Label hint;
        private readonly FlatButton loginButton = new FlatButton();
        private readonly FlatButton backButton = new FlatButton();
        private readonly FlatButton serverButton = new FlatButton();
        private readonly FlatButton closeButton = new FlatButton();
        private readonly Segmented langs;

        /// <summary>
        /// The order matches the three labels given to the Segmented control, so a selected index
        /// maps straight to a language code.
        /// </summary>
        private static readonly string[] LangCodes = { Lang.ZhCN, Lang.ZhHK, Lang.En };
        /// <summary>
        /// True while the store list is shown. Relayout, ApplyTexts, SetButtonText, Escape and the
        /// arrow keys all branch on it.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Set by SetBusy while the login request runs. OnLoginClick returns at once while it is
        /// true, so a second request cannot start.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Stores returned by the last successful login. Relayout uses its count to size the list,
        /// and ShowLogin resets it.
        /// </summary>
        private List<ShopInfo> shops = new List<ShopInfo>();

        public LoginForm()
        {
            Text = "DalriBex";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Card;
            Font = Theme.FontOf(11);
            KeyPreview = true;
            Theme.Place(this, 980, 620);

            // Left brand panel.
            brand.Dock = DockStyle.Left;
            // The brand width is computed once from the client width after Theme.Place. For
            // example, 980 gives 392. It does not follow later resizes.
            brand.Width = ClientSize.Width * 2 / 5;
            brand.MouseDown += Drag;
            Controls.Add(brand);

            // Right content panel.
            side.Dock = DockStyle.Fill;
            side.BackColor = Theme.Card;
            side.MouseDown += Drag;
            Controls.Add(side);
            // Docking is applied in reverse z-order. Bringing the Fill panel to the front makes it
            // dock last, so it takes only the space the left panel leaves.
            side.BringToFront();

            title = Ui.Label("", 22, FontStyle.Bold, Theme.Ink);
            subtitle = Ui.Label("", 11, FontStyle.Regular, Theme.Muted);
            userLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);
            passLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);
            shopLabel = Ui.Label("", 10, FontStyle.Bold, Theme.Ink2);

            userPick = new AccountPick();
            passBox = Ui.Input("", "lock", 13);
            // Masks the password characters.
            passBox.Box.UseSystemPasswordChar = true;
            // Choosing a remembered account fills in its saved password.
            userPick.Picked += delegate(SavedLogin s)
            {
                if (s != null) passBox.Text = s.Password ?? "";
            };
            // Runs after the Picked handler is attached and both inputs exist, because it writes
            // into both.
            LoadLastAccount();

            hint = Ui.Label("", 10.5f, FontStyle.Bold, Theme.Danger);
            hint.BackColor = Theme.DangerSoft;
            hint.Padding = new Padding(12, 0, 12, 0);
            // Stays hidden until ShowHint is given non-empty text.
            hint.Visible = false;

            shopList.Visible = false;
            // Activating a row goes through the same path as the button, so it opens the selected
            // store.
            shopList.Activated += delegate { OnLoginClick(); };

            loginButton.Tone = Tone.Primary;
            loginButton.Font = Theme.FontOf(14, FontStyle.Bold);
            loginButton.Click += delegate { OnLoginClick(); };
            // Enter triggers the login button, which either signs in or opens the selected store
            // depending on the mode.
            AcceptButton = loginButton;

            backButton.Tone = Tone.Ghost;
            backButton.Glyph = "left";
            backButton.Visible = false;
            backButton.Click += delegate { ShowLogin(); };

            serverButton.Tone = Tone.Ghost;
            serverButton.Glyph = "server";
            serverButton.Font = Theme.FontOf(9.5f);
            serverButton.Click += delegate { EditServer(); };

            closeButton.Tone = Tone.Ghost;
            closeButton.Glyph = "close";
            closeButton.Text = "";
            closeButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            string code = AppState.Device.Language;
            // An empty saved code counts as simplified Chinese. An unknown code gives -1 from
            // IndexOf, and Math.Max then selects the first segment.
            int li = Array.IndexOf(LangCodes, string.IsNullOrEmpty(code) ? Lang.ZhCN : code);
            langs = new Segmented(new string[] { "简体中文", "繁體中文", "English" }, Math.Max(0, li));
            // A language change is saved to the device settings at once, made current, and applied
            // to every text by ApplyTexts.
            langs.Changed += delegate(int i)
            {
                AppState.Device.Language = LangCodes[i];
                AppState.SaveDevice();
                Lang.Use(LangCodes[i]);
                ApplyTexts();
            };

            // Every right-side control is a child of side, so Relayout positions them in side's
            // client coordinates.
            foreach (Control c in new Control[] { title, subtitle, userLabel, userPick, passLabel, passBox,
                                                  shopLabel, shopList, hint, loginButton, backButton, serverButton, closeButton, langs })
            {
                side.Controls.Add(c);
            }
            // The form has no title bar, so the title, subtitle and both panels act as drag
            // handles.
            title.MouseDown += Drag;
            subtitle.MouseDown += Drag;
            // Any resize of the content panel re-runs the layout.
            side.Resize += delegate { Relayout(); };

            ApplyTexts();
        }

        private void Drag(object sender, MouseEventArgs e)
        {
            // Only a left-button press starts moving the window.
            if (e.Button == MouseButtons.Left) Native.DragWindow(this);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds a drop-shadow class style, which gives the borderless window some
                // separation from what lies behind it.
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel frame. Width-1 and Height-1 keep the right and bottom lines inside
            // the client area.
            using (Pen p = new Pen(Theme.Line))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Brand.ApplyFormIcon(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Lays out again once the form is shown and its sizes are final. If an account was
            // pre-filled, focus goes straight to the password.
            Relayout();
            if (userPick.Text.Length > 0) passBox.Box.Focus();
            else userPick.Box.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees the key before the focused control does. Escape backs out of
            // store picking first, and only cancels the dialog from the sign-in mode.
            if (keyData == Keys.Escape)
            {
                if (picking) { ShowLogin(); } else { DialogResult = DialogResult.Cancel; Close(); }
                return true;
            }
            // While picking, Up and Down move the store selection even when the list does not have
            // focus.
            if (picking && (keyData == Keys.Up || keyData == Keys.Down))
            {
                shopList.MoveBy(keyData == Keys.Up ? -1 : 1);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Each Lang.L call gets simplified Chinese, traditional Chinese and English text. Title,
        /// subtitle and button text depend on picking, so this must run again after every mode
        /// change.
        /// </summary>
        private void ApplyTexts()
        {
            brand.Headline = Lang.L("餐饮收银", "餐飲收銀", "Restaurant POS");
            brand.Tagline = Lang.L("开台、点菜、出单、结账，一屏完成。", "開枱、落單、出單、埋單，一屏完成。", "Seat, order, fire and settle from one screen.");
            brand.Points = new string[]
            {
                Lang.L("桌台实时状态，超时出菜一眼可见", "枱面即時狀態，超時出菜一眼睇到", "Live floor plan with overdue kitchen alerts"),
                Lang.L("规格、加料、称重菜、等叫一步到位", "規格、加料、稱重菜、等叫一步到位", "Options, add-ons, weighed dishes and hold-to-fire"),
                Lang.L("会员优惠、分次付款、付款码收款", "會員優惠、分次付款、付款碼收款", "Member offers, split payments and scan-to-pay"),
            };
            brand.Footer = "DalriBex · Windows 7 / 8 / 10 / 11";
            brand.Invalidate();

            title.Text = picking ? Lang.L("选择门店", "選擇門店", "Choose a store") : Lang.L("欢迎回来", "歡迎回來", "Welcome back");
            subtitle.Text = picking
                ? Lang.L("这个账号管理多家门店，选一家开始营业", "這個帳號管理多間門店，選一間開始營業", "This account manages several stores. Pick one to start.")
                : Lang.L("用后台账号登录餐饮收银台", "用後台帳號登入餐飲收銀台", "Sign in with your back-office account");
            userLabel.Text = Lang.L("账号", "帳號", "Account");
            passLabel.Text = Lang.L("密码", "密碼", "Password");
            shopLabel.Text = Lang.L("门店", "門店", "Store");
            userPick.Placeholder = Lang.L("手机号或用户名", "手機號或用戶名", "Phone or username");
            userPick.RebuildMenu();
            passBox.Placeholder = Lang.L("密码", "密碼", "Password");
            backButton.Text = Lang.L("换个账号", "換個帳號", "Use another account");
            SetButtonText();
            serverButton.Text = ServerText();
            // Called last because text changes affect measured sizes, such as the hint and the
            // server button width.
            Relayout();
        }

        private void SetButtonText()
        {
            // The busy text takes precedence over both mode texts until SetBusy(false) runs.
            if (busy) { loginButton.Text = Lang.L("正在登录…", "正在登入…", "Signing in…"); return; }
            loginButton.Text = picking ? Lang.L("进入门店", "進入門店", "Open store") : Lang.L("登录", "登入", "Sign in");
        }

        private static string ServerText()
        {
            string host = Api.BaseUrl;
            try { host = new Uri(host).Host; } catch { }
            return Lang.L("服务器 ", "伺服器 ", "Server ") + host;
        }

        private void Relayout()
        {
            // Nothing is laid out until the panel has a width.
            int W = side.ClientSize.Width, H = side.ClientSize.Height;
            if (W <= 0) return;
            closeButton.SetBounds(W - 56, 16, 40, 40);
            // The content column is at most 400 px wide and keeps at least 48 px on each side.
            // With W = 588, cw = 400 and x = 94.
            int cw = Math.Min(400, W - 96);
            int x = (W - cw) / 2;
            // The block is roughly centred vertically but never above 56. With H = 620 it starts
            // at 100 for sign-in and at 80 for picking, which has a taller block.
            int y = Math.Max(56, H / 2 - (picking ? 230 : 210));

            title.SetBounds(x, y, cw, 40);
            subtitle.SetBounds(x, y + 42, cw, 44);
            subtitle.TextAlign = ContentAlignment.TopLeft;
            y += 100;

            // Shows only the controls of the current mode.
            userLabel.Visible = userPick.Visible = !picking;
            passLabel.Visible = passBox.Visible = !picking;
            shopLabel.Visible = shopList.Visible = picking;
            backButton.Visible = picking;

            if (picking)
            {
                shopLabel.SetBounds(x, y, cw, 24);
                // The list is 2 to 4 rows of 60 px plus 2. One store gives 122 px, and seven
                // stores give 242 px, leaving the rest to scroll.
                int lh = Math.Max(2, Math.Min(4, shops.Count)) * 60 + 2;
                shopList.SetBounds(x, y + 28, cw, lh);
                y += 28 + lh + 16;
            }
            else
            {
                userLabel.SetBounds(x, y, cw, 24);
                userPick.SetBounds(x, y + 26, cw, 52);
                y += 92;
                passLabel.SetBounds(x, y, cw, 24);
                passBox.SetBounds(x, y + 26, cw, 52);
                y += 96;
            }

            if (hint.Visible)
            {
                // The hint grows to fit its wrapped text plus 16, with at least 40. The width is
                // reduced by 24 to match its 12-px left and right padding.
                int needed = Math.Max(40, TextRenderer.MeasureText(hint.Text, hint.Font, new Size(cw - 24, 999), TextFormatFlags.WordBreak).Height + 16);
                hint.SetBounds(x, y, cw, needed);
                y += needed + 12;
            }
            loginButton.SetBounds(x, y, cw, 54);
            y += 66;
            if (picking) backButton.SetBounds(x, y, cw, 40);

            // The bottom row sits 64 px above the bottom: language choice on the left, at most 300
            // wide. The server button is right-aligned and may use what is left after a 10-px gap,
            // but never less than 90. For cw = 400, both limits give 90.
            langs.SetBounds(x, H - 64, Math.Min(cw, 300), 38);
            int sw = Math.Min(cw - 310, serverButton.PreferredWidth(24));
            serverButton.SetBounds(x + cw - Math.Max(90, sw), H - 64, Math.Max(90, sw), 38);
        }

        private void ShowHint(string text)
        {
            // Null or empty text hides the hint, and the layout closes the gap it left.
            hint.Text = text ?? "";
            hint.Visible = hint.Text.Length > 0;
            Relayout();
        }

        private void ShowLogin()
        {
            // Leaving store picking clears the store list and the hint, restores the texts for
            // sign-in mode, and reloads the last account, replacing whatever was typed.
            picking = false;
            shops = new List<ShopInfo>();
            ShowHint("");
            ApplyTexts();
            LoadLastAccount();
            passBox.Box.Focus();
        }

        /// Pre-fill the account box with the last login. Local only.
        private void LoadLastAccount()
        {
            // With no saved username, both boxes are cleared. Otherwise the saved password for
            // that username is restored, or the password box is cleared if there is none.
            string last = (AppState.Device.LastUsername ?? "").Trim();
            if (last.Length == 0)
            {
                userPick.Text = "";
                passBox.Text = "";
                return;
            }
            userPick.Text = last;
            SavedLogin saved = AppState.FindSavedLogin(last);
            passBox.Text = saved == null ? "" : (saved.Password ?? "");
        }

        private void EditServer()
        {
            string next = Ui.Ask(this, Lang.L("服务器地址", "伺服器地址", "Server address"), "https://…", Api.BaseUrl, false);
            // A null result leaves the server setting unchanged.
            if (next == null) return;
            next = next.Trim();
            if (next.Length > 0 && !next.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !next.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                next = "https://" + next;
            AppState.Device.BaseUrl = next;
            AppState.SaveDevice();
            serverButton.Text = ServerText();
            Relayout();
        }

        private void OnLoginClick()
        {
            // Ignores clicks and Enter while a request is running.
            if (busy) return;
            if (picking)
            {
                // Each row's Tag holds the ShopInfo it was built from in Login.
                RowItem p = shopList.Selected;
                if (p == null) { ShowHint(Lang.L("请选择门店", "請選擇門店", "Choose a store")); return; }
                OpenShop((ShopInfo)p.Tag);
                return;
            }
            // The account is checked after trimming, but the password is checked as typed, so a
            // password of spaces passes.
            if (userPick.Text.Trim().Length == 0) { ShowHint(Lang.L("请输入账号", "請輸入帳號", "Enter your account")); userPick.Box.Focus(); return; }
            if (passBox.Text.Length == 0) { ShowHint(Lang.L("请输入密码", "請輸入密碼", "Enter your password")); passBox.Box.Focus(); return; }
            Login();
        }

        /// <summary>
        /// Locks the inputs and the button and shows a wait cursor, so the credentials cannot
        /// change while the request is in flight.
        /// </summary>
        private void SetBusy(bool on)
        {
            busy = on;
            loginButton.Enabled = !on;
            userPick.Enabled = passBox.Enabled = !on;
            Cursor = on ? Cursors.WaitCursor : Cursors.Default;
            SetButtonText();
        }

        private void Login()
        {
            ShowHint("");
            // Credentials are read into locals before the background work starts, so that work
            // never touches the controls.
            string username = userPick.Text.Trim();
            string password = passBox.Text;
            AppState.Device.BaseUrl = Api.BaseUrl;
            SetBusy(true);

            // Bg.Run gets three delegates: the work, a success callback and a failure callback. On
            // success the store list is read from AppState.Shops rather than from a return value.
            Bg.Run(this, delegate { Api.Login(username, password); }, delegate
            {
                SetBusy(false);
                shops = AppState.Shops;
                // With no stores, the account is not remembered and the form stays in sign-in
                // mode.
                if (shops.Count == 0)
                {
                    ShowHint(Lang.L("这个账号没有可用的餐饮门店", "這個帳號沒有可用的餐飲門店", "This account has no restaurant store."));
                    return;
                }
                // remember this account + password on this device
                AppState.RememberLogin(username, password);
                AppState.SaveDevice();
                userPick.RebuildMenu();
                // A single store skips the picking step and opens immediately.
                if (shops.Count == 1) { OpenShop(shops[0]); return; }

                List<RowItem> items = new List<RowItem>();
                int sel = 0;
                for (int i = 0; i < shops.Count; i++)
                {
                    ShopInfo s = shops[i];
                    // Preselects the store used last on this device. If none matches, sel stays 0.
                    // The value is then passed to MoveBy as an offset.
                    if (s.Id == AppState.Device.ShopId) sel = i;
                    // The second line falls back from address to phone to the id, for example
                    // "#12".
                    string sub = s.Address.Length > 0 ? s.Address : (s.Phone.Length > 0 ? s.Phone : "#" + s.Id);
                    items.Add(new RowItem { Title = s.Name, Sub = sub, Tag = s });
                }
                shopList.SetItems(items);
                shopList.MoveBy(sel);
                picking = true;
                // Switches the title, button and layout to picking mode.
                ApplyTexts();
            }, delegate(Exception ex)
            {
                // The exception message is shown as the hint, and focus returns to the password
                // for a retry.
                SetBusy(false);
                ShowHint(ex.Message);
                passBox.Box.Focus();
            });
        }

        /// <summary>
        /// Records the chosen store, saves its id so it is preselected on the next login, and loads
        /// regional data before closing with OK.
        /// </summary>
        private void OpenShop(ShopInfo shop)
        {
            AppState.Shop = shop;
            AppState.Device.ShopId = shop.Id;
            AppState.SaveDevice();
            Api.LoadRegional();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
