/*
 * Builds the scrolling per-device settings dialog. Rows are placed top to bottom by a running y
 * offset, which the constructor and some helpers advance after each row. Controls start from
 * AppState.Device. Save copies every value back and then calls SaveScale, so its single SaveDevice
 * call comes after all fields are set. The Connect and Test print buttons act at once, and a 50 ms
 * timer refreshes the live scale reading only when ScaleReader's values change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    // Per-device setup: printers, scale, display, language.
    internal sealed class SettingsForm : PosDialog
    {
        /// <summary>
        /// Entries line up one for one with the uiSeg labels, and Save maps the selected index back
        /// through this array.
        /// </summary>
        private static readonly float[] Scales = { 0.9f, 1.0f, 1.1f, 1.25f, 1.4f };
        private static readonly int[] Columns = { 3, 4, 5, 6 };
        /// <summary>
        /// Same order as the lang segment labels; Save reads the chosen language code by index.
        /// </summary>
        private static readonly string[] Langs =
        {
            Lang.ZhCN, Lang.ZhHK, Lang.En
        };

        /// <summary>
        /// Width of full-row controls such as headings and toggles inside the scroller.
        /// </summary>
        private const int W = 700;
        /// <summary>
        /// Top edge for the next row. Rows must be added in display order because each one is
        /// placed at the current y before y moves down.
        /// </summary>
        private int y;
        private readonly PickCombo receipt, kitchen;
        private readonly Segmented paper, uiSeg, columns, lang;
        private readonly ToggleRow autoReceipt, kitchenTicket, skipServer, images;
        private readonly ToggleRow full;
        private readonly PickCombo scalePort;
        private readonly PickCombo baud;
        private readonly PickCombo poll;
        private readonly Panel scroller = new Panel();
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and may update the label and strip
        /// directly.
        /// </summary>
        private readonly Timer timer = new Timer();

        public SettingsForm()
            : base(Lang.L("本机设置", "本機設定", "Device settings"), 780, 820)
        {
            var d = AppState.Device;
            // The sections sit in one panel that scrolls when the content is
            // taller than the screen.
            scroller.Dock = DockStyle.Fill;
            scroller.AutoScroll = true;
            scroller.BackColor = Theme.Card;
            Body.Padding = new Padding(24, 0, 12, 8);
            Body.Controls.Add(scroller);

            // The blank entry means no printer. LPT1 to LPT3 are always offered because they are
            // not installed queues; DocPrinter sends them raw ESC/POS instead.
            var printers = new List<string> { "", "LPT1:", "LPT2:", "LPT3:" };
            try
            {
                // If printer enumeration fails, the list keeps only the blank and LPT entries.
                foreach (string name in PrinterSettings.InstalledPrinters) printers.Add(name);
            }
            catch { }
            var ports = new List<string> { "" };
            // Blank comes first so the scale port can be left unset.
            try { ports.AddRange(SerialPort.GetPortNames()); } catch { }

            Section(Lang.L("打印", "打印", "Printing"));
            receipt = Combo(Lang.L("小票打印机", "收據打印機", "Receipt printer"),
                d.ReceiptPrinter, printers, 400, true);
            // The lambda reads the combo at click time, so a typed but unsaved name is what gets
            // tested.
            TestButton(() => receipt.Text.Trim(), false);
            // Neither Combo nor TestButton moves y, so the row step is taken here after both share
            // the row.
            y += 52;
            kitchen = Combo(Lang.L("厨房打印机", "廚房打印機", "Kitchen printer"),
                d.KitchenPrinter, printers, 400, true);
            TestButton(() => kitchen.Text.Trim(), true);
            y += 52;
            Caption(Lang.L("纸宽", "紙闊", "Paper"));
            // Any stored width other than 58 selects 80 mm. A stored 76, for example, shows as 80
            // and is saved as 80.
            paper = new Segmented(new[] { "58 mm", "80 mm" }, d.PaperWidth == 58 ? 0 : 1);
            paper.SetBounds(180, y + 1, 240, 38);
            scroller.Controls.Add(paper);
            y += 52;
            autoReceipt = Toggle(Lang.L("结账后自动打印小票", "埋單後自動打印收據", "Print receipt after payment"), d.AutoPrintReceipt, "");
            kitchenTicket = Toggle(Lang.L("本机打印厨房单", "本機打印廚房單", "Print kitchen tickets here"),
                d.PrintKitchenTicket,
                Lang.L("送厨时用上面的厨房打印机出单", "送廚時用上面的廚房打印機出單",
                    "Uses the kitchen printer above when sending orders"));
            skipServer = Toggle(Lang.L("不让后台再打厨房单", "唔使後台再打廚房單", "Skip server kitchen printing"),
                d.SkipServerKitchenPrint,
                Lang.L("只在本机打印时打开，避免后台云打印机重复出单", "只喺本機打印時開，避免後台雲打印機重複出單",
                    "Turn on only with local kitchen printing, to avoid duplicate tickets"));
            y += 8;

            Section(Lang.L("电子秤", "電子磅", "Scale"));
            // Typed as well as picked: Mono lists ports as /dev paths, and a COMn name is opened from the working folder.
            scalePort = Combo(Lang.L("串口", "串口", "Serial port"), d.ScalePort, ports, 280, true);
            y += 52;
            // The baud is shown as invariant text and parsed back in SaveScale.
            baud = Combo(Lang.L("波特率", "波特率", "Baud rate"), d.ScaleBaud.ToString(CultureInfo.InvariantCulture),
                new[] { "2400", "4800", "9600", "19200", "38400" }, 280, false);
            y += 52;
            poll = Combo(Lang.L("取数指令", "取數指令", "Poll command"), d.ScalePoll, new[] { "", "ENQ", "W", "P", "R" }, 280, false);
            var pollHint = Ui.Label(Lang.L("连续发数的秤留空", "連續發數的磅留空", "Leave empty for streaming scales"), 9.5f, FontStyle.Regular, Theme.Muted);
            pollHint.SetBounds(470, y, 230, 44);
            scroller.Controls.Add(pollHint);
            y += 52;

            // Live scale reading.
            var live = new ScaleStrip();
            // The strip starts 16 px left of the other rows and is wider than W.
            live.SetBounds(-16, y, 732, 60);
            scroller.Controls.Add(live);
            y += 64;

            var connect = new FlatButton();
            connect.Text = Lang.L("连接并测试", "連接並測試", "Connect & test");
            connect.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            connect.SetBounds(180, y, 160, 40);
            // Stores the scale fields and restarts the reader right away, so these values stay
            // saved even if the dialog is later cancelled.
            connect.Click += (a, b) => { SaveScale(); ScaleReader.Start(); };
            scroller.Controls.Add(connect);
            var raw = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
            raw.SetBounds(352, y, 348, 40);
            scroller.Controls.Add(raw);
            y += 56;

            Section(Lang.L("显示", "顯示", "Display"));
            Caption(Lang.L("界面大小", "介面大小", "Display size"));
            int sel = 1;
            for (int i = 0; i < Scales.Length; i++)
                if (Math.Abs(Scales[i] - d.UiScale) < 0.03f) sel = i;
            uiSeg = new Segmented(new[] { "90%", "100%", "110%", "125%", "140%" }, sel);
            uiSeg.SetBounds(180, y + 1, 520, 38);
            scroller.Controls.Add(uiSeg);
            y += 52;

            Caption(Lang.L("菜单列数", "餐牌列數", "Menu columns"));
            int cols = Array.IndexOf(Columns, d.MenuColumns);
            // An unlisted column count shows as 4 (index 1) and is saved as 4.
            columns = new Segmented(new[] { "3", "4", "5", "6" }, cols < 0 ? 1 : cols);
            columns.SetBounds(180, y + 1, 320, 38);
            scroller.Controls.Add(columns);
            y += 52;

            Caption(Lang.L("语言", "語言", "Language"));
            // Preselects the language currently in use, not the stored device value. An unknown
            // one shows the first entry.
            int lx = Array.IndexOf(Langs, Lang.Current);
            lang = new Segmented(new[] { "简体中文", "繁體中文", "English" }, lx < 0 ? 0 : lx);
            lang.SetBounds(180, y + 1, 400, 38);
            scroller.Controls.Add(lang);
            y += 52;

            images = Toggle(Lang.L("菜单显示菜品图片", "餐牌顯示菜式圖片", "Show dish photos"), d.ShowDishImages,
                Lang.L("旧电脑关掉会更流畅", "舊電腦關咗會更順", "Turn off on slower PCs"));
            full = Toggle(Lang.L("全屏运行", "全螢幕運行", "Full screen"), d.FullScreen, "F11");
            // Bottom room so the last toggle clears the Save/Cancel bar.
            var pad = new Panel();
            // An 8 px panel at the final y stretches the scroll area below the last toggle.
            pad.SetBounds(0, y, 10, 8);
            scroller.Controls.Add(pad);

            timer.Interval = 50;
            string sig = "";
            timer.Tick += (a, b) =>
            {
                // A change signature built from the reader's values. If only Fresh flips, for
                // example, the string differs and the strip repaints.
                string s = ScaleReader.Weight + ScaleReader.Stable + ScaleReader.Fresh + ScaleReader.Status;
                // An unchanged reading skips both the repaint and the label update.
                if (s == sig) return;
                sig = s;
                live.Invalidate();
                // The last raw line is appended after a separator only when one has been received.
                raw.Text = ScaleReader.Status + (ScaleReader.LastLine.Length > 0 ? "  ·  " + ScaleReader.LastLine : "");
            };
            timer.Start();
            // Stops and disposes the timer with the form, so no later tick touches closed
            // controls.
            FormClosed += (a, b) => { timer.Stop(); timer.Dispose(); };

            AddAction(Lang.L("保存", "儲存", "Save"), Tone.Primary, Save);
            // Cancel closes through its DialogResult and stores nothing, apart from scale settings
            // Connect has already saved.
            AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Adds a full-width 32 px heading and moves y down 40, leaving an 8 px gap below it.
        /// </summary>
        private void Section(string text)
        {
            var l = Ui.Section(text);
            l.SetBounds(0, y, W, 32);
            scroller.Controls.Add(l);
            y += 40;
        }

        /// <summary>
        /// Places a label at the left of the current row without moving y; the caller adds the row
        /// step.
        /// </summary>
        private void Caption(string text)
        {
            // The label spans the whole 40px row.
            var label = Ui.Label(text, 11f, FontStyle.Regular, Theme.Ink);
            label.SetBounds(0, y, 170, 40);
            scroller.Controls.Add(label);
        }

        /// <summary>
        /// Places a caption and a combo at x 180 on the current row without moving y.
        /// </summary>
        private PickCombo Combo(string caption, string value, IEnumerable<string> items, int width, bool editable)
        {
            Caption(caption);
            var box = new PickCombo(editable);
            foreach (var it in items) box.Box.Items.Add(it);
            // A null stored value shows as empty text.
            box.Text = value ?? "";
            // Scale the dropdown width so long names still fit at larger
            // display sizes.
            box.Box.DropDownWidth = Math.Max(width, S(320));
            box.SetBounds(180, y + 2, width, box.Height);
            scroller.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Converts a design size in pixels to the current UI scale, truncating; 40 at 1.25 gives
        /// 50.
        /// </summary>
        private static int S(int px) { return (int)(px * AppState.UiScale); }

        /// <summary>
        /// Adds a full-width 44 px toggle row and advances y by 48, leaving a 4 px gap.
        /// </summary>
        private ToggleRow Toggle(string text, bool value, string note)
        {
            var row = new ToggleRow(text, value);
            row.Note = note;
            row.SetBounds(0, y, W, 44);
            scroller.Controls.Add(row);
            y += 48;
            return row;
        }

        /// <summary>
        /// Puts a button at the right of the current row without moving y. The printer name comes
        /// from the delegate when the button is clicked.
        /// </summary>
        private void TestButton(Func<string> printer, bool kitchenTicket)
        {
            var btn = new FlatButton();
            btn.Text = Lang.L("测试打印", "測試打印", "Test print");
            btn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
            btn.SetBounds(590, y + 4, 110, S(40));
            btn.Click += (a, b) =>
            {
                string name = printer();
                if (name.Length == 0)
                {
                    Ui.Alert(this, Lang.L("先选打印机", "先揀打印機", "Choose a printer first"));
                    return;
                }
                int width = AppState.Device.PaperWidth;
                // The on-screen paper width is written to the device record only while the sample
                // is drawn. The finally puts back the stored width even if drawing or printing
                // throws.
                AppState.Device.PaperWidth = paper.SelectedIndex == 0 ? 58 : 80;
                try
                {
                    // The sample bitmap is disposed once PrintBitmap returns.
                    using (var bmp = kitchenTicket ? SampleKitchen() : Tickets.Draw(SampleReceipt()))
                        DocPrinter.PrintBitmap(bmp, name);
                }
                catch (Exception ex)
                {
                    // Print errors, such as a Win32Exception from an LPT port, are shown in an
                    // alert instead of escaping the click.
                    Ui.Alert(this, Lang.L("打印失败：", "打印失敗：", "Print failed: ") + ex.Message);
                }
                finally { AppState.Device.PaperWidth = width; }
            };
            scroller.Controls.Add(btn);
        }

        /// <summary>
        /// Fixed sample content; only the timestamp and the display language change between prints.
        /// </summary>
        private static TicketDoc SampleReceipt()
        {
            return new TicketDoc
            {
                Title = Lang.L("测试小票", "測試收據", "TEST RECEIPT"), Table = "A1", Guests = 2, OrderSn = "TEST-0001",
                When = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Cashier = Tickets.Cashier,
                DueLabel = Lang.L("应付", "應付", "Total"), Due = Money.Show(68m), Footer = Lang.L("打印正常", "打印正常", "Printer OK"),
                Lines =
                {
                    new TicketLine { Name = Lang.L("宫保鸡丁", "宮保雞丁", "Kung pao chicken"), Qty = "×1", Sub = Lang.L("微辣", "微辣", "Mild"), Amount = Money.Show(48m) },
                    new TicketLine { Name = Lang.L("柠檬茶", "檸檬茶", "Lemon tea"), Qty = "×2", Amount = Money.Show(20m) }
                },
                Totals = { new KeyValuePair<string, string>(Lang.L("小计", "小計", "Subtotal"), Money.Show(68m)) }
            };
        }

        private static Bitmap SampleKitchen()
        {
            var visit = new Visit { TableName = "A1", Guests = 2 };
            var lines = new List<CartItem>
            {
                new CartItem { Name = Lang.L("宫保鸡丁", "宮保雞丁", "Kung pao chicken"), Qty = 1, SpecSummary = Lang.L("微辣", "微辣", "Mild") },
                new CartItem { Name = Lang.L("柠檬茶", "檸檬茶", "Lemon tea"), Qty = 2 }
            };
            return Tickets.Kitchen(visit, lines, false);
        }

        private void SaveScale()
        {
            var d = AppState.Device;
            d.ScalePort = ScaleReader.NormalizePort(scalePort.Text.Trim());
            int b;
            // "9600" stores 9600, while "abc" or "0" keeps the previous baud.
            if (int.TryParse(baud.Text.Trim(), out b) && b > 0) d.ScaleBaud = b;
            d.ScalePoll = poll.Text.Trim();
            AppState.SaveDevice();
        }

        private void Save()
        {
            var d = AppState.Device;
            d.ReceiptPrinter = receipt.Text.Trim();
            d.KitchenPrinter = kitchen.Text.Trim();
            d.PaperWidth = paper.SelectedIndex == 0 ? 58 : 80;
            d.AutoPrintReceipt = autoReceipt.Checked;
            d.PrintKitchenTicket = kitchenTicket.Checked;
            // Skipping server kitchen printing is stored as on only while local kitchen tickets
            // are on, whatever the toggle shows.
            d.SkipServerKitchenPrint = kitchenTicket.Checked && skipServer.Checked;
            // Each index goes straight into its array, so a segment's labels must match its
            // array's length.
            d.UiScale = Scales[uiSeg.SelectedIndex];
            d.MenuColumns = Columns[columns.SelectedIndex];
            d.Language = Langs[lang.SelectedIndex];
            d.ShowDishImages = images.Checked;
            d.FullScreen = full.Checked;
            SaveScale();
            // Restarts the reader so a changed port or baud takes effect at once.
            ScaleReader.Start();
            // Language and display size are read again only when Program's login loop starts the
            // next sign-in.
            DialogResult = DialogResult.OK;
        }
    }
}
