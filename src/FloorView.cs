/*
 * Shows the restaurant floor as a paged grid of table cards, filtered by zone and by seat status.
 * Load fetches zones, tables, the occupancy board and today's closed count through Bg.Run. Apply
 * turns that snapshot into status counts, zone chips and a filtered card list, and ShowTablePage
 * slices that list to the page that fits the grid. While the view is active, a timer repeats the
 * load quietly every 15 seconds and keeps the current page. Picking a card either opens the
 * existing order of a seated table or asks for a guest count and opens the table first.
 */
namespace DalriBex.Catering
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// One grid cell. It holds the table, its board entry only when the table is seated (null when
    /// free), and the zone name, which is empty when the zone id is not in the zone list.
    /// </summary>
    internal sealed class TableCard
    {
        public TableInfo Table; public TableBoard Board; public string Zone = "";
    }

    internal sealed class FloorView : Panel, IView
    {
        /// <summary>
        /// Scales a design-size pixel value by the UI scale and truncates the result; for example,
        /// S(20) at scale 1.25 gives 25.
        /// </summary>
        static int S(int px) { return (int)(px * AppState.UiScale); }

        readonly ChipBar zones = new ChipBar();
        readonly TableGrid grid = new TableGrid();
        readonly Label summary;
        readonly FlatButton pagePrev = new FlatButton();
        readonly FlatButton pageNext = new FlatButton();
        readonly Label pageLabel;
        /// <summary>
        /// Cards that pass the current zone and status filters, in table order; the grid only ever
        /// receives one page of them.
        /// </summary>
        readonly List<TableCard> filtered = new List<TableCard>();
        /// <summary>
        /// One-based page index into filtered; ShowTablePage clamps it into the range 1 to the page
        /// count.
        /// </summary>
        int tablePage = 1;

        readonly MainForm main;
        readonly Timer timer = new Timer();
        List<Zone> zoneList = new List<Zone>();
        List<TableInfo> tables = new List<TableInfo>();
        Dictionary<long, TableBoard> board = new Dictionary<long, TableBoard>();
        /// <summary>
        /// Status filter key: "all", "busy", "bill" or "free"; any other value lets every table
        /// through Apply.
        /// </summary>
        string statusId = "all";
        /// <summary>
        /// Selected zone id as invariant-culture text; empty means all zones.
        /// </summary>
        string zoneId = "";
        int completed;
        /// <summary>
        /// loading drops a second Load while one is in flight; opening does the same for opening a
        /// table.
        /// </summary>
        bool loading;
        bool opening;

        public FloorView(MainForm main)
        {
            this.main = main;
            BackColor = Theme.Page;
            DoubleBuffered = true;

            // Choosing a zone reapplies the filters and returns to page 1.
            zones.Picked += delegate(string id) { zoneId = id; Apply(); };
            Controls.Add(zones);

            summary = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
            summary.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(summary);

            grid.Picked += OnTable;
            Controls.Add(grid);

            pagePrev.Tone = Tone.Primary; pagePrev.Text = "‹";
            pagePrev.Font = Theme.FontOf(20f, FontStyle.Bold);
            // The previous button steps back directly, while next goes through ShowTablePage(1) so
            // the page is clamped to the last one.
            pagePrev.Click += delegate { if (tablePage > 1) { tablePage--; ShowTablePage(); } };
            pageNext.Tone = Tone.Primary; pageNext.Text = "›";
            pageNext.Font = Theme.FontOf(20f, FontStyle.Bold);
            pageNext.Click += delegate { ShowTablePage(1); };
            pageLabel = Ui.Label("", 12f, FontStyle.Bold, Theme.Ink2);
            pageLabel.TextAlign = ContentAlignment.MiddleCenter;
            foreach (Control c in new Control[] { pagePrev, pageLabel, pageNext }) Controls.Add(c);

            // Page size depends on the grid's size, so a resize recomputes the slice and pulls the
            // page number back into range.
            grid.Resize += delegate { ShowTablePage(); };

            // While active, the floor refreshes quietly every 15 seconds: the refresh button is
            // not toggled, errors are not shown and the page is not reset.
            timer.Interval = 15000;
            timer.Tick += delegate { Load(true); };
            Resize += delegate { Relayout(); };
        }

        public void Activate()
        {
            Relayout();
            Load(false);
            timer.Start();
        }

        public void Deactivate() { timer.Stop(); }
        public void Reload() { Load(false); }

        public void SetStatusFilter(string id)
        {
            statusId = string.IsNullOrEmpty(id) ? "all" : id;
            Apply();
        }

        public bool HandleKey(Keys key)
        {
            if (key == Keys.F5) { Reload(); return true; }
            return false;
        }

        void Relayout()
        {
            int pad = S(20);
            int w = ClientSize.Width, h = ClientSize.Height;
            // Skipped while the panel has no width yet.
            if (w <= 0) return;
            int top = S(16);
            int sw = S(320);
            summary.SetBounds(w - pad - sw, top, sw, S(40));
            zones.SetBounds(pad, top, summary.Left - pad - S(12), S(40));
            top += S(52);
            int pagerH = S(56);
            // The grid takes everything between the header row and the pager strip at the bottom.
            grid.SetBounds(pad, top, w - pad * 2 + S(8), h - top - pad - pagerH);
            int btn = S(60), row = S(50), label = S(88), gap = S(12);
            int total = btn * 2 + label + gap * 2;
            // Centres the pager in the padded width. At scale 1 and width 1000 the group is 232
            // wide, so it starts at 20 + (960 - 232) / 2 = 384.
            int left = pad + Math.Max(0, (w - pad * 2 - total) / 2);
            int rowY = h - pad - pagerH + (pagerH - row) / 2;
            pagePrev.SetBounds(left, rowY, btn, row);
            pageLabel.SetBounds(pagePrev.Right + gap, rowY, label, row);
            pageNext.SetBounds(pageLabel.Right + gap, rowY, btn, row);
        }

        void ShowTablePage() { ShowTablePage(0); }

        void ShowTablePage(int delta)
        {
            // delta is 0 for a plain refresh and 1 for the next button.
            if (delta != 0) { tablePage += delta; if (tablePage < 1) tablePage = 1; }
            int per = TableGrid.PageSize(grid.Width, grid.Height, AppState.UiScale);
            if (per < 1) per = 1;
            // Ceiling division: 25 cards at 12 per page give (25 + 11) / 12 = 3 pages, and page 3
            // starts at index 24 with one card. An empty list still counts as one page.
            int pages = filtered.Count == 0 ? 1 : (filtered.Count + per - 1) / per;
            if (tablePage > pages) tablePage = pages;
            if (tablePage < 1) tablePage = 1;
            int start = (tablePage - 1) * per;
            List<TableCard> slice = new List<TableCard>();
            for (int i = start; i < filtered.Count && i < start + per; i++) slice.Add(filtered[i]);
            // The empty message separates a floor with no tables at all from filters that match
            // nothing.
            grid.Empty = tables.Count == 0
                ? Lang.L("还没有桌台，请先在后台「桌台管理」里添加", "還沒有枱，請先在後台「枱面管理」裡添加", "No tables yet. Add them under Tables in the back office.")
                : Lang.L("没有符合条件的桌台", "沒有符合條件的枱", "No tables match");
            grid.SetItems(slice);
            pageLabel.Text = filtered.Count == 0 ? "" : (tablePage.ToString() + " / " + pages);
            pagePrev.Enabled = tablePage > 1;
            pageNext.Enabled = tablePage < pages;
        }

        void Load(bool quiet)
        {
            // Overlapping loads are dropped rather than queued, so a timer tick during a manual
            // reload does nothing.
            if (loading) return;
            loading = true;
            if (!quiet) main.SetRefreshEnabled(false);
            Bg.Run(this, delegate
            {
                List<Zone> z = Api.Zones();
                List<TableInfo> t = Api.Tables();
                Dictionary<long, TableBoard> b = Api.Board();
                int done = 0;
                // If only the closed-today count fails, the load continues and shows 0; the other
                // three calls fail the whole load.
                try { done = Api.CompletedToday(); } catch { }
                return new object[] { z, t, b, done };
            }, delegate(object[] r)
            {
                loading = false;
                main.SetRefreshEnabled(true);
                zoneList = (List<Zone>)r[0];
                tables = (List<TableInfo>)r[1];
                board = (Dictionary<long, TableBoard>)r[2];
                completed = (int)r[3];
                // Passing quiet as keepPage keeps the page on timer refreshes and returns to page
                // 1 on manual ones.
                Apply(quiet);
            }, delegate(Exception ex) { loading = false; main.SetRefreshEnabled(true); if (!quiet) main.Fail(ex); });
        }

        /// <summary>
        /// A table counts as seated only when its board entry exists and has a positive session id;
        /// a missing entry means free.
        /// </summary>
        static bool Busy(TableBoard b) { return b != null && b.SessionId > 0; }

        void Apply(bool keepPage = false)
        {
            int busy = 0, free = 0, bill = 0;
            foreach (TableInfo t in tables)
            {
                TableBoard b; board.TryGetValue(t.Id, out b);
                // To pay is a subset of seated, so a seated table with unpaid lines counts in
                // both.
                if (Busy(b)) { busy++; if (b.UnpaidLines > 0) bill++; }
                else free++;
            }

            List<KeyValuePair<string, string>> statuses = new List<KeyValuePair<string, string>>();
            statuses.Add(new KeyValuePair<string, string>("all", Lang.L("全部 ", "全部 ", "All ") + tables.Count));
            statuses.Add(new KeyValuePair<string, string>("busy", Lang.L("就餐中 ", "用餐中 ", "Seated ") + busy));
            statuses.Add(new KeyValuePair<string, string>("bill", Lang.L("待结账 ", "待埋單 ", "To pay ") + bill));
            statuses.Add(new KeyValuePair<string, string>("free", Lang.L("空闲 ", "空枱 ", "Free ") + free));
            main.UpdateFloorStatus(statuses, statusId);

            List<KeyValuePair<string, string>> zs = new List<KeyValuePair<string, string>>();
            zs.Add(new KeyValuePair<string, string>("", Lang.L("全部区域", "全部區域", "All areas")));
            // The saved zone is kept only if it still appears in the fresh zone list; otherwise
            // the filter falls back to all areas.
            bool found = zoneId.Length == 0;
            foreach (Zone z in zoneList)
            {
                string key = z.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (key == zoneId) found = true;
                zs.Add(new KeyValuePair<string, string>(key, z.Name));
            }
            if (!found) zoneId = "";
            zones.SetItems(zs, zoneId);
            // Zone chips are hidden when there is at most one zone.
            zones.Visible = zoneList.Count > 1;
            summary.Text = Lang.L("今日已完成 ", "今日已完成 ", "Closed today ")
                + completed + Lang.L(" 桌", " 枱", "");

            Dictionary<long, string> zoneName = new Dictionary<long, string>();
            foreach (Zone z in zoneList) zoneName[z.Id] = z.Name;

            List<TableCard> cards = new List<TableCard>();
            foreach (TableInfo t in tables)
            {
                if (zoneId.Length > 0 && t.ZoneId.ToString(System.Globalization.CultureInfo.InvariantCulture) != zoneId) continue;
                TableBoard b; board.TryGetValue(t.Id, out b);
                bool busyNow = Busy(b);
                if (statusId == "busy" && !busyNow) continue;
                if (statusId == "free" && busyNow) continue;
                // b is only dereferenced when busyNow holds, and busyNow already implies b is not
                // null.
                if (statusId == "bill" && (!busyNow || b.UnpaidLines <= 0)) continue;
                string zn; zoneName.TryGetValue(t.ZoneId, out zn);
                // Board is attached only for seated tables, and OnTable uses that to choose
                // between opening the order and seating guests.
                cards.Add(new TableCard { Table = t, Board = busyNow ? b : null, Zone = zn ?? "" });
            }
            filtered.Clear(); filtered.AddRange(cards);
            if (!keepPage) tablePage = 1;   // a background refresh leaves the cashier on the page they are on
            ShowTablePage();
        }

        void OnTable(TableCard card)
        {
            // Ignores taps while a table is being opened, so one tap cannot start a second open.
            if (opening) return;
            if (card.Board != null)
            {
                TableBoard b = card.Board;
                // A seated table goes straight to its order, built from the board snapshot without
                // another Api call.
                main.ShowOrder(new Visit { SessionId = b.SessionId, SessionSn = b.SessionSn, TableId = card.Table.Id,
                    TableName = card.Table.Name, ZoneName = card.Zone, Guests = b.Guests, Note = b.Note, Member = b.Member });
                return;
            }
            int guests = GuestDialog.Ask(FindForm(), card.Table);
            // A count of zero or less means no guests were entered, so nothing is opened.
            if (guests <= 0) return;
            opening = true;
            Cursor = Cursors.WaitCursor;
            // On failure, the error is shown and the floor data is reloaded quietly so the cards
            // match the current state.
            Bg.Run(this, delegate { return Api.OpenTable(card.Table, guests, card.Zone); }, delegate(Visit v)
            {
                opening = false;
                Cursor = Cursors.Default;
                main.ShowOrder(v);
            }, delegate(Exception ex) { opening = false; Cursor = Cursors.Default; main.Fail(ex); Load(true); });
        }
    }
}
