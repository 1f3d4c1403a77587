/*
 * Shows product stock as a paged grid of cards sized to the available space, with status and
 * category filters, a text search, and per-card actions to edit stock or toggle sold out. Relayout
 * positions the controls and, through UpdateGridMetrics, works out how many cards fit; that count
 * is the page size sent to the server, so a resize that changes it reloads from page 1. Load
 * fetches one page in the background, keeps only the newest reply, then refreshes the summary, the
 * cards and the pager. Search filters only the rows already loaded and sends no request. Edits
 * mark the row busy, call the server, invalidate the menu cache and reload quietly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    // 商品库存 — 像流水上架：一宽格 = 一样菜，扫一眼就知道沽不沽得动。
    // 改库存就地弹窗。
    internal sealed class InventoryView : Panel, IView
    {
        private readonly MainForm main;
        private readonly FlatButton refreshBtn = new FlatButton();
        private readonly ChipBar statusBar = new ChipBar();
        private readonly ChipBar cats = new ChipBar();
        private readonly InputBox search;
        private readonly Panel gridHost = new Panel();
        private readonly Label titleLabel;
        private readonly Label sumLabel;
        private readonly FlatButton pagePrev = new FlatButton();
        private readonly FlatButton pageNext = new FlatButton();
        private readonly Label pageLabel;

        /// <summary>
        /// Filled by LoadCategories; while it is empty, Activate knows it still has to fetch the
        /// list.
        /// </summary>
        private readonly List<Category> categories = new List<Category>();
        /// <summary>
        /// Holds the rows of the current server page only, so a search can never match a product on
        /// another page.
        /// </summary>
        private readonly List<ProductStockRow> rows = new List<ProductStockRow>();
        /// <summary>
        /// An empty id means no filter. It is also the id of the first chip in each bar, and an
        /// empty or non-numeric categoryId becomes 0 in Load.
        /// </summary>
        private string statusFilter = "";
        private string categoryId = "";
        private string searchKey = "";
        /// <summary>
        /// One-based; Load may overwrite it with the page number the server reports.
        /// </summary>
        private int page = 1;
        private int totalPage = 1;
        private int totalCount;
        /// <summary>
        /// Page size requested from the server, recomputed as columns times rows by
        /// UpdateGridMetrics.
        /// </summary>
        private int pageStrip = 12;
        private int loadSeq;
        /// <summary>
        /// Id of the row with a save in flight. That row's card buttons are disabled while it is
        /// set, and 0 means no row is busy.
        /// </summary>
        private long busyId;

        /// <summary>
        /// Grid geometry written by UpdateGridMetrics and read by RebuildCards and MakeCard.
        /// lastPageStrip keeps the previous page size so Relayout can tell when it changes.
        /// </summary>
        private int cardW;
        private int cardH;
        private int gridGap;
        private int gridCols;
        private int gridRows;
        private int lastPageStrip;

        /// <summary>
        /// Scales a design pixel value by the UI scale and truncates; at scale 1.25, S(10) gives
        /// 12.
        /// </summary>
        static int S(int px) { return (int)(px * AppState.UiScale); }

        public InventoryView(MainForm main)
        {
            this.main = main;
            BackColor = Theme.Page;
            DoubleBuffered = true;

            titleLabel = Ui.Label(Lang.L("商品库存", "商品庫存", "Menu stock"),
                15f, FontStyle.Bold, Theme.Ink);
            sumLabel = Ui.Label("", 10f, FontStyle.Regular, Theme.Muted);
            sumLabel.TextAlign = ContentAlignment.MiddleRight;
            refreshBtn.Glyph = "sync";
            refreshBtn.Hint = "F5";
            refreshBtn.Text = Lang.L("刷新", "刷新", "Refresh");
            // Reloads the current page with the same filters, as F5 does.
            refreshBtn.Click += delegate { Load(false); };
            Controls.Add(titleLabel);
            Controls.Add(sumLabel);
            Controls.Add(refreshBtn);

            // A changed filter resets to page 1, because the old page number may lie past the end
            // of the new result.
            statusBar.Picked += delegate(string id) { statusFilter = id ?? ""; page = 1; Load(false); };
            Controls.Add(statusBar);

            cats.Picked += delegate(string id) { categoryId = id ?? ""; page = 1; Load(false); };
            Controls.Add(cats);

            search = Ui.Input(Lang.L("搜索菜名或编号", "搜尋菜名或編號", "Search dishes"), "search", 12f);
            // Each keystroke re-filters and redraws the loaded rows without asking the server.
            search.Box.TextChanged += delegate
            {
                searchKey = search.Text.Trim();
                RebuildCards();
            };
            Controls.Add(search);

            gridHost.BackColor = Theme.Page;
            Controls.Add(gridHost);

            pagePrev.Tone = Tone.Primary;
            pagePrev.Text = "‹";
            pagePrev.Font = Theme.FontOf(20f, FontStyle.Bold);
            pagePrev.Click += delegate { if (page > 1) { page--; Load(false); } };
            pageNext.Tone = Tone.Primary;
            pageNext.Text = "›";
            pageNext.Font = Theme.FontOf(20f, FontStyle.Bold);
            pageNext.Click += delegate { if (page < totalPage) { page++; Load(false); } };
            pageLabel = Ui.Label("", 12f, FontStyle.Bold, Theme.Ink2);
            pageLabel.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(pagePrev);
            Controls.Add(pageLabel);
            Controls.Add(pageNext);

            // Each resize runs the layout again, which can change the page size and so trigger a
            // reload.
            Resize += delegate { Relayout(); };
        }

        /// <summary>
        /// Lays out first so that pageStrip matches the real size before Load sends it. Categories
        /// are fetched only while the list is empty; otherwise only the status chips are rebuilt.
        /// Then the current page loads.
        /// </summary>
        public void Activate()
        {
            Relayout();
            if (categories.Count == 0) LoadCategories();
            else BuildStatus();
            Load(false);
        }

        public void Deactivate() { }

        public bool HandleKey(Keys key)
        {
            // Only F5 is consumed; returning false leaves every other key to the caller.
            if (key == Keys.F5) { Load(false); return true; }
            return false;
        }

        private void LoadCategories()
        {
            // On success both chip bars are built together, so on first show the status bar
            // appears only once categories arrive. On failure neither bar is built and main.Fail
            // reports the error.
            Bg.Run(this, () => Api.Categories(), delegate(List<Category> list)
            {
                categories.Clear();
                categories.AddRange(list);
                BuildCats();
                BuildStatus();
            }, delegate(Exception ex) { main.Fail(ex); });
        }

        private void BuildStatus()
        {
            // Passing statusFilter keeps the chip picked earlier selected when the bar is rebuilt.
            statusBar.SetItems(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("", Lang.L("全部", "全部", "All")),
                new KeyValuePair<string, string>("normal", Lang.L("正常", "正常", "Available")),
                new KeyValuePair<string, string>("sold_out", Lang.L("沽清", "沽清", "Sold out")),
            }, statusFilter);
        }

        /// <summary>
        /// Category ids become invariant-culture strings so that Load can parse them back with
        /// long.TryParse; the leading empty id stands for all categories.
        /// </summary>
        private void BuildCats()
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            items.Add(new KeyValuePair<string, string>("", Lang.L("全部分类", "全部分類", "All categories")));
            foreach (Category category in categories)
            {
                items.Add(new KeyValuePair<string, string>(
                    category.Id.ToString(CultureInfo.InvariantCulture), category.Name));
            }
            cats.SetItems(items, categoryId);
        }

        /// <summary>
        /// With quiet set, the summary keeps its text during the request. The edits use this so the
        /// label does not switch to the loading text after a save.
        /// </summary>
        private void Load(bool quiet)
        {
            int my = ++loadSeq;   // the newest filter or page wins: an older reply is dropped
            if (!quiet) sumLabel.Text = Lang.L("正在读取…", "正在讀取…", "Loading…");
            // An empty or non-numeric categoryId leaves cat at 0.
            long cat = 0;
            long.TryParse(categoryId, out cat);
            // The filters and page are copied into locals, so clicks made during the request do
            // not change what it sends.
            string st = statusFilter;
            int pg = page;
            int strip = Math.Max(6, pageStrip);
            Bg.Run(this, () => Api.ProductStatistics(pg, strip, cat, st),
                delegate(ProductStatisticsPage result)
            {
                if (my != loadSeq) return;
                rows.Clear();
                rows.AddRange(result.Rows);
                // The server's page number is used when it is positive; otherwise the requested
                // one is kept. totalPage is at least 1, so an empty result shows 1 / 1.
                page = result.Page > 0 ? result.Page : pg;
                totalPage = Math.Max(1, result.TotalPage);
                totalCount = result.TotalCount;
                UpdateSummary();
                RebuildCards();
                UpdatePager();
            }, delegate(Exception ex)
            {
                // A stale failure is ignored too, so an old error cannot clear the summary that
                // belongs to a newer load.
                if (my != loadSeq) return;
                main.Fail(ex);
                sumLabel.Text = "";
            });
        }

        /// <summary>
        /// Prefers the server total. If that is 0 but rows came back, it shows this page's count;
        /// otherwise it shows the empty text.
        /// </summary>
        private void UpdateSummary()
        {
            if (totalCount > 0)
            {
                sumLabel.Text = Lang.L("共 ", "共 ", "") + totalCount + Lang.L(" 个商品", " 個商品", " items");
                return;
            }
            if (rows.Count > 0)
                sumLabel.Text = Lang.L("本页 ", "本頁 ", "This page ") + rows.Count;
            else
                sumLabel.Text = Lang.L("暂无商品", "暫無商品", "No items");
        }

        private void UpdatePager()
        {
            // With a single page, both arrow buttons end up disabled.
            pageLabel.Text = page + " / " + totalPage;
            pagePrev.Enabled = page > 1;
            pageNext.Enabled = page < totalPage;
        }

        private void UpdateGridMetrics()
        {
            // Adding one gap to the width allows for n cards needing only n-1 gaps. At scale 1
            // with a 900 by 360 host: columns = 910/178 = 5, card width = (900-40)/5 = 172, rows =
            // 370/134 = 2, giving 10 cards per page. A host smaller than 80 pixels, as before the
            // first layout, uses those 900 by 360 defaults. At least 3 columns and 2 rows are kept
            // even if they overflow the host.
            int minCardW = S(168);
            cardH = S(124);
            gridGap = S(10);
            int innerW = gridHost.ClientSize.Width;
            int innerH = gridHost.ClientSize.Height;
            if (innerW < S(80)) innerW = S(900);
            if (innerH < S(80)) innerH = S(360);
            gridCols = Math.Max(3, (innerW + gridGap) / (minCardW + gridGap));
            cardW = Math.Max(minCardW, (innerW - (gridCols - 1) * gridGap) / gridCols);
            gridRows = Math.Max(2, (innerH + gridGap) / (cardH + gridGap));
            pageStrip = gridCols * gridRows;
        }

        /// <summary>
        /// Matches name and product code case-insensitively and the numeric id as a substring of
        /// its digits. An empty key keeps every row.
        /// </summary>
        private List<ProductStockRow> FilteredRows()
        {
            string key = searchKey.Trim();
            List<ProductStockRow> result = new List<ProductStockRow>();
            foreach (ProductStockRow row in rows)
            {
                if (key.Length <= 0 || row.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.ProductId.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                    || row.Id.ToString(CultureInfo.InvariantCulture).IndexOf(key) >= 0)
                {
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Throws away all cards and builds them again on each call. This is how busy state, search
        /// results and edited values reach the screen.
        /// </summary>
        private void RebuildCards()
        {
            gridHost.SuspendLayout();
            while (gridHost.Controls.Count > 0) gridHost.Controls[0].Dispose();   // disposing takes each card off the grid
            List<ProductStockRow> shown = FilteredRows();
            // The empty message tells a page with no rows apart from a search that matched none.
            if (shown.Count == 0)
            {
                Label empty = Ui.Label(rows.Count == 0
                    ? Lang.L("暂无商品", "暫無商品", "No items")
                    : Lang.L("没有匹配的商品", "沒有匹配的商品", "No matching items"),
                    11f, FontStyle.Regular, Theme.Muted);
                empty.SetBounds(0, S(40), Math.Max(S(200), gridHost.ClientSize.Width), S(40));
                empty.TextAlign = ContentAlignment.MiddleCenter;
                gridHost.Controls.Add(empty);
                gridHost.ResumeLayout();
                return;
            }
            for (int index = 0; index < shown.Count; index++)
            {
                int col = index % gridCols;
                int row = index / gridCols;
                // Rows beyond the visible grid are dropped rather than scrolled, for example when
                // a reply holds more rows than the current grid fits.
                if (row >= gridRows) break;
                Control card = MakeCard(shown[index], cardW);
                card.Location = new Point(col * (cardW + gridGap), row * (cardH + gridGap));
                gridHost.Controls.Add(card);
            }
            gridHost.ResumeLayout();
        }

        /// <summary>
        /// Builds one fixed-layout card: name, price, stock line, an optional sold-out tag at the
        /// top right, and two action buttons that split the inner width around a scaled 8-pixel
        /// gap.
        /// </summary>
        private Control MakeCard(ProductStockRow row, int width)
        {
            int pad = S(10);
            int inner = width - pad * 2;
            CardPanel card = new CardPanel();
            card.Width = width;
            // Falls back to the default height if the grid metrics have not been computed yet.
            card.Height = cardH > 0 ? cardH : S(124);

            Label name = Ui.Label(row.Name, 12f, FontStyle.Bold,
                row.SoldOut ? Theme.Muted : Theme.Ink);
            name.SetBounds(pad, S(10), inner, S(22));
            card.Controls.Add(name);

            Label price = Ui.Label(Money.Show(Money.Parse(row.Price)),
                10f, FontStyle.Bold, Theme.Ink2);
            price.SetBounds(pad, S(34), inner, S(20));
            card.Controls.Add(price);

            Label stock = Ui.Label(StockLabel(row), 10f, FontStyle.Regular, Theme.Muted);
            stock.AutoEllipsis = false;
            stock.SetBounds(pad, S(54), inner, S(20));
            card.Controls.Add(stock);

            if (row.SoldOut)
            {
                Label tag = Ui.Label(Lang.L("沽清", "沽清", "Sold out"),
                    9f, FontStyle.Bold, Theme.Danger);
                tag.BackColor = Theme.DangerSoft;
                tag.TextAlign = ContentAlignment.MiddleCenter;
                tag.SetBounds(width - pad - S(48), S(8), S(48), S(22));
                card.Controls.Add(tag);
                // Narrows the name so it ends before the tag, but never below 40 scaled pixels.
                name.Width = Math.Max(S(40), tag.Left - pad - S(4));
            }

            int actionTop = S(76);
            int btnW = (inner - S(8)) / 2;

            FlatButton stockBtn = new FlatButton();
            stockBtn.Tone = Tone.Secondary;
            stockBtn.Text = Lang.L("改库存", "改庫存", "Stock");
            stockBtn.Font = Theme.FontOf(10f, FontStyle.Bold);
            // Disables both buttons for the row being saved; this takes effect because SaveStock
            // and ToggleSoldOut call RebuildCards after setting busyId.
            stockBtn.Enabled = busyId != row.Id;
            stockBtn.SetBounds(pad, actionTop, btnW, S(40));
            // The handler captures this row object, which SaveStock and ToggleSoldOut then update
            // in place before reloading.
            stockBtn.Click += delegate { EditStock(row); };

            FlatButton soldBtn = new FlatButton();
            soldBtn.Tone = row.SoldOut ? Tone.Primary : Tone.Danger;
            soldBtn.Text = row.SoldOut
                ? Lang.L("恢复供应", "恢復供應", "Restore")
                : Lang.L("沽清", "沽清", "Sold out");
            soldBtn.Font = Theme.FontOf(10f, FontStyle.Bold);
            soldBtn.Enabled = busyId != row.Id;
            soldBtn.SetBounds(pad + btnW + S(8), actionTop, btnW, S(40));
            soldBtn.Click += delegate { ToggleSoldOut(row); };

            card.Controls.Add(stockBtn);
            card.Controls.Add(soldBtn);
            return card;
        }

        /// <summary>
        /// An explicit unit wins; weighed items default to kg, and counted items have no unit.
        /// </summary>
        private static string StockUnit(ProductStockRow row)
        {
            if (row.Unit.Length > 0) return row.Unit;
            if (row.Weighted) return "kg";
            return "";
        }

        /// <summary>
        /// Weighed stock is formatted by Weights.Format with its unit; counted stock is shown as a
        /// whole number.
        /// </summary>
        private static string StockLabel(ProductStockRow row)
        {
            string prefix = Lang.L("库存 ", "庫存 ", "Stock ");
            if (row.Weighted) return prefix + Weights.Format(row.Vendibility, StockUnit(row));
            return prefix + row.Vendibility.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Weighed stock is converted with Weights.FromGrams and printed with up to three decimals
        /// in the invariant culture, which the save handler parses back the same way.
        /// </summary>
        private static string VendibilityEditText(ProductStockRow row)
        {
            if (!row.Weighted) return row.Vendibility.ToString(CultureInfo.InvariantCulture);
            return Weights.FromGrams(row.Vendibility, StockUnit(row))
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens a modal dialog prefilled with the current stock. Save validates the input, closes
        /// the dialog and only then starts SaveStock, so the request runs after the dialog is gone.
        /// </summary>
        private void EditStock(ProductStockRow row)
        {
            string unit = StockUnit(row);
            bool weighted = row.Weighted;
            using (PosDialog dlg = new PosDialog(Lang.L("调整库存", "調整庫存", "Adjust stock"), 420, 300))
            {
                Label hint = Ui.Label(row.Name, 11f, FontStyle.Regular, Theme.Muted);
                dlg.Body.Controls.Add(hint);
                string current = weighted
                    ? Weights.Format(row.Vendibility, unit)
                    : row.Vendibility.ToString(CultureInfo.InvariantCulture);
                Label cur = Ui.Label(Lang.L("当前：", "當前：", "Current: ") + current,
                    10.5f, FontStyle.Bold, Theme.Ink2);
                dlg.Body.Controls.Add(cur);
                InputBox box = Ui.Input("", "stock", 14f);
                box.Text = VendibilityEditText(row);
                dlg.Body.Controls.Add(box);
                Label unitLbl = null;
                if (weighted && unit.Length > 0)
                {
                    unitLbl = Ui.Label(unit, 12f, FontStyle.Bold, Theme.Ink2);
                    unitLbl.TextAlign = ContentAlignment.MiddleLeft;
                    dlg.Body.Controls.Add(unitLbl);
                }

                // Runs on load and on every body resize, placing the unit label to the right of
                // the box when there is one.
                Action layoutDlg = delegate
                {
                    int p = S(20);
                    int w = Math.Max(S(200), dlg.Body.ClientSize.Width - p * 2);
                    int unitW = unitLbl != null ? S(52) : 0;
                    hint.SetBounds(p, S(4), w, S(40));
                    cur.SetBounds(p, S(48), w, S(22));
                    int boxW = w - unitW - (unitW > 0 ? S(8) : 0);
                    box.SetBounds(p, S(80), Math.Max(S(80), boxW), S(52));
                    if (unitLbl != null) unitLbl.SetBounds(box.Right + S(8), S(80), unitW, S(52));
                };
                dlg.Body.Resize += delegate { layoutDlg(); };
                dlg.Load += delegate { layoutDlg(); };

                // Save is added with no action; its click handler below returns early on bad
                // input, which leaves the dialog open.
                FlatButton save = dlg.AddAction(Lang.L("保存", "保存", "Save"), Tone.Primary, null);
                dlg.AddAction(Lang.L("取消", "取消", "Cancel"), Tone.Ghost, delegate
                {
                    dlg.DialogResult = DialogResult.Cancel;
                    dlg.Close();
                });
                save.Click += delegate
                {
                    int qty;
                    if (weighted)
                    {
                        decimal amount;
                        // Parsing uses the invariant culture, so the decimal separator is a dot.
                        // Negative amounts are refused, and Weights.ToGrams turns the amount back
                        // into the integer stored in Vendibility.
                        if (!decimal.TryParse(box.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount < 0m)
                        {
                            main.Flash(Lang.L("请输入有效库存", "請輸入有效庫存", "Enter a valid quantity"), true);
                            return;
                        }
                        qty = Weights.ToGrams(amount, unit);
                    }
                    else if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out qty) || qty < 0)
                    {
                        main.Flash(Lang.L("请输入有效库存", "請輸入有效庫存", "Enter a valid quantity"), true);
                        return;
                    }
                    // Compared after conversion, so a value that works out to the current stock
                    // closes the dialog without a server call.
                    if (qty == row.Vendibility)
                    {
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                        return;
                    }
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                    SaveStock(row, qty);
                };
                dlg.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// Marks the row busy and redraws, then runs the update in the background. On success it
        /// clears busy, updates the row, invalidates MenuCache and reloads quietly. On failure it
        /// clears busy and redraws so the buttons are enabled again.
        /// </summary>
        private void SaveStock(ProductStockRow row, int qty)
        {
            busyId = row.Id;
            RebuildCards();
            Bg.Run(this, delegate { Api.UpdateProductVendibility(row.Id, qty); }, delegate
            {
                busyId = 0;
                row.Vendibility = qty;
                MenuCache.Invalidate();
                main.Flash(Lang.L("库存已更新", "庫存已更新", "Stock updated"), false);
                Load(true);
            }, delegate(Exception ex)
            {
                busyId = 0;
                RebuildCards();
                main.Fail(ex);
            });
        }

        private void ToggleSoldOut(ProductStockRow row)
        {
            // The value sent depends on the current state: a sold-out row sends 1 and an available
            // row sends 2, and 2 is the value the flash message reports as sold out.
            int next = row.SoldOut ? 1 : 2;
            busyId = row.Id;
            RebuildCards();
            Bg.Run(this, delegate { Api.UpdateProductSiteSwitch(row.Id, next); }, delegate
            {
                busyId = 0;
                row.SiteSwitch = next;
                MenuCache.Invalidate();
                main.Flash(next == 2
                    ? Lang.L("已沽清", "已沽清", "Marked sold out")
                    : Lang.L("已恢复供应", "已恢復供應", "Restored"), false);
                Load(true);
            }, delegate(Exception ex)
            {
                busyId = 0;
                RebuildCards();
                main.Fail(ex);
            });
        }

        /// <summary>
        /// Lays out the header from the right edge inward: refresh, then summary, then status
        /// chips. The search box takes the space after the title, clamped between 120 and 300
        /// scaled pixels.
        /// </summary>
        private void Relayout()
        {
            int p = S(20);
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            if (w <= 0) return;

            int hy = S(16);
            int hh = S(44);
            int titleW = TextRenderer.MeasureText(titleLabel.Text, titleLabel.Font, Size.Empty,
                TextFormatFlags.NoPadding).Width + S(4);
            titleLabel.SetBounds(p, hy + S(8), titleW, S(28));

            int refreshW = refreshBtn.PreferredWidth(S(24));
            refreshBtn.SetBounds(w - p - refreshW, hy, refreshW, hh);
            // While the label is empty, its width is measured from a sample summary string.
            int sumW = Math.Max(S(72), TextRenderer.MeasureText(sumLabel.Text.Length > 0 ? sumLabel.Text : "共 999 个商品",
                sumLabel.Font, Size.Empty, TextFormatFlags.NoPadding).Width + S(8));
            sumLabel.SetBounds(refreshBtn.Left - S(12) - sumW, hy + S(10), sumW, S(22));

            int tabsW = Math.Max(S(180), statusBar.PreferredContentWidth());
            statusBar.SetBounds(sumLabel.Left - S(12) - tabsW, hy, tabsW, S(40));

            int searchX = titleLabel.Right + S(12);
            int searchW = Math.Min(S(300), Math.Max(S(120), statusBar.Left - S(16) - searchX));
            search.SetBounds(searchX, hy, searchW, hh);

            int catTop = hy + hh + S(12);
            cats.SetBounds(p, catTop, w - p * 2, S(40));

            int gridTop = catTop + S(52);
            int pagerH = S(52);
            // The grid gets the height left between the category bar and the pager strip.
            gridHost.SetBounds(p, gridTop, w - p * 2, h - gridTop - p - pagerH);
            UpdateGridMetrics();

            // A changed page size makes the current page number meaningless, so the view resets to
            // page 1, reloads and returns. The first layout only records the size, since Activate
            // loads right after it.
            if (pageStrip != lastPageStrip && lastPageStrip > 0)
            {
                lastPageStrip = pageStrip;
                page = 1;
                Load(false);
                return;
            }
            lastPageStrip = pageStrip;

            int pageBtn = S(52);
            int pageLabelW = S(72);
            int gap = S(10);
            int pagerTotal = pageBtn * 2 + pageLabelW + gap * 2;
            // Centers the pager across the content width, falling back to the left edge when it
            // does not fit.
            int pagerLeft = p + Math.Max(0, (w - p * 2 - pagerTotal) / 2);
            int pagerTop = h - p - pagerH + (pagerH - pageBtn) / 2;
            pagePrev.SetBounds(pagerLeft, pagerTop, pageBtn, pageBtn);
            pageLabel.SetBounds(pagePrev.Right + gap, pagerTop, pageLabelW, pageBtn);
            pageNext.SetBounds(pageLabel.Right + gap, pagerTop, pageBtn, pageBtn);

            // Cards are redrawn only when rows exist, so an empty grid keeps its message until the
            // next load.
            if (rows.Count > 0) RebuildCards();
        }
    }
}
