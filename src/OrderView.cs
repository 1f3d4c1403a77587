/*
 * Runs ordering for a single table. Open stores the current table's cart in drafts under its
 * session id and restores or creates the cart for the new visit. Activate then lays out the
 * screen, shows that cart and loads the sent lines and, if needed, the menu, so Open is expected
 * to run before Activate. Dish taps, search Enter, cart steps and edits all change the cart
 * through CartChanged, which also drops the pending send key. Send posts copies of the cart items
 * under a reusable key and subtracts what went out once it succeeds. Actions on sent lines all go
 * through LineAction, which reloads the lines afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>Ordering for one table: search + category chips + the dish picker on the left, the
    /// cart with a Send button and the lines already with the kitchen on the right.
    ///
    /// The cart is per table and survives going back to the floor map, so a waiter can start an order,
    /// check on another table, and come back.
    ///
    /// A send may be retried after a network error without duplicating the kitchen ticket: the same
    /// client id is asked again.</summary>
    internal sealed class OrderView : Panel, IView
    {
        readonly MainForm main;
        Visit visit;
        /// <summary>
        /// Carts of tables left mid-order, keyed by session id. Open, Back and Checkout store the
        /// current cart here. A successful send or a cleared table removes the entry. The stored
        /// value is the same list object as cart, not a copy.
        /// </summary>
        readonly Dictionary<long, List<CartItem>> drafts = new Dictionary<long, List<CartItem>>();
        /// <summary>
        /// Pending items for the open table; Open swaps it for the draft of the new session, or for
        /// a new empty list.
        /// </summary>
        List<CartItem> cart = new List<CartItem>();
        /// <summary>
        /// Lines already with the kitchen for the open table, replaced as a whole by each completed
        /// LoadLines; Open empties it until then.
        /// </summary>
        List<OrderLine> lines = new List<OrderLine>();
        /// <summary>
        /// Selected category as the invariant-culture string of a category id; empty means every
        /// dish. RefreshGrid ignores it while the search box has text.
        /// </summary>
        string categoryId = "";
        /// <summary>
        /// Created in Send as a GUID, and set back to null by CartChanged, by Open and by a
        /// successful send.
        /// </summary>
        string sendKey;          // while a send fails, retry the same one
        /// <summary>
        /// True while an AddOrder call is on its way; it blocks a second Send and disables the cart
        /// buttons in RefreshCart.
        /// </summary>
        bool sending;
        /// <summary>
        /// Keeps a second LoadLines from starting while one is still on its way.
        /// </summary>
        bool loadingLines;

        /// <summary>
        /// Scales a design pixel size by AppState.UiScale and truncates; for example, at a scale of
        /// 1.25, S(44) is 55.
        /// </summary>
        static int S(int px) { return (int)(px * AppState.UiScale); }

        // header
        readonly Panel head = new Panel();
        readonly FlatButton backBtn = new FlatButton();
        readonly Label titleLabel = Ui.Label("", 15, FontStyle.Bold, Theme.Ink);
        readonly Label subLabel = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
        readonly FlatButton memberBtn = new FlatButton();
        readonly FlatButton noteBtn = new FlatButton();
        readonly FlatButton moveBtn = new FlatButton();
        readonly FlatButton clearBtn = new FlatButton();
        readonly FlatButton preBtn = new FlatButton();
        readonly FlatButton payBtn = new FlatButton();

        // left column
        readonly InputBox search;
        readonly FlatButton tempBtn = new FlatButton();
        readonly FlatButton syncBtn = new FlatButton();
        readonly ChipBar cats = new ChipBar();
        readonly DishGrid grid = new DishGrid();
        readonly FlatButton dishPagePrev = new FlatButton();
        readonly FlatButton dishPageNext = new FlatButton();
        readonly Label dishPageLabel;

        /// <summary>
        /// The whole filtered dish list; the grid only receives the slice for dishPage.
        /// </summary>
        readonly List<Dish> dishFiltered = new List<Dish>();
        /// <summary>
        /// 1-based page number, clamped into range by ShowDishPage.
        /// </summary>
        int dishPage = 1;

        // right column
        readonly CardPanel cartCard = new CardPanel();
        readonly Label cartTitle = Ui.Label(Lang.L("待下单", "待落單", "New items"), 13, FontStyle.Bold, Theme.Ink);
        readonly Label cartCount = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
        readonly CartList cartList = new CartList();
        readonly Label cartTotal = Ui.Label("", 16, FontStyle.Bold, Theme.Ink);
        readonly FlatButton clearCartBtn = new FlatButton();
        readonly FlatButton holdBtn = new FlatButton();
        readonly FlatButton sendBtn = new FlatButton();

        readonly CardPanel doneCard = new CardPanel();
        readonly Label doneTitle = Ui.Label(Lang.L("已下单", "已落單", "Sent"), 13, FontStyle.Bold, Theme.Ink);
        readonly Label doneTotal = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
        readonly OrderedList doneList = new OrderedList();
        readonly FlatButton voidBtn = new FlatButton();
        readonly FlatButton giftBtn = new FlatButton();
        readonly FlatButton rushBtn = new FlatButton();
        readonly FlatButton fireBtn = new FlatButton();

        public OrderView(MainForm main)
        {
            this.main = main;
            BackColor = Theme.Page;
            DoubleBuffered = true;

            head.BackColor = Theme.Card;
            head.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            // The header's own Paint handler draws the one-pixel divider along its bottom edge.
            Controls.Add(head);

            backBtn.Glyph = "left"; backBtn.Tone = Tone.Ghost; backBtn.Hint = "Esc";
            backBtn.Text = Lang.L("桌台", "枱面", "Floor");
            backBtn.Click += delegate { Back(); };

            Setup(memberBtn, "member", Tone.Warn, new Action(BindMember));
            memberBtn.Radius = S(20);
            Setup(noteBtn, "note", Tone.Ghost, new Action(EditNote)); noteBtn.Text = Lang.L("备注", "備註", "Note");
            Setup(moveBtn, "move", Tone.Ghost, new Action(MoveTable)); moveBtn.Text = Lang.L("换桌", "換枱", "Move");
            Setup(clearBtn, "trash", Tone.Danger, new Action(ClearTable)); clearBtn.Text = Lang.L("清台", "清枱", "Clear");
            Setup(preBtn, "print", Tone.Secondary, new Action(PrintPreBill)); preBtn.Text = Lang.L("预结单", "預結單", "Pre-bill");
            Setup(payBtn, "", Tone.Primary, new Action(Checkout));
            payBtn.Hint = "F8"; payBtn.Font = Theme.FontOf(13, FontStyle.Bold);

            foreach (Control c in new Control[] { backBtn, titleLabel, subLabel, memberBtn, noteBtn,
                                                  moveBtn, clearBtn, preBtn, payBtn }) head.Controls.Add(c);

            search = Ui.Input(Lang.L("搜索菜名、编号，或扫码", "搜尋菜名、編號，或掃碼", "Search dishes or scan a code"),
                              "search", 12);
            // Every keystroke filters the menu again and goes back to page 1.
            search.Box.TextChanged += delegate { RefreshGrid(); };
            search.Box.KeyDown += SearchKey;
            Controls.Add(search);

            Setup(tempBtn, "plus", Tone.Secondary, new Action(AddTemp));
            tempBtn.Text = Lang.L("临时菜", "臨時菜", "Open item");
            Controls.Add(tempBtn);
            Setup(syncBtn, "sync", Tone.Secondary, new Action(delegate { LoadMenu(true); }));
            syncBtn.Text = "";
            Controls.Add(syncBtn);

            cats.Picked += delegate(string id) { categoryId = id; RefreshGrid(); };
            Controls.Add(cats);

            grid.Picked += OnDish;
            grid.CountOf = CountInCart;
            Controls.Add(grid);
            dishPagePrev.Tone = Tone.Primary;
            dishPagePrev.Text = "‹";
            dishPagePrev.Font = Theme.FontOf(20f, FontStyle.Bold);
            // Going back is guarded here, but going forward is left to ShowDishPage, which clamps
            // to the last page.
            dishPagePrev.Click += delegate { if (dishPage > 1) { dishPage--; ShowDishPage(); } };
            dishPageNext.Tone = Tone.Primary;
            dishPageNext.Text = "›";
            dishPageNext.Font = Theme.FontOf(20f, FontStyle.Bold);
            dishPageNext.Click += delegate { ShowDishPage(1); };
            dishPageLabel = Ui.Label("", 12, FontStyle.Bold, Theme.Ink2);
            dishPageLabel.TextAlign = ContentAlignment.MiddleCenter;
            foreach (Control pagingControl in new Control[] { dishPagePrev, dishPageLabel, dishPageNext }) Controls.Add(pagingControl);
            // The page size depends on the grid's size, so a resize slices the list again.
            grid.Resize += delegate { ShowDishPage(); };

            // cart card
            cartCount.TextAlign = ContentAlignment.MiddleRight;
            cartList.Step += StepItem;
            cartList.Edit += EditItem;
            cartTotal.TextAlign = ContentAlignment.MiddleRight;
            Setup(clearCartBtn, "trash", Tone.Ghost, new Action(ClearCart)); clearCartBtn.Text = "";
            Setup(holdBtn, "pause", Tone.Secondary, new Action(delegate { Send(true); }));
            holdBtn.Text = Lang.L("等叫", "等叫", "Hold");
            Setup(sendBtn, "fire", Tone.Primary, new Action(delegate { Send(false); }));
            sendBtn.Hint = "F9"; sendBtn.Font = Theme.FontOf(13, FontStyle.Bold);
            // The cart card holds the pending items, their total and the Hold and Send buttons.
            foreach (Control c in new Control[] { cartTitle, cartCount, cartList, cartTotal, clearCartBtn, holdBtn, sendBtn })
                cartCard.Controls.Add(c);

            // sent card
            Controls.Add(doneCard);
            doneTotal.TextAlign = ContentAlignment.MiddleRight;
            doneList.SelectionChanged += delegate { UpdateLineActions(); };
            Setup(voidBtn, "close", Tone.Danger, new Action(VoidLine)); voidBtn.Text = Lang.L("退菜", "退菜", "Void");
            Setup(giftBtn, "gift", Tone.Secondary, new Action(GiftLine)); giftBtn.Text = Lang.L("赠送", "贈送", "Comp");
            Setup(rushBtn, "bell", Tone.Secondary, new Action(RushLine)); rushBtn.Text = Lang.L("催菜", "催菜", "Rush");
            Setup(fireBtn, "fire", Tone.Secondary, new Action(FireHold)); fireBtn.Text = Lang.L("起菜", "起菜", "Fire");
            foreach (Control c in new Control[] { doneTitle, doneTotal, doneList, voidBtn, giftBtn, rushBtn, fireBtn })
                doneCard.Controls.Add(c);

            // The cart card is added after the sent card and gets the same bounds in Relayout, so
            // whenever it is visible it covers the sent lines. RefreshCart shows it only while the
            // cart holds items.
            Controls.Add(cartCard);
            cartCard.Visible = false;

            Resize += delegate { Relayout(); };
        }

        /// <summary>
        /// Gives a button its glyph, tone, default bold font and click action. A caller that wants
        /// a different font, such as payBtn or sendBtn, sets it after this call.
        /// </summary>
        static void Setup(FlatButton b, string glyph, Tone tone, Action click)
        {
            b.Glyph = glyph;
            b.Tone = tone;
            b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            b.Click += delegate { click(); };
        }

        // ---- open --------------------------------------------------------------------------------------

        public void Open(Visit v)
        {
            // Saves the outgoing table's cart before visit is replaced; otherwise its pending
            // items would be lost.
            if (visit != null) drafts[visit.SessionId] = cart;
            visit = v;
            if (!drafts.TryGetValue(v.SessionId, out cart)) cart = new List<CartItem>();
            // A key left over from a failed send of another table must not be reused for this one.
            sendKey = null;
            lines = new List<OrderLine>();
            // Clears the selection in the sent list, so no stale line id stays selected across
            // tables.
            doneList.SelectedId = 0;
            search.Text = "";
        }

        public void Activate()
        {
            Relayout();
            ApplyHeader();
            // Shows the restored cart, or hides the cart card when it is empty, before any data
            // comes back.
            RefreshCart(null);
            doneList.SetItems(lines);
            UpdateTotals();
            LoadLines();

            // A stale cache loads in the background, and its callback builds the chips and grid.
            // Otherwise they are built from the cache straight away.
            if (MenuCache.Stale) LoadMenu(false); else { BuildCats(); RefreshGrid(); }
            search.Box.Focus();
        }

        public void Deactivate() { }
        public void Repaint() { Relayout(); grid.Invalidate(); cartList.Invalidate(); doneList.Invalidate(); }

        /// <summary>
        /// Returns true when the key was used here. Escape first empties a non-empty search box,
        /// and only a second Escape goes back to the floor.
        /// </summary>
        public bool HandleKey(Keys key)
        {
            switch (key)
            {
                case Keys.Escape:
                    if (search.Text.Length > 0) { search.Text = ""; return true; }
                    Back(); return true;
                case Keys.F8: Checkout(); return true;
                case Keys.F9: Send(false); return true;
                case Keys.F5: LoadLines(); return true;
            }
            return false;
        }

        void Back()
        {
            // Stores the cart so it is still there when the waiter comes back to this table.
            if (visit != null) drafts[visit.SessionId] = cart;
            main.ShowFloor();
        }

        // ---- layout ------------------------------------------------------------------------------------

        void Relayout()
        {
            int W = ClientSize.Width, H = ClientSize.Height;
            // A zero-width client area, such as before the view is first sized, has nothing to lay
            // out.
            if (W <= 0) return;

            int headH = S(68);
            head.SetBounds(0, 0, W, headH);
            LayoutHead(W, headH);

            int gap = S(16), colGap = S(14), top = headH + gap;
            int usable = W - gap * 2 - colGap;
            // The right column takes 11/30 of the usable width, with a floor of S(300). At W 1280
            // and scale 1, usable is 1234, rightW is 452 and leftW is 782. If the left side falls
            // below S(300), it is raised to S(300) and the right side gets what is left, but not
            // less than S(280).
            int rightW = Math.Max(S(300), usable * 11 / 30);
            int leftW = usable - rightW;
            if (leftW < S(300)) { leftW = S(300); rightW = Math.Max(S(280), usable - leftW); }
            int bodyH = H - top - gap;

            int x = gap;
            int bh = S(44);
            // The left toolbar is placed from the column's right edge leftwards: sync, the
            // open-item button, then the pager. The search box takes what remains, at least S(120)
            // wide.
            int syncW = bh;
            int tempW = tempBtn.PreferredWidth(S(24));
            int leftEnd = x + leftW;
            syncBtn.SetBounds(leftEnd - syncW, top, syncW, bh);
            tempBtn.SetBounds(syncBtn.Left - S(8) - tempW, top, tempW, bh);

            int pageBtnW = bh;
            int pageLabelW = S(64);
            int pageGap = S(6);
            int pagerW = pageBtnW * 2 + pageLabelW + pageGap * 2;
            int pagerX = tempBtn.Left - S(8) - pagerW;
            dishPagePrev.SetBounds(pagerX, top, pageBtnW, bh);
            dishPageLabel.SetBounds(dishPagePrev.Right + pageGap, top, pageLabelW, bh);
            dishPageNext.SetBounds(dishPageLabel.Right + pageGap, top, pageBtnW, bh);

            int searchW = Math.Max(S(120), pagerX - S(8) - x);
            search.SetBounds(x, top, searchW, bh);
            cats.SetBounds(x, top + bh + S(12), leftW, S(40));

            int gridY = cats.Bottom + S(12);
            int gridW = leftW + S(6);
            grid.SetBounds(x, gridY, gridW, H - gridY - gap);

            x += leftW + colGap;
            // Both cards get the same rectangle; which one shows depends on cartCard.Visible as
            // set in RefreshCart.
            doneCard.SetBounds(x, top, rightW, bodyH);
            LayoutDone(rightW, bodyH);
            cartCard.SetBounds(x, top, rightW, bodyH);
            LayoutCart(rightW, bodyH);
        }

        /// <summary>
        /// Places the header from both ends. Back sits at the left. From the right come Pay (at
        /// least S(170) wide), then Pre-bill, Clear, Move and Note with S(4) gaps, then the member
        /// pill capped at S(240). The title and subtitle take the space between, at least S(80).
        /// </summary>
        void LayoutHead(int W, int h)
        {
            int bh = S(44);
            int by = (h - bh) / 2;

            int backW = backBtn.PreferredWidth(S(20));
            backBtn.SetBounds(S(12), by, backW, bh);

            // Right to left.
            int right = W - S(16);
            int payW = Math.Max(S(170), payBtn.PreferredWidth(S(32)));
            payBtn.SetBounds(right - payW, by, payW, bh);
            right = payBtn.Left - S(8);

            foreach (FlatButton b in new FlatButton[] { preBtn, clearBtn, moveBtn, noteBtn })
            {
                int w = b.PreferredWidth(S(20));
                b.SetBounds(right - w, by, w, bh);
                right = b.Left - S(4);
            }

            int mw = Math.Min(S(240), memberBtn.PreferredWidth(S(28)));
            memberBtn.SetBounds(right - S(8) - mw, by + S(2), mw, bh - S(4));
            right = memberBtn.Left - S(16);

            int left = backBtn.Right + S(16);
            int tw = Math.Max(S(80), right - left);
            titleLabel.SetBounds(left, S(8), tw, S(30));
            subLabel.SetBounds(left, S(38), tw, S(22));
            head.Invalidate();
        }

        void LayoutCart(int w, int h)
        {
            int pad = S(16);
            cartTitle.SetBounds(pad, S(12), w / 2, S(30));
            cartCount.SetBounds(w / 2, S(12), w / 2 - pad, S(30));

            // A fixed band of S(128) at the bottom holds the total and the buttons; the list fills
            // the rest below the title.
            int bottomH = S(128);
            cartList.SetBounds(1, S(50), w - 2, h - S(50) - bottomH);

            int ty = h - bottomH + S(10);
            string totalLabel = Lang.L("合计", "合計", "Total");
            cartTotal.SetBounds(pad, ty, w - pad * 2, S(32));
            cartTotal.Tag = totalLabel;

            int by = h - S(60);
            int iw = S(48);
            clearCartBtn.SetBounds(pad, by, iw, S(48));
            // After the clear icon and the gaps, Hold gets 2/5 of the remaining width and Send
            // gets the rest. At w 452 and scale 1, Hold is 142 wide and Send is 214, ending at the
            // right padding.
            int bw = (w - pad * 2 - iw - S(16)) * 2 / 5;
            holdBtn.SetBounds(clearCartBtn.Right + S(8), by, bw, S(48));
            sendBtn.SetBounds(holdBtn.Right + S(8), by, w - pad - holdBtn.Right - S(8), S(48));
            cartCard.Invalidate();
        }

        void LayoutDone(int w, int h)
        {
            int pad = S(16);
            doneTitle.SetBounds(pad, S(12), w / 2, S(30));
            doneTotal.SetBounds(w / 2 - S(20), S(12), w / 2 + S(20) - pad, S(30));

            int bottomH = S(124);
            doneList.SetBounds(1, S(50), w - 2, h - S(50) - bottomH);

            // The four line actions form a two-by-two grid, each half of the padded width minus an
            // S(8) gap.
            int gw = (w - pad * 2 - S(8)) / 2;
            int ty = h - bottomH + S(10);
            voidBtn.SetBounds(pad, ty, gw, S(48));
            giftBtn.SetBounds(pad + gw + S(8), ty, gw, S(48));
            rushBtn.SetBounds(pad, ty + S(56), gw, S(48));
            fireBtn.SetBounds(pad + gw + S(8), ty + S(56), gw, S(48));
        }

        void ApplyHeader()
        {
            if (visit == null) return;
            titleLabel.Text = visit.Title;

            // The subtitle joins only the parts that are present (guest count, session number,
            // note), so an empty part leaves no stray separator.
            List<string> bits = new List<string>();
            if (visit.Guests > 0) bits.Add(visit.Guests + Lang.L(" 位", " 位", " guests"));
            if (visit.SessionSn.Length > 0) bits.Add("#" + visit.SessionSn);
            if (visit.Note.Length > 0) bits.Add(Lang.L("备注：", "備註：", "Note: ") + visit.Note);
            subLabel.Text = string.Join("  ·  ", bits.ToArray());

            Member m = visit.Member;
            // A bound member shows the name or, when the name is empty, the masked phone; the pill
            // is also marked selected.
            memberBtn.Text = m == null ? Lang.L("会员", "會員", "Member")
                           : (m.Name.Length > 0 ? m.Name : m.MaskedPhone);
            memberBtn.Selected = m != null;
            // The member text changes the pill's preferred width, so the header is laid out again.
            LayoutHead(head.Width, head.Height);
        }

        // ---- data --------------------------------------------------------------------------------------

        void LoadMenu(bool force)
        {
            // Without force, only a stale cache is reloaded. The sync button passes true to
            // refresh in every case.
            if (!force && !MenuCache.Stale) return;
            syncBtn.Enabled = false;
            // Bg.Run takes the work, a success callback and a failure callback. Both callbacks
            // turn the sync button back on, so a failed load does not leave it disabled.
            Bg.Run(this, delegate { MenuCache.Load(); }, delegate
            {
                syncBtn.Enabled = true;
                BuildCats();
                RefreshGrid();
                if (force) main.Flash(Lang.L("菜单已更新", "菜單已更新", "Menu updated"), false);
            }, delegate(Exception ex)
            {
                syncBtn.Enabled = true;
                main.Fail(ex);
            });
        }

        void LoadLines()
        {
            if (visit == null || loadingLines) return;
            loadingLines = true;
            // The session id is captured so the result can be checked against the table that is
            // open when it arrives.
            long sid = visit.SessionId;
            Bg.Run(this, delegate { return Api.OrderLines(sid); }, delegate(List<OrderLine> list)
            {
                loadingLines = false;
                // Because loadingLines blocked any LoadLines called while this one was running,
                // including the one from Activate for the new table, the call here makes up for
                // it.
                if (visit == null || visit.SessionId != sid) { LoadLines(); return; }   // another table opened meanwhile: load its lines now
                lines = list;
                doneList.SetItems(lines);
                UpdateTotals();
            }, delegate(Exception ex) { loadingLines = false; main.Fail(ex); });
        }

        void BuildCats()
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            items.Add(new KeyValuePair<string, string>("", Lang.L("全部", "全部", "All")));

            // Starts as found when no category is selected. Only categories with at least one dish
            // on the menu become chips. If the selected id, say "12", no longer matches any of
            // them, the selection falls back to All.
            bool found = categoryId.Length == 0;
            HashSet<long> inUse = new HashSet<long>();
            foreach (Dish d in MenuCache.Dishes) inUse.Add(d.CategoryId);

            foreach (Category c in MenuCache.Categories)
            {
                if (!inUse.Contains(c.Id)) continue;
                string id = c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (id == categoryId) found = true;
                items.Add(new KeyValuePair<string, string>(id, c.Name));
            }
            if (!found) categoryId = "";
            cats.SetItems(items, categoryId);
        }

        void RefreshGrid()
        {
            // With a query, the category is ignored. A dish matches if its name or Sn contains the
            // query, ignoring case, or if MatchesCode accepts it.
            string query = search.Text.Trim();
            List<Dish> filtered = new List<Dish>();
            foreach (Dish d in MenuCache.Dishes)
            {
                if (query.Length > 0)
                {
                    if (d.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                        && !d.MatchesCode(query)
                        && d.Sn.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                else if (categoryId.Length > 0
                         && d.CategoryId.ToString(System.Globalization.CultureInfo.InvariantCulture) != categoryId) continue;
                filtered.Add(d);
            }
            dishFiltered.Clear();
            dishFiltered.AddRange(filtered);
            // A new filter always starts at the first page.
            dishPage = 1;
            ShowDishPage();
        }

        void ShowDishPage() { ShowDishPage(0); }

        void ShowDishPage(int delta)
        {
            if (delta != 0) { dishPage += delta; if (dishPage < 1) dishPage = 1; }
            int perPage = DishGrid.PageSize(grid.Width, grid.Height, AppState.UiScale,
                AppState.Device.MenuColumns, AppState.Device.ShowDishImages);
            if (perPage < 1) perPage = 1;
            // Ceiling division: 23 dishes at 10 per page give 3 pages, and page 3 shows entries 20
            // to 22. An empty list still counts as one page, so the clamps below keep dishPage at
            // 1.
            int pages = dishFiltered.Count == 0 ? 1 : (dishFiltered.Count + perPage - 1) / perPage;
            if (dishPage > pages) dishPage = pages;
            if (dishPage < 1) dishPage = 1;
            int start = (dishPage - 1) * perPage;
            List<Dish> page = new List<Dish>();
            for (int i = start; i < dishFiltered.Count && i < start + perPage; i++) page.Add(dishFiltered[i]);
            grid.SetItems(page);
            dishPageLabel.Text = dishFiltered.Count == 0 ? "" : dishPage + " / " + pages;
            dishPagePrev.Enabled = dishPage > 1;
            dishPageNext.Enabled = dishPage < pages;
        }

        /// <summary>
        /// Feeds the grid's CountOf. A weighed line counts as one whatever its Qty; other lines add
        /// their Qty. Two lines of the same product with Qty 2 and 3 give 5.
        /// </summary>
        int CountInCart(Dish d)
        {
            int n = 0;
            foreach (CartItem i in cart) if (i.ProductId == d.Key) n += i.Weighted ? 1 : i.Qty;
            return n;
        }

        void SearchKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            // Enter is consumed here, so the box does not act on it as a normal key press.
            e.SuppressKeyPress = true;

            string text = search.Text.Trim();
            if (text.Length == 0) return;

            // A scanned barcode: ringing it up beats making the waiter find the tile.
            Dish exact = null;
            // A code match is searched over the whole menu, not just the current filter. Failing
            // that, a filter left with exactly one dish counts as the pick.
            foreach (Dish d in MenuCache.Dishes) if (d.MatchesCode(text)) { exact = d; break; }
            if (exact == null && dishFiltered.Count == 1) exact = dishFiltered[0];

            if (exact == null)
            {
                main.Flash(Lang.L("没有找到 ", "搵唔到 ", "Not found: ") + text, true);
                // Selecting the text lets the next scan or typed query replace it.
                search.Box.SelectAll();
                return;
            }
            search.Text = "";
            OnDish(exact);
        }

        void CartChanged(string reveal)
        {
            // Any cart change, even one made while a send is on its way, makes the next send get a
            // fresh key.
            sendKey = null;   // the cart changed: the next Send is a new order
            RefreshCart(reveal);
            // The grid's per-dish counts come from the cart through CountOf, so the grid is
            // redrawn too.
            grid.Invalidate();
        }

        /// <summary>
        /// Rebuilds the cart card from cart. The key in reveal is handed to the list along with the
        /// items. The item count adds Qty for plain lines and 1 for each weighed line.
        /// </summary>
        void RefreshCart(string reveal)
        {
            cartList.SetItems(cart, reveal);

            decimal total = 0;
            int n = 0;
            foreach (CartItem i in cart) { total += i.LineTotal; n += i.Weighted ? 1 : i.Qty; }

            cartCount.Text = n > 0 ? n + Lang.L(" 份", " 份", " items") : "";
            cartTotal.Text = Lang.L("合计 ", "合計 ", "Total ") + Money.Show(total);
            sendBtn.Text = Lang.L("下单", "落單", "Send");
            bool any = cart.Count > 0;
            // While sending, the cart buttons stay disabled even though the cart still holds the
            // items.
            holdBtn.Enabled = clearCartBtn.Enabled = any && !sending;
            sendBtn.Enabled = any && !sending;
            if (any)
            {
                cartTitle.Text = Lang.L("待下单 " + cart.Count, "待落單 " + cart.Count, "Pending " + cart.Count);
                cartCard.Visible = true;
                cartCard.BringToFront();
            }
            else
            {
                cartTitle.Text = Lang.L("待下单", "待落單", "New items");
                cartCard.Visible = false;
            }
        }

        // ---- cart --------------------------------------------------------------------------------------

        void OnDish(Dish d)
        {
            if (visit == null) return;
            if (d.SoldOut) { main.Flash(d.Name + Lang.L(" 已售罄", " 已售罄", " is sold out"), true); return; }

            // Weighed dishes and dishes with extras ask first; a plain dish is added in one tap.
            if (d.Weighted || d.HasExtras)
            {
                using (DishDialog dlg = new DishDialog(d, MenuCache.Labels, null))
                {
                    // A cancelled dialog, or one with no result, adds nothing.
                    if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Result == null) return;
                    CartItem merged = CartMath.Merge(cart, dlg.Result);
                    CartChanged(merged.Key);
                }
                return;
            }

            // A plain dish goes in as quantity 1. Merge returns the cart item that now holds it,
            // and that item's key is revealed.
            CartItem plain = CartMath.Merge(cart, CartMath.Build(d, null, null, 1, 0, d.Unit, null, ""));
            CartChanged(plain.Key);
        }

        void StepItem(CartItem item, int delta)
        {
            // At zero or below the line is removed and nothing is revealed.
            item.Qty += delta;
            if (item.Qty <= 0) cart.Remove(item);
            CartChanged(item.Qty > 0 ? item.Key : null);
        }

        void EditItem(CartItem item)
        {
            if (item.Dish == null) return;
            using (DishDialog dlg = new DishDialog(item.Dish, MenuCache.Labels, item))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

                // The dialog is modal, so the item is looked up again afterwards; if it has left
                // the cart, the edit is dropped.
                int at = cart.IndexOf(item);
                if (at < 0) return;
                // The original line is taken out first, so the edited version is not compared with
                // itself below.
                cart.RemoveAt(at);
                if (dlg.Removed) { CartChanged(null); return; }

                CartItem replacement = dlg.Result;
                foreach (CartItem existing in cart)
                {
                    // An edit that makes a non-weighed line equal by Key to another line folds its
                    // quantity into that line instead of keeping two.
                    if (!replacement.Weighted && existing.Key == replacement.Key)
                    {
                        existing.Qty += replacement.Qty;
                        CartChanged(existing.Key);
                        return;
                    }
                }
                // Otherwise the edited line goes back where the original was, clamped to the
                // list's end.
                cart.Insert(Math.Min(at, cart.Count), replacement);
                CartChanged(replacement.Key);
            }
        }

        void ClearCart()
        {
            if (cart.Count == 0) return;
            if (!Ui.Confirm(FindForm(), Lang.L("清空待下单的菜品？", "清空待落單嘅菜品？", "Remove all new items?"), true)) return;
            cart.Clear();
            CartChanged(null);
        }

        void AddTemp()
        {
            string name;
            decimal price;
            int qty;
            // The open item is created on the server, and the Dish it returns is added with the
            // quantity the dialog gave. The button stays disabled until the call ends either way.
            if (!TempDishDialog.Ask(FindForm(), out name, out price, out qty)) return;
            tempBtn.Enabled = false;
            Bg.Run(this, delegate { return Api.TempDish(name, price, qty); }, delegate(Dish d)
            {
                tempBtn.Enabled = true;
                CartItem merged = CartMath.Merge(cart, CartMath.Build(d, null, null, qty, 0, "", null, ""));
                CartChanged(merged.Key);
            }, delegate(Exception ex)
            {
                tempBtn.Enabled = true;
                main.Fail(ex);
            });
        }

        void Send(bool hold)
        {
            if (visit == null || sending) return;
            // Hold sends the items but marks them as held; Send sends them to be made.
            if (cart.Count == 0) { main.Flash(Lang.L("还没有待下单的菜品", "仲未有待落單嘅菜品", "No new items to send"), true); return; }

            // Keep the key until a send succeeds, so a retried attempt cannot fire twice.
            if (sendKey == null) sendKey = Guid.NewGuid().ToString("N");
            string key = sendKey;
            // The send carries copies: taps and steps while it is on its way stay in the cart for the next one.
            List<CartItem> sent = new List<CartItem>(cart);
            List<CartItem> batch = sent.ConvertAll<CartItem>(delegate(CartItem i) { return i.Copy(); });
            // The visit is captured so the request and its callbacks use the table the send
            // started on.
            Visit v = visit;
            sending = true;
            RefreshCart(null);
            sendBtn.Text = Lang.L("正在下单…", "正在落單…", "Sending…");

            Bg.Run(this, delegate { Api.AddOrder(v, batch, hold, key); }, delegate
            {
                sending = false;
                // Only what was sent is taken off each line. If a line went out with Qty 2 and was
                // tapped to 3 while the request was on its way, 1 stays in the cart; lines
                // reaching zero are removed.
                for (int i = 0; i < sent.Count; i++)
                {
                    sent[i].Qty -= batch[i].Qty;
                    if (sent[i].Qty <= 0) cart.Remove(sent[i]);
                }
                // A success ends the retry: the key and the table's stored draft are dropped.
                sendKey = null;
                drafts.Remove(v.SessionId);
                RefreshCart(null);
                grid.Invalidate();

                main.Flash(hold ? Lang.L("已下单，等叫", "已落單，等叫", "Sent and held") : Lang.L("已下单", "已落單", "Sent to kitchen"), false);

                // The kitchen ticket prints here if enabled.
                if (AppState.Device.PrintKitchenTicket)
                {
                    // An empty kitchen printer setting falls back to the receipt printer. A print
                    // error only flashes a message, since the order has already been sent.
                    string target = AppState.Device.KitchenPrinter.Length > 0
                                    ? AppState.Device.KitchenPrinter : AppState.Device.ReceiptPrinter;
                    Tickets.Print(this, Tickets.Kitchen(v, batch, hold), target,
                        delegate(Exception ex) { main.Flash(Lang.L("厨房单打印失败：", "廚房單打印失敗：", "Kitchen ticket failed: ") + ex.Message, true); });
                }
                LoadLines();
            }, delegate(Exception ex)
            {
                sending = false;
                RefreshCart(null);
                main.Fail(ex);
            });
        }

        // ---- sent lines --------------------------------------------------------------------------------

        void UpdateTotals()
        {
            // Void lines count for nothing. Comped lines are left out of the total but still count
            // as held. The total also sets the Pay button's caption.
            decimal total = 0;
            int onHold = 0;
            foreach (OrderLine l in lines)
            {
                if (l.Void) continue;
                if (!l.Gift) total += l.Amount;
                if (l.Hold) onHold++;
            }
            doneTotal.Text = Money.Show(total) + (onHold > 0 ? "  ·  " + onHold + Lang.L(" 等叫", " 等叫", " held") : "");
            payBtn.Text = Lang.L("结账 ", "埋單 ", "Pay ") + Money.Show(total);
            // The Pay caption changes its preferred width, so the header is laid out again.
            LayoutHead(head.Width, head.Height);
            UpdateLineActions();
        }

        void UpdateLineActions()
        {
            OrderLine l = doneList.Selected;
            // Only a line that is neither void nor paid can be voided, comped or rushed.
            bool active = l != null && !l.Void && !l.Paid;
            voidBtn.Enabled = active;
            giftBtn.Enabled = active && !l.Gift;             // already comped: nothing to do
            rushBtn.Enabled = active && !l.Done;            // kitchen has called it done
            rushBtn.Text = (l != null && l.Urgent) ? Lang.L("取消催菜", "取消催菜", "Un-rush") : Lang.L("催菜", "催菜", "Rush");

            bool anyHeld = false;
            foreach (OrderLine x in lines) if (x.Hold && !x.Void) { anyHeld = true; break; }
            // Fire acts on the selected line when that line is held. Otherwise it becomes Fire
            // all, enabled only while some non-void line is held.
            if (l != null && l.Hold && !l.Void) { fireBtn.Text = Lang.L("起菜", "起菜", "Fire"); fireBtn.Enabled = true; }
            else { fireBtn.Text = Lang.L("全部起菜", "全部起菜", "Fire all"); fireBtn.Enabled = anyHeld; }
        }

        /// <summary>
        /// Runs one change to a sent line in the background. The lines are reloaded on success and
        /// on failure alike, so the list shows the server's state either way. An empty done text
        /// shows no message.
        /// </summary>
        void LineAction(Action work, string done)
        {
            Bg.Run(this, work, delegate
            {
                if (done.Length > 0) main.Flash(done, false);
                LoadLines();
            }, delegate(Exception ex)
            {
                main.Fail(ex);
                LoadLines();
            });
        }

        void VoidLine()
        {
            OrderLine l = doneList.Selected;
            if (l == null || l.Void) return;

            // Weighed lines show no quantity. A line that can no longer be cancelled is marked as
            // already cooking, but the void can still go ahead.
            string what = l.Name + (l.Weighed ? "" : " ×" + l.Qty) + "  " + Money.Show(l.Amount);
            if (!l.CanCancel) what += Lang.L("（已开始制作）", "（已開始製作）", " (already cooking)");

            string reason = ReasonDialog.Ask(FindForm(), Lang.L("退菜", "退菜", "Void item"),
                                             what, MenuCache.VoidReasons, Tone.Danger);
            // A null reason means the dialog was cancelled.
            if (reason == null) return;

            // Only the id is captured, since a reload can replace lines before the call runs.
            long id = l.Id;
            LineAction(delegate { Api.VoidLine(id, reason); }, Lang.L("已退菜", "已退菜", "Item voided"));
        }

        void GiftLine()
        {
            OrderLine l = doneList.Selected;
            if (l == null || l.Void || l.Gift) return;
            // Comps offer no preset reasons; the list passed is empty.
            string reason = ReasonDialog.Ask(FindForm(), Lang.L("赠送", "贈送", "Comp item"),
                                             l.Name + "  " + Money.Show(l.Amount), new List<string>(), Tone.Primary);
            if (reason == null) return;
            long id = l.Id;
            LineAction(delegate { Api.GiftLine(id, reason); }, Lang.L("已赠送", "已贈送", "Item comped"));
        }

        void RushLine()
        {
            OrderLine l = doneList.Selected;
            if (l == null || l.Void || l.Done) return;
            long id = l.Id;
            // Toggles the rush flag. Turning it off passes an empty message, so LineAction shows
            // nothing.
            bool on = !l.Urgent;
            LineAction(delegate { Api.Urgent(id, on); },
                       on ? Lang.L("已通知厨房加急", "已通知廚房加急", "Kitchen notified") : "");
        }

        void FireHold()
        {
            OrderLine l = doneList.Selected;
            if (l != null && l.Hold && !l.Void)
            {
                long id = l.Id;
                LineAction(delegate { Api.FireHold(id); }, Lang.L("已起菜", "已起菜", "Fired"));
                return;
            }
            if (visit == null) return;
            // No held line selected: every held line of the session is fired.
            long sid = visit.SessionId;
            LineAction(delegate { Api.FireAllHold(sid); }, Lang.L("等叫菜已全部起菜", "等叫菜已全部起菜", "All held items fired"));
        }

        // ---- table-level -------------------------------------------------------------------------------

        void BindMember()
        {
            if (visit == null) return;
            using (MemberDialog dlg = new MemberDialog())
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Picked == null) return;
                Member m = dlg.Picked;
                Visit v = visit;
                // The server's copy of the member is what gets stored on the visit and shown in
                // the header.
                Bg.Run(this, delegate { return Api.BindMember(v.SessionId, m); }, delegate(Member saved)
                {
                    v.Member = saved;
                    ApplyHeader();
                    main.Flash(Lang.L("已挂会员 ", "已掛會員 ", "Member attached: ") + (saved.Name.Length > 0 ? saved.Name : saved.MaskedPhone), false);
                }, delegate(Exception ex) { main.Fail(ex); });
            }
        }

        void EditNote()
        {
            if (visit == null) return;
            string note = Ui.Ask(FindForm(), Lang.L("整桌备注", "整枱備註", "Table note"),
                                 Lang.L("会打印在厨房单上", "會打印喺廚房單上", "Printed on kitchen tickets"), visit.Note, false);
            if (note == null) return;
            // The trimmed note is sent, and visit.Note changes only after the server accepts it.
            note = note.Trim();
            Visit v = visit;
            Bg.Run(this, delegate { Api.UpdateNote(v.SessionId, note, null); }, delegate
            {
                v.Note = note;
                ApplyHeader();
            }, delegate(Exception ex) { main.Fail(ex); });
        }

        void MoveTable()
        {
            if (visit == null) return;
            using (TablePickDialog dlg = new TablePickDialog(visit.TableName))
            {
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Picked == null) return;
                TableInfo t = dlg.Picked;
                Visit v = visit;
                // The visit's table id and name are updated only after the server confirms the
                // move; the old name is kept for the message.
                Bg.Run(this, delegate { Api.ChangeTable(v.SessionId, t.Id); }, delegate
                {
                    string from = v.TableName;
                    v.TableId = t.Id;
                    v.TableName = t.Name;
                    ApplyHeader();
                    main.Flash(from + " → " + t.Name, false);
                }, delegate(Exception ex) { main.Fail(ex); });
            }
        }

        void ClearTable()
        {
            if (visit == null) return;

            decimal unpaid = 0;
            int unpaidCount = 0;
            // Counts every line that is neither void nor paid and sums the uncomped ones. Lines of
            // 20 and 30 plus a comped 15 give 3 items and 50 in the warning.
            foreach (OrderLine l in lines)
            {
                if (l.Void || l.Paid) continue;
                unpaidCount++;
                if (!l.Gift) unpaid += l.Amount;
            }
            string warning = unpaidCount > 0
                ? Lang.L("这桌还有 ", "呢枱仲有 ", "This table still has ") + unpaidCount + Lang.L(" 道菜没结账（", " 道菜未埋單（", " unpaid items (") + Money.Show(unpaid) + Lang.L("）。清台会把它们全部作废，确定清台？", "）。清枱會將佢哋全部作廢，確定清枱？", "). Clearing voids all of them. Clear the table?")
                : Lang.L("确定清台？", "確定清枱？", "Clear this table?");
            if (!Ui.Confirm(FindForm(), warning, true)) return;

            Visit v = visit;
            Bg.Run(this, delegate { Api.ClearTable(v.TableId, v.SessionId); }, delegate
            {
                // After clearing, the table's draft and the current cart are both dropped before
                // returning to the floor.
                drafts.Remove(v.SessionId);
                cart = new List<CartItem>();
                main.Flash(Lang.L("已清台 ", "已清枱 ", "Cleared ") + v.TableName, false);
                main.ShowFloor();
            }, delegate(Exception ex) { main.Fail(ex); });
        }

        void PrintPreBill()
        {
            if (visit == null) return;
            Visit v = visit;
            preBtn.Enabled = false;
            // The pre-bill is drawn from the server's checkout preview and sent to the receipt
            // printer. The success message shows straight after handing it over; a print error
            // arrives later through its own callback.
            Bg.Run(this, delegate { return Api.Preview(v.SessionId); }, delegate(CheckoutPreview p)
            {
                preBtn.Enabled = true;
                TicketDoc doc = CheckoutView.DocFromPreview(v, p, Lang.L("预结单", "預結單", "PRE-BILL"));
                Tickets.Print(this, Tickets.Draw(doc), AppState.Device.ReceiptPrinter,
                    delegate(Exception ex) { main.Flash(Lang.L("打印失败：", "打印失敗：", "Print failed: ") + ex.Message, true); });
                main.Flash(Lang.L("预结单已发送到打印机", "預結單已發送到打印機", "Pre-bill sent to printer"), false);
            }, delegate(Exception ex) { preBtn.Enabled = true; main.Fail(ex); });
        }

        void Checkout()
        {
            if (visit == null) return;
            // Unsent items are not billed, so checkout only goes on after the waiter confirms
            // that.
            if (cart.Count > 0)
            {
                if (!Ui.Confirm(FindForm(), Lang.L("还有 " + cart.Count + " 道菜没下单，结账时不会算进去。继续结账？", "仲有 " + cart.Count + " 道菜未落單，埋單時唔會計入。繼續埋單？", "There are " + cart.Count + " items not sent yet. They won't be included. Continue?"), false)) return;
            }
            // The cart is stored as a draft, so unsent items are still there when the waiter
            // returns to this table.
            drafts[visit.SessionId] = cart;
            main.ShowCheckout(visit);
        }
    }
}
