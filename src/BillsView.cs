/*
 * Shows one day's paid bills in a list, with a detail pane and a receipt reprint for the selected
 * bill. Load fetches the day's bills through Bg.Run and hands them to Fill, which applies the
 * search text, totals the visible bills and clears the detail pane. Choosing a row runs
 * LoadDetail, which fetches that bill's detail, and Render draws it. Reprint builds a ticket from
 * the last detail received. The counters seq and detailSeq number each request so that only the
 * reply to the newest one is applied, and day stepping stops at today.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>
    /// Bills already paid, for the day shown.
    /// </summary>
    sealed class BillsView : Panel, IView
    {
        readonly MainForm main;
        readonly InputBox search;
        readonly Label listTitle;
        readonly Label listSum;
        readonly Label detailTitle;
        /// <summary>
        /// Detail of the selected bill, set only when its reply arrives. Reprint uses it, and
        /// whenever it is null the print button is disabled.
        /// </summary>
        BillDetail current;

        /// <summary>
        /// Scales a design size by the global zoom and truncates. At zoom 1.25, S(44) gives 55.
        /// </summary>
        static int S(int px) { return (int)(px * AppState.UiScale); }

        readonly FlatButton prevBtn = new FlatButton();
        readonly FlatButton dayBtn = new FlatButton();
        readonly FlatButton nextBtn = new FlatButton();
        /// <summary>
        /// Never later than today, because Step refuses future dates.
        /// </summary>
        DateTime day = DateTime.Today;
        /// <summary>
        /// Request counters, one for the list and one for the detail pane. A reply is applied only
        /// if its captured number still equals the current value.
        /// </summary>
        int seq, detailSeq;

        readonly FlatButton refreshBtn = new FlatButton();

        readonly CardPanel listCard = new CardPanel();
        readonly RowList list = new RowList();

        readonly CardPanel detailCard = new CardPanel();
        readonly KvView detailMetrics = new KvView();
        readonly KvView detail = new KvView();
        readonly FlatButton printBtn = new FlatButton();

        /// <summary>
        /// Unfiltered rows from the last Load. Fill filters them again on every search edit.
        /// </summary>
        List<CompletedBill> bills = new List<CompletedBill>();

        public BillsView(MainForm main)
        {
            this.main = main;
            BackColor = Theme.Page;
            DoubleBuffered = true;

            prevBtn.Glyph = "back";
            prevBtn.Click += (s, e) => { Step(-1); };
            nextBtn.Text = "›";
            nextBtn.Font = Theme.FontOf(16f, FontStyle.Bold);
            nextBtn.Click += (s, e) => { Step(1); };
            dayBtn.Font = Theme.FontOf(12f, FontStyle.Bold);
            dayBtn.Hint = Lang.L("回到今天", "返今日", "Back to today");
            dayBtn.Click += (s, e) => { day = DateTime.Today; Load(); };
            Controls.Add(prevBtn); Controls.Add(dayBtn); Controls.Add(nextBtn);

            search = Ui.Input(Lang.L("桌号、单号或会员", "枱號、單號或會員", "Table, order or member"), "search", 12f);
            // Filtering runs locally over bills with no new request.
            search.Box.TextChanged += (s, e) => { Fill(); };
            Controls.Add(search);

            refreshBtn.Glyph = "sync";
            refreshBtn.Hint = "F5";
            refreshBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            refreshBtn.Text = Lang.L("刷新", "刷新", "Refresh");
            refreshBtn.Click += (s, e) => { Load(); };
            Controls.Add(refreshBtn);

            Controls.Add(listCard);
            listTitle = Ui.Label(Lang.L("已结账单", "已埋單", "Closed bills"), 13f, FontStyle.Bold, Theme.Ink);
            listSum = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
            listSum.TextAlign = ContentAlignment.MiddleRight;
            list.Empty = Lang.L("正在读取…", "正在讀取…", "Loading…");
            list.SelectionChanged += () => { LoadDetail(); };
            listCard.Controls.Add(listTitle); listCard.Controls.Add(listSum); listCard.Controls.Add(list);

            Controls.Add(detailCard);
            detailTitle = Ui.Label(Lang.L("账单明细", "賬單明細", "Bill details"), 13f, FontStyle.Bold, Theme.Ink);
            detail.Empty = Lang.L("选一张账单查看明细", "揀一張賬單睇明細", "Select a bill to see details");
            printBtn.Glyph = "print";
            printBtn.Tone = Tone.Primary;
            printBtn.Font = Theme.FontOf(11.5f, FontStyle.Bold);
            printBtn.Text = Lang.L("补打小票", "補打小票", "Reprint receipt");
            // Stays disabled until a detail reply sets current.
            printBtn.Enabled = false;
            printBtn.Click += (s, e) => { Reprint(); };
            detailCard.Controls.Add(detailTitle); detailCard.Controls.Add(detailMetrics);
            detailCard.Controls.Add(detail); detailCard.Controls.Add(printBtn);
            Resize += (s, e) => { Relayout(); };
        }

        public void Activate() { Relayout(); Load(); }
        public void Deactivate() { }

        /// <summary>
        /// Returns true when the key is handled: F5 reloads, Page Up and Page Down step the day,
        /// and the Up and Down arrows move the list selection.
        /// </summary>
        public bool HandleKey(Keys key)
        {
            if (key == Keys.F5) { Load(); return true; }
            if (key == Keys.Prior) { Step(-1); return true; }
            if (key == Keys.Next) { Step(1); return true; }
            if (key == Keys.Up || key == Keys.Down) { list.MoveBy(key == Keys.Up ? -1 : 1); return true; }
            return false;
        }

        void Relayout()
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            // Skips layout before the panel has a width.
            if (w <= 0) { return; }
            int pad = S(20), y = S(16);

            prevBtn.SetBounds(pad, y, S(44), S(44));
            dayBtn.SetBounds(pad + S(50), y, S(210), S(44));
            nextBtn.SetBounds(pad + S(266), y, S(44), S(44));
            // Refresh sits against the right edge, and the 260-wide search box sits 10 to its
            // left.
            int rw = refreshBtn.PreferredWidth(S(28));
            refreshBtn.SetBounds(w - pad - rw, y, rw, S(44));
            search.SetBounds(refreshBtn.Left - S(10) - S(260), y, S(260), S(44));
            y += S(60);

            // The list card takes 45% of the width left after padding and the 14 gap, with a
            // minimum of 380. At width 1280 and zoom 1: (1280-40-14)*45/100 = 551.
            int listW = Math.Max(S(380), (w - pad * 2 - S(14)) * 45 / 100);
            listCard.SetBounds(pad, y, listW, h - y - pad);
            listTitle.SetBounds(S(16), S(12), listW / 2, S(30));
            listSum.SetBounds(listW / 2, S(12), listW / 2 - S(16), S(30));
            // Inset by one pixel so the card's border stays visible, and placed below the title
            // row.
            list.SetBounds(1, S(50), listW - 2, listCard.Height - S(62));

            int left = pad + listW + S(14);
            detailCard.SetBounds(left, y, w - pad - left, h - y - pad);
            int dw = detailCard.Width;
            const int inset = 16;
            // Design units, each passed through S.
            const int titleH = 50, metricsH = 100, gap = 8, printReserve = 80;
            int mx = S(inset), mw = dw - S(inset) * 2;
            int my = S(titleH), mHeight = S(metricsH), afterMet = my + mHeight + S(gap);
            detailTitle.SetBounds(mx, S(12), mw, S(30));
            detailMetrics.SetBounds(mx, my, mw, mHeight);
            // The detail box is at least 120 high. At zoom 1 with a card height of 600, it starts
            // at 50+100+8 = 158 and gets 600-158-80 = 362.
            detail.SetBounds(mx, afterMet, mw, Math.Max(S(120), detailCard.Height - afterMet - S(printReserve)));
            // Anchored to the card's bottom: 52 high, leaving 16 below it.
            printBtn.SetBounds(S(inset), detailCard.Height - S(68), dw - S(inset) * 2, S(52));
        }

        void Step(int delta)
        {
            var next = day.AddDays(delta);
            // Moving past today is ignored, so day stays unchanged.
            if (next > DateTime.Today) { return; }
            day = next;
            Load();
        }

        void ShowDay()
        {
            var today = DateTime.Today;
            // Today and yesterday get words. Other days get the short weekday name in an English
            // or Chinese culture, depending on the current language.
            string stamp = day == today ? Lang.L("今天", "今日", "Today")
                : day == today.AddDays(-1) ? Lang.L("昨天", "琴日", "Yesterday")
                : day.ToString("ddd", new CultureInfo(Lang.Current == Lang.En ? "en-US" : "zh-CN"));
            dayBtn.Text = day.ToString("yyyy-MM-dd") + "  " + stamp;
            // Disabled on today, matching the check in Step.
            nextBtn.Enabled = day < today;
        }

        void Load()
        {
            // Captures this request's number. Pressing ‹ twice quickly gives requests 1 and 2, and
            // if reply 1 arrives last it is dropped because 1 ≠ seq.
            int my = ++seq;
            ShowDay();
            string date = day.ToString("yyyy-MM-dd");
            // Re-enabled only by the reply that matches the newest request.
            refreshBtn.Enabled = false;
            list.Empty = Lang.L("正在读取…", "正在讀取…", "Loading…");
            Bg.Run(this, () => Api.Completed(date), rows =>
            {
                if (my != seq) { return; }
                refreshBtn.Enabled = true;
                bills = rows;
                list.Empty = Lang.L("这天还没有结账的单", "呢日仲未有埋單", "No closed bills on this day");
                Fill();
            }, ex =>
            {
                if (my != seq) { return; }
                refreshBtn.Enabled = true;
                // On failure the error text becomes the list's empty message and the list is
                // cleared.
                list.Empty = ex.Message;
                bills = new List<CompletedBill>();
                Fill();
            });
        }

        void Fill()
        {
            // A bill is kept when the search text occurs, case-insensitively, in its table, order
            // number, session number or guest name. An empty search keeps every bill.
            string filter = search.Text.Trim();
            var rows = new List<RowItem>();
            decimal total = 0;
            foreach (CompletedBill f in bills)
            {
                if (filter.Length > 0
                    && f.TableName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && f.OrderSn.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && f.SessionSn.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && f.GuestName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                // Only bills that pass the filter are counted, so the summary follows the search.
                total += f.PayAmount;
                // For example, zone "Hall" and table "5" give "Hall · Table 5", and with no zone
                // just "Table 5".
                string head = (f.ZoneName.Length > 0 ? f.ZoneName + " · " : "") + Lang.L("桌 ", "枱 ", "Table ") + f.TableName;
                string sub = TimeText.Clock(f.ClosedAt)
                    + (f.Guests > 0 ? "  ·  " + f.Guests + Lang.L(" 位", " 位", " pax") : "")
                    + (f.GuestName.Length > 0 ? "  ·  " + f.GuestName : "");
                rows.Add(new RowItem { Title = head, Sub = sub, Right = Money.Show(f.PayAmount),
                    RightSub = f.PayName.Length > 0 ? f.PayName : f.PayType, Tag = f });
            }
            listSum.Text = rows.Count + Lang.L(" 单 · ", " 單 · ", " bills · ") + Money.Show(total);
            // The rows are rebuilt, so any shown detail and print target are cleared with them.
            current = null;
            printBtn.Enabled = false;
            detailMetrics.Clear();
            detail.Clear();
            list.SetItems(rows);
        }

        void LoadDetail()
        {
            RowItem row = list.Selected;
            current = null;
            printBtn.Enabled = false;
            detailMetrics.Clear();
            detail.Clear();
            if (row == null) { detailSeq++; return; }   // a reply still on its way is for a bill no longer listed
            var picked = (CompletedBill)row.Tag;
            // A newer selection raises detailSeq, so this reply is then ignored.
            int my = ++detailSeq;
            detail.Empty = Lang.L("正在读取明细…", "正在讀取明細…", "Loading details…");
            detail.Invalidate();
            Bg.Run(this, () => Api.BillDetail(picked.SessionId), d =>
            {
                if (my != detailSeq) { return; }
                current = d;
                printBtn.Enabled = true;
                Render(d);
            }, ex =>
            {
                if (my != detailSeq) { return; }
                detail.Empty = ex.Message;
                detail.Invalidate();
            });
        }

        /// <summary>
        /// Metrics go on top, then Info, Items, Amounts and Payments. Void lines are skipped, and
        /// optional amounts appear only when above zero.
        /// </summary>
        void Render(BillDetail d)
        {
            detailMetrics.Clear();
            detailMetrics.Metrics(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Lang.L("实付", "實付", "Paid"), Money.Show(d.PayAmount)),
                new KeyValuePair<string, string>(Lang.L("桌号", "枱號", "Table"), d.TableName),
                new KeyValuePair<string, string>(Lang.L("人数", "人數", "Guests"), d.Guests.ToString())
            });
            detail.Clear();

            detail.Section(Lang.L("信息", "資料", "Info"));
            if (d.OrderSn.Length > 0) { detail.Row(Lang.L("单号", "單號", "Order"), d.OrderSn); }
            detail.Row(Lang.L("开台", "開枱", "Opened"), TimeText.Full(d.OpenedAt));
            // The paid time is preferred, and the closed time is used when it is blank.
            detail.Row(Lang.L("结账", "埋單", "Closed"), TimeText.Full(d.PaidAt.Length > 0 ? d.PaidAt : d.ClosedAt));
            if (d.Member != null) { detail.Row(Lang.L("会员", "會員", "Member"), Tickets.MemberText(d.Member)); }
            if (d.Note.Length > 0) { detail.Row(Lang.L("备注", "備註", "Note"), d.Note); }

            detail.Section(Lang.L("菜品", "菜品", "Items"));
            foreach (OrderLine line in d.Lines)
            {
                if (line.Void) { continue; }
                // Weighed lines show their weight label; the others show "×" and the quantity.
                string head = line.Name + (line.Weighed ? "  " + line.WeightLabel : "  ×" + line.Qty);
                // Complimentary lines show zero in the success colour instead of their amount.
                if (line.Gift) { detail.Row(head + Lang.L("（赠）", "（贈）", " (comp)"), Money.Show(0), Theme.Ok); }
                else { detail.Row(head, Money.Show(line.Amount)); }
            }

            detail.Section(Lang.L("金额", "金額", "Amounts"));
            detail.Row(Lang.L("小计", "小計", "Subtotal"), Money.Show(d.SubTotal));
            if (d.Discount > 0) { detail.Row(Lang.L("优惠", "優惠", "Discount"), "-" + Money.Show(d.Discount), Theme.Danger); }
            if (d.ServiceCharge > 0) { detail.Row(Lang.L("服务费", "服務費", "Service"), Money.Show(d.ServiceCharge)); }
            if (d.Tax > 0) { detail.Row(Lang.L("税", "稅", "Tax"), Money.Show(d.Tax)); }
            if (d.Tip > 0) { detail.Row(Lang.L("小费", "小費", "Tip"), Money.Show(d.Tip)); }
            detail.Row(Lang.L("实付", "實付", "Paid"), Money.Show(d.PayAmount), Theme.Blue);

            // Individual tenders are listed when present. Otherwise a single method row is shown,
            // and only if a name or type exists.
            if (d.Tenders.Count > 0)
            {
                detail.Section(Lang.L("付款", "付款", "Payments"));
                foreach (Tender t in d.Tenders)
                {
                    detail.Row(t.Name.Length > 0 ? t.Name : t.PayType, Money.Show(t.Amount));
                }
            }
            else if (d.PayName.Length > 0 || d.PayType.Length > 0)
            {
                detail.Row(Lang.L("付款方式", "付款方式", "Method"), d.PayName.Length > 0 ? d.PayName : d.PayType);
            }
            if (d.Change > 0) { detail.Row(Lang.L("找零", "找續", "Change"), Money.Show(d.Change)); }
        }

        // ------------------------------------------------------------------
        //  The customer's copy of the selected bill
        // ------------------------------------------------------------------

        void Reprint()
        {
            BillDetail d = current;
            // Nothing happens until a detail has loaded.
            if (d == null) { return; }
            var doc = new TicketDoc
            {
                Title = Lang.L("补打 · 结账单", "補打 · 結賬單", "REPRINT · RECEIPT"),
                Table = d.ZoneName.Length > 0 ? d.ZoneName + " " + d.TableName : d.TableName,
                Guests = d.Guests,
                OrderSn = d.OrderSn.Length > 0 ? d.OrderSn : d.SessionSn,
                When = TimeText.Full(d.PaidAt.Length > 0 ? d.PaidAt : d.ClosedAt),
                Cashier = Tickets.Cashier,
                Member = Tickets.MemberText(d.Member),
                DueLabel = Lang.L("实付", "實付", "Total paid"),
                Due = Money.Show(d.PayAmount),
                Footer = AppState.Shop != null && AppState.Shop.Thanks.Length > 0 ? AppState.Shop.Thanks : Lang.L("谢谢光临，欢迎再来", "多謝光臨，歡迎再來", "Thank you, see you again")
            };
            foreach (OrderLine line in d.Lines)
            {
                if (line.Void) { continue; }
                doc.Lines.Add(Tickets.FromLine(line));
            }
            doc.Totals.Add(new KeyValuePair<string, string>(Lang.L("小计", "小計", "Subtotal"), Money.Show(d.SubTotal)));
            if (d.Discount > 0) { doc.Totals.Add(new KeyValuePair<string, string>(Lang.L("优惠", "優惠", "Discount"), "-" + Money.Show(d.Discount))); }
            if (d.ServiceCharge > 0) { doc.Totals.Add(new KeyValuePair<string, string>(Lang.L("服务费", "服務費", "Service"), Money.Show(d.ServiceCharge))); }
            if (d.Tax > 0) { doc.Totals.Add(new KeyValuePair<string, string>(Lang.L("税", "稅", "Tax"), Money.Show(d.Tax))); }
            if (d.Tip > 0) { doc.Totals.Add(new KeyValuePair<string, string>(Lang.L("小费", "小費", "Tip"), Money.Show(d.Tip))); }
            if (d.Tenders.Count > 0)
            {
                foreach (Tender t in d.Tenders)
                {
                    // The ticket prints t.Handed for each tender, whereas Render shows t.Amount.
                    doc.Payments.Add(new KeyValuePair<string, string>(t.Name.Length > 0 ? t.Name : t.PayType, Money.Show(t.Handed)));
                }
            }
            else { doc.Payments.Add(new KeyValuePair<string, string>(d.PayName.Length > 0 ? d.PayName : d.PayType, Money.Show(d.Received > 0 ? d.Received : d.PayAmount))); }
            if (d.Change > 0) { doc.Payments.Add(new KeyValuePair<string, string>(Lang.L("找零", "找續", "Change"), Money.Show(d.Change))); }

            // The error callback flashes the failure message. The "sent" message is flashed as
            // soon as Print returns.
            Tickets.Print(this, Tickets.Draw(doc), AppState.Device.ReceiptPrinter, ex => main.Flash(Lang.L("打印失败：", "打印失敗：", "Print failed: ") + ex.Message, true));
            main.Flash(Lang.L("已发送到打印机", "已發送到打印機", "Sent to printer"), false);
        }
    }
}
