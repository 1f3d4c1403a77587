/*
 * Modal dialogs for a till: how many guests sit at a table, how one dish is set up as a cart line,
 * an open item typed in at the till, a reason for an audited action, and which free table a table
 * moves to. Each one builds on PosDialog: it adds controls to Body, adds buttons with AddAction,
 * and reads its answer after ShowDialog closes with OK. DishDialog keeps the current choices in
 * its picks, addons and tags sets. After every change it rebuilds a preview line through
 * CartMath.Build to price its add button, and for weighed dishes it polls the scale on a timer.
 * TablePickDialog loads zones, tables and the table board in the background once it is shown, then
 * filters the free tables as the user types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>How many guests for a table.</summary>
    static class GuestDialog
    {
        /// <summary>
        /// Returns the guest count, or 0 when cancelled. A quick button closes the dialog at once
        /// with its own number, while the Seat button accepts only a typed value from 1 to 999.
        /// </summary>
        public static int Ask(IWin32Window owner, TableInfo table)
        {
            using (var dlg = new PosDialog(Lang.L("开台 · ", "開枱 · ", "Seat table ") + table.Name, 480, 470))
            {
                // The seat count is added to the prompt only when the table has one (Seats > 0).
                var label = Ui.Label(Lang.L("几位客人？", "幾多位？", "How many guests?") +
                    (table.Seats > 0 ? Lang.L("（", "（", " (") + table.Seats + Lang.L(" 座）", " 位）", " seats)") : ""),
                    11f, FontStyle.Regular, Theme.Muted);
                label.SetBounds(24, 4, 432, 26);
                dlg.Body.Controls.Add(label);

                var box = Ui.Input("", "people", 18f);
                // Guest counts are always digits, so the IME never needs to be up.
                box.Box.ImeMode = ImeMode.Disable;
                // The default is clamped to 1..2: Seats 6 gives 2, Seats 1 gives 1, and Seats 0
                // falls back to 2.
                box.Text = Math.Max(1, Math.Min(table.Seats > 0 ? table.Seats : 2, 2))
                    .ToString(CultureInfo.InvariantCulture);
                box.SetBounds(24, 36, 432, 56);
                dlg.Body.Controls.Add(box);

                const int cellW = 100, cellH = 52;
                int result = 0;
                for (int i = 0; i < 12; i++)
                {
                    // The loop counter is copied first so each click handler captures its own
                    // number rather than the shared i.
                    int value = i + 1;
                    var quick = new FlatButton();
                    quick.Text = value.ToString(CultureInfo.InvariantCulture);
                    quick.Font = Theme.FontOf(15f, FontStyle.Bold);
                    // Four columns by three rows. For example, i = 5 is column 1, row 1, giving x
                    // = 24 + 110 = 134 and y = 106 + 62 = 168.
                    quick.SetBounds(24 + (i % 4) * (cellW + 10), 106 + (i / 4) * (cellH + 10), cellW, cellH);
                    // Setting DialogResult closes the modal dialog straight away, so the typed
                    // value in the box is ignored.
                    quick.Click += (s, ev) => { result = value; dlg.DialogResult = DialogResult.OK; };
                    dlg.Body.Controls.Add(quick);
                }

                var go = dlg.AddAction(Lang.L("开台", "開枱", "Seat"), Tone.Primary, delegate
                {
                    int n;
                    // Non-numeric, zero, negative or over-999 input keeps the dialog open and
                    // selects the text so it can be retyped.
                    if (!int.TryParse(box.Text.Trim(), out n) || n <= 0 || n > 999)
                    {
                        box.Box.Focus();
                        box.Box.SelectAll();
                        return;
                    }
                    result = n;
                    dlg.DialogResult = DialogResult.OK;
                });
                dlg.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                dlg.AcceptButton = go;
                dlg.Shown += (s, ev) => { box.Box.Focus(); box.Box.SelectAll(); };

                // Cancel, the close box, or any result other than OK all give 0, so callers read 0
                // as "not seated".
                return dlg.ShowDialog(owner) == DialogResult.OK ? result : 0;
            }
        }
    }

    /// <summary>Configure one dish: groups, add-ons, notes, quantity and (for weighed dishes) weight.</summary>
    sealed class DishDialog : PosDialog
    {
        /// <summary>
        /// Commit sets Result, and the Remove button sets Removed. Both close with OK, so a caller
        /// must check Removed before it uses Result.
        /// </summary>
        public CartItem Result;
        public bool Removed;

        private readonly Dish dish;
        private readonly List<string> labels;
        private readonly Panel scroll = new Panel();
        /// <summary>
        /// The chosen options for each group. A missing key means nothing is chosen, but a Multi
        /// group can keep an empty list after its options are toggled off.
        /// </summary>
        private readonly Dictionary<OptionGroup, List<OptionItem>> picks = new Dictionary<OptionGroup, List<OptionItem>>();
        private readonly HashSet<Addon> addons = new HashSet<Addon>();
        private readonly HashSet<string> tags = new HashSet<string>();
        /// <summary>
        /// Each chip is paired with a predicate for its own selected state. RefreshPicks
        /// re-evaluates every pair to restyle all chips after any change.
        /// </summary>
        private readonly List<KeyValuePair<FlatButton, Func<bool>>> chips = new List<KeyValuePair<FlatButton, Func<bool>>>();
        private readonly FlatButton addBtn;
        private readonly Label hint;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private InputBox remarkBox, weightBox;
        private ScaleStrip strip;
        private Label qtyLabel;
        private readonly string unit;
        private int qty = 1;
        private int grams;          // The configured amount: grams, or the count of pieces.
        private bool manual;        // The user typed the weight themselves.
        private bool settingWeight; // Writing the box from code must not count as typing.
        /// <summary>
        /// Layout cursor inside the scroll panel. Head, Flow and BuildContent move it down, and its
        /// final value decides the window height.
        /// </summary>
        private int y;
        private const int W = 600;

        /// <summary>
        /// State is restored (Prefill or Defaults) before BuildContent so the weight box and chips
        /// start from it. The hint must exist before BuildContent places it. RefreshPicks runs last
        /// because it writes to addBtn.
        /// </summary>
        public DishDialog(Dish dish, List<string> labels, CartItem editing) : base(dish.Name, 680, 760)
        {
            this.dish = dish;
            this.labels = labels ?? new List<string>();
            // The normalised unit is used both to label prices and to convert between the typed
            // number and grams.
            unit = Weights.Normalize(dish.Unit);

            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Theme.Card;
            Body.Controls.Add(scroll);
            Body.Padding = new Padding(16, 0, 8, 8);

            if (editing != null) Prefill(editing);
            else Defaults();

            hint = Ui.Label("", 10f, FontStyle.Bold, Theme.Danger);

            BuildContent();

            // Priced at runtime so changing options updates the button in place.
            addBtn = AddAction("", Tone.Primary, delegate { Commit(); });
            addBtn.Width = 220;
            AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
            if (editing != null)
                AddAction(Lang.L("删除", "刪除", "Remove"), Tone.Danger, delegate { Removed = true; DialogResult = DialogResult.OK; });
            AcceptButton = addBtn;

            if (dish.Weighted)
            {
                // Polls the scale every 120 ms while the dialog is open. Only weighed dishes start
                // the timer.
                timer.Interval = 120;
                timer.Tick += delegate { PullScale(); };
                timer.Start();
                FormClosed += delegate { timer.Stop(); };
            }

            // Size the dialog to its content: a short dish is a short window.
            int ideal = 140 + y + 16;
            int maxHeight = Screen.PrimaryScreen.WorkingArea.Height - 40;
            ClientSize = new Size(ClientSize.Width, Math.Max(360, Math.Min(ideal, maxHeight)));

            Shown += delegate
            {
                // A manually entered weight (for example, when editing a weighed line) puts the
                // cursor back in the weight box.
                if (weightBox != null && manual) weightBox.Box.Focus();
                else if (remarkBox != null) { ActiveControl = null; }   // Field stays a tap away.
            };
            RefreshPicks();
        }

        // ---------- defaults and re-priming ----------

        private void Defaults()
        {
            // Only the first required exclusive group that has options gets its first option as
            // the default, because exclusive groups share one choice. Every required non-exclusive
            // group gets its first option, and optional groups start empty.
            bool anyExclusive = false;
            foreach (var g in dish.Groups)
            {
                if (g.Options.Count == 0) continue;
                if (g.Exclusive)
                {
                    // Exclusive groups share one choice: only the first required one gets a default.
                    if (!anyExclusive && g.Required) { picks[g] = new List<OptionItem> { g.Options[0] }; anyExclusive = true; }
                }
                else if (g.Required) picks[g] = new List<OptionItem> { g.Options[0] };
            }
        }

        private void Prefill(CartItem item)
        {
            // Saved picks are matched by group and option name against the current menu, so any
            // pick whose group or option no longer exists is dropped.
            foreach (var p in item.Picked)
                foreach (var g in dish.Groups)
                    if (g.Name == p.Group)
                        foreach (var o in g.Options)
                            if (o.Name == p.Name)
                            {
                                List<OptionItem> cur;
                                if (!picks.TryGetValue(g, out cur)) picks[g] = cur = new List<OptionItem>();
                                cur.Add(o);
                            }
            // Add-ons are also matched by name. Saved add-ons missing from the dish are dropped.
            foreach (var a in item.Addons)
                foreach (var d in dish.Addons)
                    if (d.Name == a.Name) addons.Add(d);
            // Tags are copied as they are, including labels that are no longer offered, and Tags()
            // keeps them.
            foreach (var t in item.Tags) tags.Add(t);
            qty = Math.Max(1, item.Qty);
            int g0;
            // A restored weight counts as typed, so scale polling does not overwrite it. If
            // GoodsWeight does not parse as a whole number, grams stays 0.
            if (item.Weighted && int.TryParse(item.GoodsWeight, out g0)) { grams = g0; manual = true; }
        }

        // ---------- layout ----------

        private Label Head(string text, string note)
        {
            // The note is joined with a separator only when it is non-empty, so callers pass ""
            // rather than null.
            var t = Ui.Label(text + (note.Length > 0 ? "  ·  " + note : ""),
                10.5f, FontStyle.Bold, Theme.Ink2);
            t.SetBounds(8, y, W, 28);
            scroll.Controls.Add(t);
            y += 32;
            return t;
        }

        /// <summary>
        /// Lays buttons left to right and wraps at W. For example, at x = 500 a 120-wide button
        /// would reach 620 &gt; 600, so it starts a new row.
        /// </summary>
        private void Flow(List<FlatButton> buttons)
        {
            int x = 8, h = 46, gap = 10;
            foreach (var b in buttons)
            {
                // Every button is at least 96 wide. One wider than W is clamped to W, and because
                // wrapping needs x > 8 it sits alone on its row.
                int w = Math.Max(96, b.PreferredWidth(32));
                if (x + w > W && x > 8) { x = 8; y += h + gap; }
                b.SetBounds(x, y, Math.Min(w, W), h);
                scroll.Controls.Add(b);
                x += w + gap;
            }
            // Moves y past the last row, then leaves an 18-pixel gap before the next section even
            // when there were no buttons.
            if (buttons.Count > 0) y += h;
            y += 18;
        }

        private FlatButton Chip(string text, string sub, Func<bool> on, Action click)
        {
            var b = new FlatButton();
            b.Text = text;
            b.Hint = sub;
            b.Font = Theme.FontOf(11f, FontStyle.Bold);
            // The state change runs before RefreshPicks, so the restyled chips and the new price
            // show the click.
            b.Click += delegate { click(); RefreshPicks(); };
            chips.Add(new KeyValuePair<FlatButton, Func<bool>>(b, on));
            return b;
        }

        /// <summary>
        /// Only a positive price is shown, as a "+" surcharge. Zero or negative prices show
        /// nothing.
        /// </summary>
        private static string Plus(decimal v) { return v > 0 ? "+" + Money.Show(v) : ""; }

        private void BuildContent()
        {
            y = 8;

            // Weighed dishes get a scale strip, a weight box in the dish's unit, and a Read button
            // above the options.
            if (dish.Weighted)
            {
                Head(Lang.L("重量", "重量", "Weight"), Money.Show(dish.ListPrice) + " / " + unit);
                strip = new ScaleStrip();
                strip.SetBounds(0, y, W + 16, 56);
                scroll.Controls.Add(strip);
                y += 64;

                weightBox = Ui.Input(Lang.L("放上秤自动读取，或手动输入", "放上磅自動讀取，或手動輸入", "Place on the scale or type the weight"), "scale", 16f);
                // Weights are figures, so the IME stays off.
                weightBox.Box.ImeMode = ImeMode.Disable;
                weightBox.SetBounds(8, y, W - 150, 52);
                weightBox.Box.TextChanged += delegate
                {
                    if (settingWeight) return;   // The scale/default wrote this, not the user.
                    // Any typed edit switches to manual, which stops PullScale overwriting the
                    // box. The Read button switches back.
                    manual = true;
                    decimal v = Money.Parse(weightBox.Text);
                    // The typed figure is read in the dish's unit and kept as grams (or pieces).
                    grams = Weights.ToGrams(v, unit);
                    RefreshPicks();
                };
                scroll.Controls.Add(weightBox);

                // The unit (kg/磅/斤) says what the number being typed means.
                var unitLabel = Ui.Label(unit, 13f, FontStyle.Bold, Theme.Muted);
                unitLabel.SetBounds(W - 136, y, 40, 52);
                scroll.Controls.Add(unitLabel);

                var read = new FlatButton();
                read.Text = Lang.L("读秤", "讀磅", "Read");
                read.Glyph = "scale";
                read.SetBounds(W - 92, y, 100, 52);
                // Reads the scale at once instead of waiting for the next tick.
                read.Click += delegate { manual = false; PullScale(); };
                scroll.Controls.Add(read);
                y += 70;

                // Shows a prefilled weight. SetWeightText's guard keeps this write from counting
                // as typing.
                if (grams > 0) SetWeightText();
            }

            foreach (var group in dish.Groups)
            {
                var g = group;
                // The label follows the first flag that matches: Exclusive, then Multi, then
                // Required, otherwise optional.
                string note = g.Exclusive ? Lang.L("几选一", "幾選一", "Pick one")
                    : g.Multi ? Lang.L("可多选", "可多選", "Any")
                    : g.Required ? Lang.L("必选", "必選", "Required") : Lang.L("可选", "可選", "Optional");
                if (g.WeighPrice && dish.Weighted) note += " · " + Lang.L("按重量计价", "按重量計價", "priced by weight");
                Head(g.Name, note);

                var buttons = new List<FlatButton>();
                foreach (var o in g.Options)
                {
                    var opt = o;
                    // Weigh-priced options show a rate per unit, and other options show a
                    // surcharge.
                    string sub = g.WeighPrice && dish.Weighted ? Money.Show(o.Price) + "/" + unit : Plus(o.Price);
                    buttons.Add(Chip(o.Name, sub, () => IsPicked(g, opt), () => Toggle(g, opt)));
                }
                Flow(buttons);
            }

            if (dish.Addons.Count > 0)
            {
                Head(Lang.L("加料", "加料", "Add-ons"), Lang.L("可多选", "可多選", "Any"));
                var buttons = new List<FlatButton>();
                foreach (var a in dish.Addons)
                {
                    var add = a;
                    // Remove returns false when the add-on was not chosen, so one click toggles it
                    // in or out.
                    buttons.Add(Chip(a.Name, Plus(a.Price), () => addons.Contains(add),
                        delegate { if (!addons.Remove(add)) addons.Add(add); }));
                }
                Flow(buttons);
            }

            if (labels.Count > 0)
            {
                Head(Lang.L("口味备注", "口味備註", "Kitchen notes"), "");
                var buttons = new List<FlatButton>();
                foreach (var l in labels)
                {
                    var tag = l;
                    buttons.Add(Chip(l, "", () => tags.Contains(tag),
                        delegate { if (!tags.Remove(tag)) tags.Add(tag); }));
                }
                Flow(buttons);
            }

            remarkBox = Ui.Input(Lang.L("其他要求，例如：走葱、少油", "其他要求，例如：走蔥、少油", "Other requests, e.g. no onion"), "note", 12f);
            remarkBox.SetBounds(8, y, W, 48);
            scroll.Controls.Add(remarkBox);
            y += 64;

            // The quantity stepper is shown only for non-weighed dishes and keeps qty within
            // 1..999.
            if (!dish.Weighted)
            {
                Head(Lang.L("数量", "數量", "Quantity"), "");
                var minus = new FlatButton();
                minus.Glyph = "minus"; minus.Text = "";
                minus.SetBounds(8, y, 56, 48);
                minus.Click += delegate { if (qty > 1) qty--; RefreshPicks(); };

                qtyLabel = Ui.Label("1", 16f, FontStyle.Bold, Theme.Ink);
                qtyLabel.TextAlign = ContentAlignment.MiddleCenter;
                qtyLabel.SetBounds(70, y, 80, 48);

                var plus = new FlatButton();
                plus.Glyph = "plus"; plus.Text = "";
                plus.SetBounds(156, y, 56, 48);
                plus.Click += delegate { if (qty < 999) qty++; RefreshPicks(); };

                scroll.Controls.Add(minus);
                scroll.Controls.Add(qtyLabel);
                scroll.Controls.Add(plus);
                y += 64;
            }

            // The hint is placed last so a missing-choice message appears under everything else.
            hint.SetBounds(8, y, W, 26);
            scroll.Controls.Add(hint);
            y += 30;
        }

        // ---------- state ----------

        private bool IsPicked(OptionGroup g, OptionItem o)
        {
            List<OptionItem> cur;
            return picks.TryGetValue(g, out cur) && cur.Contains(o);
        }

        /// <summary>
        /// Exclusive: turning an option on clears every exclusive group in the dish first. Plain
        /// single choice: turning an option on replaces the previous one. In both cases turning the
        /// current option off works only when the group is not required. Multi groups add or remove
        /// freely.
        /// </summary>
        private void Toggle(OptionGroup g, OptionItem o)
        {
            List<OptionItem> cur;
            picks.TryGetValue(g, out cur);
            bool on = cur != null && cur.Contains(o);

            if (g.Exclusive)
            {
                if (on) { if (!g.Required) picks.Remove(g); }
                else
                {
                    // Exclusive groups share a single choice among them.
                    foreach (var other in dish.Groups) if (other.Exclusive) picks.Remove(other);
                    picks[g] = new List<OptionItem> { o };
                }
            }
            else if (g.Multi)
            {
                if (cur == null) picks[g] = cur = new List<OptionItem>();
                if (on) cur.Remove(o); else cur.Add(o);
            }
            else
            {
                // A single option that can be turned off (milk: none / oat / regular).
                if (on) { if (!g.Required) picks.Remove(g); }
                else picks[g] = new List<OptionItem> { o };
            }
        }

        /// <summary>
        /// The settingWeight flag wraps the write so the TextChanged handler ignores it. Zero grams
        /// empties the box, and for example 1250 grams in kg shows as "1.25".
        /// </summary>
        private void SetWeightText()
        {
            settingWeight = true;
            weightBox.Text = grams > 0
                ? Weights.FromGrams(grams, unit).ToString("0.###", CultureInfo.InvariantCulture)
                : "";
            settingWeight = false;
        }

        private void PullScale()
        {
            // The strip's waiting state is refreshed on every tick, even in manual mode.
            if (strip != null) { strip.Waiting = !manual; strip.Invalidate(); }
            if (manual) return;
            // Stale scale readings are ignored.
            if (!ScaleReader.Fresh) return;

            decimal kg = Money.Parse(ScaleReader.Weight);
            // The scale value is read as kilograms and rounded to whole grams, so 0.4567 becomes
            // 457 and zero or negative becomes 0.
            int g = kg > 0 ? (int)Math.Round(kg * 1000) : 0;
            // An unchanged reading returns early, so the 120 ms tick reprices only when the weight
            // moves.
            if (g == grams) return;

            grams = g;
            SetWeightText();
            RefreshPicks();
        }

        // ---------- commit ----------

        private List<PickedOption> Picks()
        {
            // Picks come out in menu order of groups and options, not in the order they were
            // clicked.
            var list = new List<PickedOption>();
            foreach (var g in dish.Groups)
            {
                List<OptionItem> cur;
                if (!picks.TryGetValue(g, out cur)) continue;
                foreach (var o in g.Options)
                    if (cur.Contains(o))
                        list.Add(new PickedOption { Group = g.Name, Name = o.Name, Price = o.Price, Exclusive = g.Exclusive, WeighPrice = g.WeighPrice });
            }
            return list;
        }

        private List<Addon> Addons()
        {
            var list = new List<Addon>();
            foreach (var a in dish.Addons) if (addons.Contains(a)) list.Add(a);
            return list;
        }

        private List<string> Tags()
        {
            var list = new List<string>();
            foreach (var l in labels) if (tags.Contains(l)) list.Add(l);
            // Known labels come first in menu order, followed by any remaining saved tags.
            foreach (var t in tags) if (!list.Contains(t)) list.Add(t);   // A saved order may carry unknown labels.
            return list;
        }

        /// <summary>
        /// Returns the first problem as a message, or "" when the line can be added. Required
        /// non-exclusive groups are checked in menu order. The exclusive groups together need one
        /// choice if any of them is required. Weighed dishes need grams &gt; 0.
        /// </summary>
        private string Missing()
        {
            bool anyExclusive = false, exclusiveRequired = false, exclusiveChosen = false;
            foreach (var g in dish.Groups)
            {
                List<OptionItem> cur;
                bool chosen = picks.TryGetValue(g, out cur) && cur.Count > 0;
                if (g.Exclusive)
                {
                    anyExclusive = true;
                    if (g.Required) exclusiveRequired = true;
                    if (chosen) exclusiveChosen = true;
                }
                else if (g.Required && !chosen) return Lang.L("请选择", "請選擇", "Choose ") + g.Name;
            }
            if (anyExclusive && exclusiveRequired && !exclusiveChosen)
                return Lang.L("请选择一个规格", "請選擇一個規格", "Choose an option");
            if (dish.Weighted && grams <= 0)
                return Lang.L("请先称重或输入重量", "請先稱重或輸入重量", "Weigh the item or enter a weight");
            return "";
        }

        private void RefreshPicks()
        {
            foreach (var c in chips) c.Key.Selected = c.Value();
            if (qtyLabel != null) qtyLabel.Text = qty.ToString(CultureInfo.InvariantCulture);

            // A throwaway line is built only to price the button. The null check covers a call
            // made before BuildContent has created the remark box.
            var item = CartMath.Build(dish, Picks(), Addons(), qty, grams, unit, Tags(),
                remarkBox == null ? "" : remarkBox.Text);
            addBtn.Text = Lang.L("加入 ", "加入 ", "Add ") + Money.Show(item.LineTotal);
            // Any change clears an earlier warning.
            hint.Text = "";
        }

        private void Commit()
        {
            string missing = Missing();
            // The message is shown and the dialog stays open until the problem is fixed.
            if (missing.Length > 0) { hint.Text = missing; return; }

            Result = CartMath.Build(dish, Picks(), Addons(), qty, grams, unit, Tags(), remarkBox.Text);
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>A dish the kitchen has no record of, priced live at the till.</summary>
    static class TempDishDialog
    {
        public static bool Ask(IWin32Window owner, out string name, out decimal price, out int qty)
        {
            // The out values are set first so they hold defaults when the user cancels.
            name = ""; price = 0; qty = 1;
            using (var dlg = new PosDialog(Lang.L("临时菜", "臨時菜", "Open item"), 480, 420))
            {
                string[] labels = { Lang.L("菜名", "菜名", "Name"), Lang.L("单价", "單價", "Price"), Lang.L("数量", "數量", "Quantity") };
                var boxes = new InputBox[3];
                for (int i = 0; i < 3; i++)
                {
                    var l = Ui.Label(labels[i], 10f, FontStyle.Bold, Theme.Ink2);
                    l.SetBounds(24, 4 + i * 84, 432, 24);
                    dlg.Body.Controls.Add(l);
                    boxes[i] = Ui.Input("", "", 14f);
                    boxes[i].SetBounds(24, 30 + i * 84, 432, 48);
                    if (i > 0) boxes[i].Box.ImeMode = ImeMode.Disable;   // Price and quantity are figures.
                    dlg.Body.Controls.Add(boxes[i]);
                }
                boxes[2].Text = "1";

                var hint = Ui.Label("", 10f, FontStyle.Bold, Theme.Danger);
                hint.SetBounds(24, 254, 432, 24);
                dlg.Body.Controls.Add(hint);

                // Values are collected in locals and copied to the outs only after OK.
                string n = ""; decimal p = 0; int q = 1;
                var ok = dlg.AddAction(Lang.L("加入", "加入", "Add"), Tone.Primary, delegate
                {
                    n = boxes[0].Text.Trim();
                    p = Money.Parse(boxes[1].Text);
                    // A quantity that fails to parse leaves q at 0, which the range check below
                    // rejects.
                    int.TryParse(boxes[2].Text.Trim(), out q);
                    // Checks run in order (name, price, quantity) and only the first failure is
                    // shown. The dialog stays open until all three pass.
                    if (n.Length == 0) { hint.Text = Lang.L("请输入菜名", "請輸入菜名", "Enter a name"); return; }
                    if (p <= 0) { hint.Text = Lang.L("请输入单价", "請輸入單價", "Enter a price"); return; }
                    if (q <= 0 || q > 999) { hint.Text = Lang.L("数量不正确", "數量不正確", "Invalid quantity"); return; }
                    dlg.DialogResult = DialogResult.OK;
                });
                dlg.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                dlg.AcceptButton = ok;
                dlg.Shown += delegate { boxes[0].Box.Focus(); };

                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                name = n; price = p; qty = q;
                return true;
            }
        }
    }

    /// <summary>A void, discount or clear with a reason, recorded in the audit trail.</summary>
    static class ReasonDialog
    {
        /// <summary>
        /// Returns the trimmed reason, which may be "", on confirm, or null on cancel, so callers
        /// can tell a blank reason from backing out.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string text,
                                 List<string> reasons, Tone tone)
        {
            using (var dlg = new PosDialog(title, 520, 420))
            {
                var label = Ui.Label(text, 11f, FontStyle.Regular, Theme.Ink2);
                label.SetBounds(24, 4, 472, 28);
                dlg.Body.Controls.Add(label);

                // The input box is created before the chips because their click handlers write
                // into it.
                var input = Ui.Input(Lang.L("原因（可选）", "原因（可選）", "Reason (optional)"), "note", 12f);

                var chips = new List<FlatButton>();
                int x = 24, cy = 42, h = 44;
                const int rowRight = 496;   // 24 margin + 472 width.
                foreach (var r in reasons)
                {
                    var reason = r;
                    var chip = new FlatButton();
                    chip.Text = r;
                    chip.Font = Theme.FontOf(10.5f, FontStyle.Bold);
                    int w = Math.Max(90, chip.PreferredWidth(28));
                    // Wraps chips at the 472-wide row. A chip wider than the row sits alone,
                    // clamped to 472.
                    if (x + w > rowRight && x > 24) { x = 24; cy += h + 8; }
                    chip.SetBounds(x, cy, Math.Min(w, 472), h);
                    chip.Click += delegate
                    {
                        input.Text = reason;
                        // Highlights only the clicked chip. Editing the text afterwards leaves the
                        // highlight as it is.
                        foreach (var c in chips) c.Selected = c == chip;
                    };
                    chips.Add(chip);
                    dlg.Body.Controls.Add(chip);
                    x += w + 10;
                }

                if (reasons.Count > 0) cy += h + 8 + 8;
                input.SetBounds(24, cy, 472, 48);
                dlg.Body.Controls.Add(input);

                // Size to content: the reason rows and the text box decide how tall this must be.
                int ideal = 64 + cy + 48 + 32 + 76;
                dlg.ClientSize = new Size(dlg.ClientSize.Width,
                    Math.Min(Screen.PrimaryScreen.WorkingArea.Height - 40, ideal));

                // Confirm has no handler; its DialogResult alone closes the dialog.
                var ok = dlg.AddAction(Lang.T("confirm"), tone, null);
                ok.DialogResult = DialogResult.OK;
                dlg.AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
                dlg.AcceptButton = ok;

                return dlg.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
            }
        }
    }

    /// <summary>Picks a free table to move a table onto.</summary>
    sealed class TablePickDialog : PosDialog
    {
        /// <summary>
        /// Set only by Commit, from the selected row's Tag.
        /// </summary>
        public TableInfo Picked;
        private readonly InputBox search;
        private readonly RowList list = new RowList();
        /// <summary>
        /// Free tables paired with their zone name, kept unfiltered so each search can be run again
        /// over the full set.
        /// </summary>
        private readonly List<KeyValuePair<TableInfo, string>> all = new List<KeyValuePair<TableInfo, string>>();

        public TablePickDialog(string fromName) : base(Lang.L("换桌 · ", "換枱 · ", "Move table ") + fromName, 520, 600)
        {
            search = Ui.Input(Lang.L("搜索桌号", "搜尋枱號", "Search tables"), "search", 12f);
            search.Dock = DockStyle.Top;
            search.Height = 48;
            // Re-filters on every keystroke.
            search.Box.TextChanged += delegate { Fill(); };

            var gap = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Card };
            list.Dock = DockStyle.Fill;
            list.Empty = Lang.L("正在读取空桌…", "正在讀取空枱…", "Loading free tables…");
            list.Activated += delegate { Commit(); };

            // WinForms docks the last added control first, so search ends up at the top, the gap
            // below it, and the list fills the rest.
            Body.Controls.Add(list);
            Body.Controls.Add(gap);
            Body.Controls.Add(search);

            var ok = AddAction(Lang.L("换到这桌", "換到呢枱", "Move here"), Tone.Primary, delegate { Commit(); });
            AddAction(Lang.T("cancel"), Tone.Secondary, null).DialogResult = DialogResult.Cancel;
            AcceptButton = ok;

            Shown += delegate
            {
                search.Box.Focus();
                // Loading starts only once the window is shown. The first delegate fetches the
                // zones, tables and board, the second fills the list from its result, and the
                // third shows the error text in the empty list.
                Bg.Run(this, delegate
                {
                    var zones = Api.Zones();
                    var tables = Api.Tables();
                    var board = Api.Board();
                    var zoneOf = new Dictionary<long, string>();
                    foreach (var z in zones) zoneOf[z.Id] = z.Name;

                    var free = new List<KeyValuePair<TableInfo, string>>();
                    foreach (var t in tables)
                    {
                        TableBoard b;
                        // A table is occupied only when the board has an entry for it with
                        // SessionId > 0. Tables missing from the board count as free.
                        bool occupied = board.TryGetValue(t.Id, out b) && b.SessionId > 0;
                        if (occupied) continue;
                        string zone;
                        // A table whose zone is unknown shows an empty subtitle.
                        zoneOf.TryGetValue(t.ZoneId, out zone);
                        free.Add(new KeyValuePair<TableInfo, string>(t, zone ?? ""));
                    }
                    return free;
                }, delegate(List<KeyValuePair<TableInfo, string>> free)
                {
                    all.Clear();
                    all.AddRange(free);
                    list.Empty = Lang.L("没有空桌", "沒有空枱", "No free tables");
                    Fill();
                }, delegate(Exception ex) { list.Empty = ex.Message; list.Invalidate(); });
            };
        }

        private void Fill()
        {
            string q = search.Text.Trim();
            var items = new List<RowItem>();
            foreach (var pair in all)
            {
                var table = pair.Key;
                // Case-insensitive substring match on the table name. An empty query shows every
                // free table.
                if (q.Length > 0 && table.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                items.Add(new RowItem
                {
                    Title = Lang.L("桌 ", "枱 ", "Table ") + table.Name,
                    Sub = pair.Value,
                    Right = table.Seats > 0 ? table.Seats + Lang.L(" 座", " 位", " seats") : "",
                    Tag = table
                });
            }
            list.SetItems(items);
        }

        private void Commit()
        {
            // With no row selected, both the button and row activation do nothing.
            if (list.Selected == null) return;
            Picked = (TableInfo)list.Selected.Tag;
            DialogResult = DialogResult.OK;
        }
    }
}
