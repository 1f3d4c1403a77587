/*
 * A WinForms checkout screen that turns a server bill preview into an amount due, collects payment
 * for one visit, and then prints a receipt and returns to the floor. The bill preview drives the
 * amount due: subtotal less member and preset discounts, plus service, tax and tip, less anything
 * already collected, and optionally floored to whole units. Open resets per-visit state, then
 * Activate lays out the three cards and starts Load, which fetches the preview and rebuilds the
 * method and discount buttons. Pay sends one charge through Api.Pay, and HandlePay branches on the
 * result state. A confirmed scan payment is recorded by a second call in Book. Done results go to
 * Complete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace DalriBex.Catering
{
 internal sealed class CheckoutView : Panel, IView
 {
  /// <summary>
  /// Host form, used to go back to the order, go to the floor, and show flashes or failures.
  /// </summary>
  readonly MainForm main;
  Visit visit;
  /// <summary>
  /// Last preview from the server, null until Load succeeds; while null, Recalc shows a placeholder
  /// and disables the pay button.
  /// </summary>
  CheckoutPreview preview;
  PayMethod method;
  /// <summary>
  /// Discount amount derived from presetPct in ApplyPreset, on top of any member discount.
  /// </summary>
  decimal manualDiscount;
  decimal presetPct;
  /// <summary>
  /// Service and tax amounts, recomputed locally by RecalcFees when the preview carries rates.
  /// </summary>
  decimal service;
  decimal tax;
  /// <summary>
  /// Amount already paid on this session by earlier partial payments; it is subtracted from the
  /// amount due.
  /// </summary>
  decimal collected;
  bool roundZero;
  /// <summary>
  /// True while a payment request is out. Back, BindMember, SyncReceived and Pay all return early
  /// while it is set.
  /// </summary>
  bool paying;
  bool loading;
  /// <summary>
  /// Key sent with Api.Pay. It stays set until a result branch clears it, so a retry after a
  /// request exception sends the same key again.
  /// </summary>
  string payKey;
  /// <summary>
  /// Last numeric box that got focus. The keypad and quick-amount buttons type into it, falling
  /// back to receivedBox.
  /// </summary>
  InputBox activeField;
  readonly Label titleLabel;
  readonly Label subLabel;
  readonly Label billTitle;
  readonly Label methodTitle;
  readonly Label discountTitle;
  readonly ToggleRow roundRow;
  readonly Label offerNote;
  readonly Label dueCaption;
  readonly Label dueLabel;
  readonly Label receivedCaption;
  readonly InputBox receivedBox;
  readonly Label tipCaption;
  readonly InputBox tipBox;
  readonly InputBox codeBox;
  readonly Label changeLabel;

  /// <summary>
  /// Scales a design pixel size by AppState.UiScale and truncates; at a scale of 1.5, S(16) is 24.
  /// </summary>
  static int S(int px) { return (int)(px * AppState.UiScale); }

  /// <summary>
  /// Payment methods are kept across visits; Load only requests them while this list is empty.
  /// </summary>
  List<PayMethod> methods = new List<PayMethod>();
  bool tipEnabled = true;
  readonly Panel head = new Panel();
  readonly FlatButton backBtn = new FlatButton();
  readonly FlatButton memberBtn = new FlatButton();
  readonly FlatButton preBtn = new FlatButton();
  readonly CardPanel billCard = new CardPanel();
  readonly KvView bill = new KvView();
  readonly CardPanel payCard = new CardPanel();
  readonly Panel methodPanel = new Panel();
  readonly List<FlatButton> methodButtons = new List<FlatButton>();
  readonly Panel discountPanel = new Panel();
  /// <summary>
  /// Each discount button paired with its percent; BuildPresets always puts the 0% "none" entry
  /// first.
  /// </summary>
  readonly List<KeyValuePair<FlatButton, decimal>> presetButtons = new List<KeyValuePair<FlatButton, decimal>>();
  readonly CardPanel amountCard = new CardPanel();
  readonly Panel quickPanel = new Panel();
  readonly Keypad keypad = new Keypad();
  readonly FlatButton payBtn = new FlatButton();

  public CheckoutView(MainForm main)
  {
   this.main = main;
   BackColor = Theme.Page;
   DoubleBuffered = true;
   head.BackColor = Theme.Card;
   // Draws a one-pixel separator along the bottom edge of the header.
   head.Paint += delegate(object s, PaintEventArgs e)
   {
    using (Pen pen = new Pen(Theme.Line)) e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
   };
   Controls.Add(head);
   backBtn.Glyph = "left";
   backBtn.Tone = Tone.Ghost;
   backBtn.Hint = "Esc";
   backBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
   backBtn.Text = Lang.L("返回点单", "返回落單", "Back to order");
   backBtn.Click += delegate { Back(); };
   titleLabel = Ui.Label("", 15f, FontStyle.Bold, Theme.Ink);
   subLabel = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
   memberBtn.Glyph = "member";
   memberBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
   memberBtn.Radius = S(20);
   memberBtn.Click += delegate { BindMember(); };
   preBtn.Glyph = "print";
   preBtn.Font = Theme.FontOf(10.5f, FontStyle.Bold);
   preBtn.Text = Lang.L("预结单", "預結單", "Pre-bill");
   preBtn.Click += delegate { PrintPreBill(); };
   foreach (Control c in new Control[] { backBtn, titleLabel, subLabel, memberBtn, preBtn }) head.Controls.Add(c);

   Controls.Add(billCard);
   billTitle = Ui.Label(Lang.L("账单", "賬單", "Bill"), 13f, FontStyle.Bold, Theme.Ink);
   bill.Empty = Lang.L("正在读取账单…", "正在讀取賬單…", "Loading bill…");
   billCard.Controls.Add(billTitle);
   billCard.Controls.Add(bill);

   Controls.Add(payCard);
   methodTitle = Ui.Label(Lang.L("付款方式", "付款方式", "Payment method"), 13f, FontStyle.Bold, Theme.Ink);
   methodPanel.BackColor = Theme.Card;
   discountTitle = Ui.Label(Lang.L("整单折扣", "整單折扣", "Order discount"), 11f, FontStyle.Bold, Theme.Ink2);
   discountPanel.BackColor = Theme.Card;
   roundRow = new ToggleRow(Lang.L("抹零", "抹零", "Round down"), false);
   roundRow.Note = Lang.L("去掉应收的小数部分", "去掉應收嘅小數部分", "Drop the cents from the amount due");
   // SyncReceived runs before Recalc so the received box already holds the new payable when the
   // change text is worked out.
   roundRow.Changed += delegate(bool on)
   {
    roundZero = on;
    SyncReceived(false);
    Recalc();
   };
   offerNote = Ui.Label("", 9.5f, FontStyle.Regular, Theme.Muted);
   offerNote.TextAlign = ContentAlignment.TopLeft;
   foreach (Control c in new Control[] { methodTitle, methodPanel, discountTitle, discountPanel, roundRow, offerNote }) payCard.Controls.Add(c);

   Controls.Add(amountCard);
   dueCaption = Ui.Label(Lang.L("应收", "應收", "Amount due"), 11f, FontStyle.Bold, Theme.Muted);
   dueLabel = Ui.Label("", 28f, FontStyle.Bold, Theme.Ink);
   dueLabel.TextAlign = ContentAlignment.MiddleRight;
   receivedCaption = Ui.Label(Lang.L("实收", "實收", "Received"), 10f, FontStyle.Bold, Theme.Ink2);
   receivedBox = Ui.Input("", "wallet", 18f);
   receivedBox.Box.ImeMode = ImeMode.Disable;
   receivedBox.Box.Enter += delegate { activeField = receivedBox; };
   receivedBox.Box.TextChanged += delegate { Recalc(); };
   tipCaption = Ui.Label(Lang.L("小费", "小費", "Tip"), 10f, FontStyle.Bold, Theme.Ink2);
   tipBox = Ui.Input("0", "plus", 14f);
   tipBox.Box.ImeMode = ImeMode.Disable;
   tipBox.Box.Enter += delegate { activeField = tipBox; };
   // The tip is part of the amount due, so editing it refills the received box with the new
   // payable.
   tipBox.Box.TextChanged += delegate
   {
    SyncReceived(false);
    Recalc();
   };
   codeBox = Ui.Input(Lang.L("扫顾客付款码", "掃顧客付款碼", "Scan the customer's pay code"), "scan", 14f);
   codeBox.Box.ImeMode = ImeMode.Disable;
   // Enter in the scan box pays directly. HandleKey skips Return while this box has focus, so one
   // keypress never starts Pay twice.
   codeBox.Box.KeyDown += delegate(object s, KeyEventArgs e)
   {
    if (e.KeyCode == Keys.Return)
    {
     e.SuppressKeyPress = true;
     Pay();
    }
   };
   codeBox.Visible = false;
   quickPanel.BackColor = Theme.Card;
   keypad.Pressed += OnKey;
   changeLabel = Ui.Label("", 12f, FontStyle.Bold, Theme.Ink2);
   changeLabel.TextAlign = ContentAlignment.MiddleRight;
   payBtn.Tone = Tone.Primary;
   payBtn.Hint = "F8";
   payBtn.Font = Theme.FontOf(15f, FontStyle.Bold);
   payBtn.Click += delegate { Pay(); };
   foreach (Control c in new Control[] { dueCaption, dueLabel, receivedCaption, receivedBox, tipCaption, tipBox, codeBox, quickPanel, keypad, changeLabel, payBtn })
    amountCard.Controls.Add(c);
   Resize += delegate { Relayout(); };
  }

  /// <summary>
  /// Clears everything tied to the previous visit but keeps methods, their buttons and the chosen
  /// method; BuildMethods later drops that method if the new list no longer has it. Open does not
  /// fetch anything; Activate does.
  /// </summary>
  public void Open(Visit v)
  {
   visit = v;
   preview = null;
   manualDiscount = 0m;
   presetPct = 0m;
   collected = 0m;
   service = tax = 0m;
   roundZero = false;
   roundRow.Checked = false;
   payKey = null;
   paying = false;
   receivedBox.Text = "";
   tipBox.Text = "";
   codeBox.Text = "";
   bill.Clear();
  }

  /// <summary>
  /// The order matters. Recalc runs before Load, so the screen shows the placeholder state until
  /// the preview arrives.
  /// </summary>
  public void Activate()
  {
   Relayout();
   ApplyHeader();
   Recalc();
   Load();
  }

  public void Deactivate()
  {
  }

  /// <summary>
  /// Returns true when the key was handled. Return inside the scan box is left to that box's own
  /// KeyDown handler.
  /// </summary>
  public bool HandleKey(Keys key)
  {
   if (key == Keys.Escape) { Back(); return true; }
   if (key == Keys.F8 || (key == Keys.Return && !codeBox.Box.Focused)) { Pay(); return true; }
   return false;
  }

  void Back()
  {
   if (paying) return;
   main.ShowOrder(visit);
  }

  /// <summary>
  /// The first delegate fetches the preview, the methods (only when none are cached) and the tip
  /// setting, and packs them in an array. The second delegate unpacks them by index. sid is
  /// captured so a result for a session that is no longer shown is dropped.
  /// </summary>
  void Load()
  {
   if (visit == null || loading) return;
   loading = true;
   long sid = visit.SessionId;
   bool needMethods = methods.Count == 0;
   Bg.Run(this,
    delegate
    {
     CheckoutPreview p = Api.Preview(sid);
     List<PayMethod> list = needMethods ? Api.PayMethods() : null;
     bool tips = Api.TipEnabled();
     return new object[] { p, list, tips };
    },
    delegate(object[] r)
    {
     loading = false;
     // loading is cleared first, so a stale result does not block the next Load.
     if (visit == null || visit.SessionId != sid) return;
     preview = (CheckoutPreview)r[0];
     if (r[1] != null) methods = (List<PayMethod>)r[1];
     tipEnabled = (bool)r[2];
     if (preview.Member != null) visit.Member = preview.Member;
     collected = preview.Paid;
     service = preview.ServiceCharge;
     tax = preview.Tax;
     // A tip typed by the cashier survives a reload, because the preview tip is only copied into
     // an empty box.
     if (!tipEnabled) tipBox.Text = "";
     else if (preview.Tip > 0 && tipBox.Text.Length == 0) tipBox.Text = Money.Input(preview.Tip);
     BuildMethods();
     BuildPresets();
     // presetPct survives reloads triggered by BindMember, so the preset amount is recomputed on
     // the new subtotal. silent skips SyncReceived and Recalc, which run at the end anyway.
     if (presetPct > 0) ApplyPreset(presetPct, true);
     // Fees run after the preset is reapplied because service and tax are charged on the subtotal
     // less the discount.
     RecalcFees();
     ApplyHeader();
     Relayout();
     SyncReceived(false);
     Recalc();
    },
    delegate(Exception ex)
    {
     loading = false;
     bill.Empty = ex.Message;
     bill.Invalidate();
     main.Fail(ex);
    });
  }

  /// <summary>
  /// Bill and amount cards each take 30% of the width, with minimums, and the payment card gets the
  /// rest. At w=1280 and scale 1 this gives 384, 384 and 452. At w=900 the payment card would get
  /// 200, so it is fixed at 280 and the other two split the remainder: 280 each.
  /// </summary>
  void Relayout()
  {
   int w = ClientSize.Width, h = ClientSize.Height;
   if (w <= 0) return;
   int headH = S(68);
   head.SetBounds(0, 0, w, headH);
   int btnH = S(44);
   int btnY = (headH - btnH) / 2;
   backBtn.SetBounds(S(12), btnY, backBtn.PreferredWidth(S(20)), btnH);
   int right = w - S(16);
   int preW = preBtn.PreferredWidth(S(24));
   preBtn.SetBounds(right - preW, btnY, preW, btnH);
   int memberW = Math.Min(S(260), memberBtn.PreferredWidth(S(28)));
   memberBtn.SetBounds(preBtn.Left - S(10) - memberW, btnY + S(2), memberW, btnH - S(4));
   int left = backBtn.Right + S(16);
   // Title and subtitle keep at least 80 scaled pixels even if that runs under the member button.
   titleLabel.SetBounds(left, S(8), Math.Max(S(80), memberBtn.Left - left - S(16)), S(30));
   subLabel.SetBounds(left, S(38), Math.Max(S(80), memberBtn.Left - left - S(16)), S(22));

   int margin = S(16), gap = S(14);
   int top = headH + margin;
   int cardH = h - top - margin;
   int billW = Math.Max(S(300), w * 30 / 100);
   int amountW = Math.Max(S(340), w * 30 / 100);
   int payW = w - margin * 2 - gap * 2 - billW - amountW;
   if (payW < S(280))
   {
    payW = S(280);
    billW = amountW = (w - margin * 2 - gap * 2 - payW) / 2;
   }
   billCard.SetBounds(margin, top, billW, cardH);
   billTitle.SetBounds(S(16), S(12), billW - S(32), S(30));
   bill.SetBounds(S(16), S(50), billW - S(32), cardH - S(62));
   payCard.SetBounds(margin + billW + gap, top, payW, cardH);
   LayoutPay(payW, cardH);
   amountCard.SetBounds(payCard.Right + gap, top, amountW, cardH);
   LayoutAmount(amountW, cardH);
  }

  void LayoutPay(int w, int h)
  {
   int pad = S(16);
   int inner = w - pad * 2;
   methodTitle.SetBounds(pad, S(12), inner, S(30));
   // Three columns when the card is at least 360 wide, otherwise two. Seven methods in three
   // columns make 3 rows, so the panel is 3*64-8=184 tall. With no methods it stays one button
   // high.
   int cols = inner >= S(360) ? 3 : 2;
   int bw = (inner - S(8) * (cols - 1)) / cols;
   int bh = S(56);
   for (int i = 0; i < methodButtons.Count; i++)
    methodButtons[i].SetBounds(i % cols * (bw + S(8)), i / cols * (bh + S(8)), bw, bh);
   int rows = (methodButtons.Count + cols - 1) / cols;
   int methodH = Math.Max(bh, rows * (bh + S(8)) - S(8));
   methodPanel.SetBounds(pad, S(50), inner, methodH);
   int y = methodPanel.Bottom + S(20);
   discountTitle.SetBounds(pad, y, inner, S(26));
   y += S(32);
   int pcols = 4;
   int pw = (inner - S(8) * (pcols - 1)) / pcols;
   int ph = S(44);
   for (int i = 0; i < presetButtons.Count; i++)
    presetButtons[i].Key.SetBounds(i % pcols * (pw + S(8)), i / pcols * (ph + S(8)), pw, ph);
   int prows = (presetButtons.Count + pcols - 1) / pcols;
   int discountH = Math.Max(0, prows * (ph + S(8)) - S(8));
   discountPanel.SetBounds(pad, y, inner, discountH);
   // The discount row is shown only when the server supplied at least one preset beyond the
   // built-in "none".
   discountTitle.Visible = discountPanel.Visible = presetButtons.Count > 1;
   if (discountPanel.Visible) y += discountH + S(20);
   else y -= S(32);
   roundRow.SetBounds(pad, y, inner, S(52));
   y += S(64);
   // The offer note fills whatever height is left, but never less than 40.
   offerNote.SetBounds(pad, y, inner, Math.Max(S(40), h - y - pad));
  }

  /// <summary>
  /// Stacks the amount card from the top, showing the tip row and the scan box only when they
  /// apply, and pins the change text and pay button to the bottom. Pick also calls it, because
  /// changing the method shows or hides the scan box and the quick buttons.
  /// </summary>
  void LayoutAmount(int w, int h)
  {
   int pad = S(16);
   int inner = w - pad * 2;
   dueCaption.SetBounds(pad, S(14), inner / 2, S(28));
   dueLabel.SetBounds(pad, S(36), inner, S(52));
   int y = S(100);
   receivedCaption.SetBounds(pad, y, inner, S(22));
   y += S(24);
   receivedBox.SetBounds(pad, y, inner, S(54));
   y += S(62);
   if (tipEnabled)
   {
    tipCaption.Visible = tipBox.Visible = true;
    tipCaption.SetBounds(pad, y, S(60), S(44));
    tipBox.SetBounds(pad + S(64), y, inner - S(64), S(44));
    y += S(52);
   }
   else tipCaption.Visible = tipBox.Visible = false;
   bool scan = method != null && method.ScanPay;
   codeBox.Visible = scan;
   if (scan)
   {
    codeBox.SetBounds(pad, y, inner, S(48));
    y += S(56);
   }
   int quick = quickPanel.Controls.Count;
   if (quick > 0)
   {
    int qw = (inner - S(8) * 3) / 4;
    for (int i = 0; i < quick; i++)
     quickPanel.Controls[i].SetBounds(i % 4 * (qw + S(8)), i / 4 * S(48), qw, S(40));
    // Quick buttons sit four to a row on a 48-pixel pitch; six buttons make 2*48-8=88.
    int quickH = (quick + 3) / 4 * S(48) - S(8);
    quickPanel.SetBounds(pad, y, inner, quickH);
    y += quickH + S(10);
   }
   quickPanel.Visible = quick > 0;
   int payH = S(60), changeH = S(32);
   int room = h - y - payH - changeH - S(26) - pad;
   // The keypad is hidden unless at least 150 scaled pixels remain, and is capped at 300.
   keypad.Visible = room >= S(150);
   if (keypad.Visible) keypad.SetBounds(pad, y, inner, Math.Min(room, S(300)));
   changeLabel.SetBounds(pad, h - pad - payH - changeH - S(8), inner, changeH);
   payBtn.SetBounds(pad, h - pad - payH, inner, payH);
  }

  void ApplyHeader()
  {
   if (visit == null) return;
   titleLabel.Text = Lang.L("结账 · ", "埋單 · ", "Checkout · ") + visit.Title;
   List<String> parts = new List<String>();
   if (visit.Guests > 0) parts.Add(visit.Guests.ToString() + Lang.L(" 位", " 位", " guests"));
   if (visit.SessionSn.Length > 0) parts.Add("#" + visit.SessionSn);
   subLabel.Text = String.Join("  ·  ", parts.ToArray());
   Member m = visit.Member;
   memberBtn.Text = m == null
    ? Lang.L("挂会员享优惠", "掛會員享優惠", "Add member")
    : (m.Name.Length > 0 ? m.Name : m.MaskedPhone) + (m.Level.Length > 0 ? " · " + m.Level : "");
   memberBtn.Selected = m != null;
  }

  /// <summary>
  /// Rebuilds one button per method in list order. Pick depends on that order, pairing
  /// methodButtons[i] with methods[i]. A previous choice is kept if still listed; otherwise the
  /// "cash" code is chosen, else the first method, else null when the list is empty.
  /// </summary>
  void BuildMethods()
  {
   // The old buttons are disposed before the panel is cleared.
   foreach (FlatButton b in methodButtons) b.Dispose();
   methodButtons.Clear();
   methodPanel.Controls.Clear();
   if (method != null && !methods.Contains(method)) method = null;
   foreach (PayMethod pm in methods)
   {
    // A per-iteration copy, so each click handler picks its own method.
    PayMethod picked = pm;
    FlatButton b = new FlatButton();
    b.Text = pm.Label;
    b.Glyph = pm.ScanPay ? "scan" : pm.Code == "member" ? "member" : pm.Voucher ? "coupon" : "wallet";
    b.Font = Theme.FontOf(11f, FontStyle.Bold);
    b.Click += delegate { Pick(picked); };
    methodButtons.Add(b);
    methodPanel.Controls.Add(b);
   }
   if (method == null)
    foreach (PayMethod pm in methods)
     if (pm.Code == "cash") { method = pm; break; }
   if (method == null && methods.Count > 0) method = methods[0];
   Pick(method);
  }

  /// <summary>
  /// Marks the chosen button, rebuilds the quick amounts and re-lays out the amount card. Scan
  /// methods clear and focus the code box. Other methods that are not cash-like get the received
  /// box forced to the payable, since Pay would not accept more than due for them anyway.
  /// </summary>
  void Pick(PayMethod m)
  {
   method = m;
   for (int i = 0; i < methodButtons.Count; i++) methodButtons[i].Selected = ReferenceEquals(methods[i], m);
   BuildQuick();
   LayoutAmount(amountCard.Width, amountCard.Height);
   if (m != null && m.ScanPay)
   {
    codeBox.Text = "";
    codeBox.Box.Focus();
   }
   else if (m != null && !m.CashLike) SyncReceived(true);
   Recalc();
  }

  void BuildQuick()
  {
   // The controls are copied out first, because disposing a WinForms control removes it from its
   // parent's collection, which would disturb iteration over quickPanel.Controls itself.
   Control[] old = new Control[quickPanel.Controls.Count];
   quickPanel.Controls.CopyTo(old, 0);
   foreach (Control c in old) c.Dispose();
   quickPanel.Controls.Clear();
   List<decimal> amounts = new List<decimal>();
   // Voucher methods offer their own denominations; cash-like methods use the global quick
   // amounts. Any other method gets no quick buttons.
   if (method != null && method.Voucher && method.Denominations.Count > 0) amounts.AddRange(method.Denominations);
   else if (method != null && method.CashLike && Api.QuickAmounts != null) amounts.AddRange(Api.QuickAmounts);
   foreach (decimal a in amounts)
   {
    decimal v = a;
    FlatButton b = new FlatButton();
    b.Text = Money.Show(a);
    b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
    b.Click += delegate
    {
     InputBox box = activeField ?? receivedBox;
     box.Text = Money.Input(v);
     box.Box.SelectionStart = box.Text.Length;
    };
    quickPanel.Controls.Add(b);
   }
  }

  /// <summary>
  /// Always starts with 0% ("None") and adds the server's quick discounts after it. Labels use
  /// invariant "0.##", so 12.5 shows as -12.5%. The highlight is restored from presetPct.
  /// </summary>
  void BuildPresets()
  {
   foreach (KeyValuePair<FlatButton, decimal> p in presetButtons) p.Key.Dispose();
   presetButtons.Clear();
   discountPanel.Controls.Clear();
   List<decimal> pcts = new List<decimal> { 0m };
   if (Api.QuickDiscounts != null) pcts.AddRange(Api.QuickDiscounts);
   foreach (decimal pct in pcts)
   {
    decimal v = pct;
    FlatButton b = new FlatButton();
    b.Text = v == 0m ? Lang.L("不打折", "唔打折", "None") : "-" + v.ToString("0.##", CultureInfo.InvariantCulture) + "%";
    b.Font = Theme.FontOf(10.5f, FontStyle.Bold);
    b.Click += delegate { ApplyPreset(v, false); };
    presetButtons.Add(new KeyValuePair<FlatButton, decimal>(b, v));
    discountPanel.Controls.Add(b);
   }
   foreach (KeyValuePair<FlatButton, decimal> p in presetButtons) p.Key.Selected = p.Value == presetPct;
  }

  decimal Sub { get { return preview != null ? preview.SubTotal : 0m; } }

  bool HasMember
  {
   get { return (visit != null && visit.Member != null) || (preview != null && preview.Member != null); }
  }

  decimal Marketing
  {
   // The server-suggested discount counts only while a member is attached, either on the visit or
   // in the preview.
   get { return !HasMember || preview == null ? 0m : preview.SuggestedDiscount; }
  }

  /// <summary>
  /// The total discount is capped at the subtotal. With Sub 100, member discount 15 and manual 90,
  /// Discount is 100, and RenderBill adds the cap note.
  /// </summary>
  decimal Discount { get { return Math.Min(Sub, Marketing + manualDiscount); } }

  decimal Tip
  {
   // Negative tip input is treated as zero.
   get { return !tipEnabled ? 0m : Math.Max(0m, Money.Parse(tipBox.Text)); }
  }

  decimal TaxExempt
  {
   get
   {
    if (preview == null) return 0m;
    decimal cover = 0m;
    // Non-void cover-fee lines are exempt from tax. The larger of their sum and the server's
    // exempt amount is used; the two are not added together.
    foreach (OrderLine l in preview.Lines) if (l.CoverFee && !l.Void) cover += l.Amount;
    return Math.Max(preview.TaxExempt, cover);
   }
  }

  decimal BeforeRound
  {
   // Example: Sub 200, Discount 20, service 18, tax 0, tip 5 and collected 50 give 153, never less
   // than 0.
   get { return Math.Max(0m, Sub - Discount + service + tax + Tip - collected); }
  }

  decimal Payable
  {
   get
   {
    decimal v = BeforeRound;
    // With rounding on, 153.60 becomes 153, and RoundWaiver reports the 0.60 dropped.
    return !roundZero ? v : Math.Floor(v);
   }
  }

  decimal RoundWaiver
  {
   get { return !roundZero ? 0m : Math.Max(0m, BeforeRound - Payable); }
  }

  decimal Received { get { return Money.Parse(receivedBox.Text); } }

  decimal Change
  {
   // Change applies only to cash-like methods, and only to the part of the received amount above
   // the payable.
   get { return method == null || !method.CashLike ? 0m : Math.Max(0m, Received - Payable); }
  }

  /// <summary>
  /// Clicking the preset that is already active (other than 0%) turns it off. The amount is taken
  /// on the subtotal before any member discount: Sub 236.50 at 10% gives 23.65.
  /// </summary>
  void ApplyPreset(decimal pct, bool silent)
  {
   if (!silent && pct == presetPct && pct != 0m) pct = 0m;
   presetPct = pct;
   manualDiscount = pct <= 0m ? 0m : Money.Round(Sub * pct / 100m);
   foreach (KeyValuePair<FlatButton, decimal> p in presetButtons) p.Key.Selected = p.Value == presetPct;
   RecalcFees();
   if (!silent)
   {
    SyncReceived(false);
    Recalc();
   }
  }

  void RecalcFees()
  {
   if (preview == null) return;
   // Without rates, the server's own service and tax figures are used unchanged.
   if (preview.ServiceRate <= 0m && preview.TaxRate <= 0m)
   {
    service = preview.ServiceCharge;
    tax = preview.Tax;
    return;
   }
   // Service is charged on the net after discount, and tax on that net less the exempt amount. Tax
   // is not charged on service. Sub 200, Discount 20, exempt 30 and rates of 10% and 5% give
   // service 18 and tax 7.50.
   decimal net = Math.Max(0m, Sub - Discount);
   decimal taxable = Math.Max(0m, net - TaxExempt);
   service = Money.Round(net * preview.ServiceRate / 100m);
   tax = Money.Round(taxable * preview.TaxRate / 100m);
  }

  void SyncReceived(bool force = false)
  {
   if (paying) return;
   receivedBox.Text = Money.Input(Payable);
   // The text is selected so that the next keypad digit replaces it; OnKey treats a full selection
   // as replace.
   receivedBox.Box.SelectAll();
  }

  void OnKey(String k)
  {
   // Falls back to receivedBox when no box has been focused yet or the active box is hidden, for
   // example the tip box when tips are off.
   InputBox box = activeField ?? receivedBox;
   if (!box.Visible) box = receivedBox;
   // When the whole text is selected, a digit or "." starts over, but "<" still trims the existing
   // text.
   String t = box.Box.SelectionLength == box.Text.Length && box.Text.Length > 0 && k != "<" ? "" : box.Text;
   if (k == "<") t = t.Length > 0 ? t.Substring(0, t.Length - 1) : "";
   else if (k == ".")
   {
    // A dot is only added if none exists and the regional setting allows decimals; on an empty box
    // it becomes "0.".
    if (t.IndexOf('.') < 0 && AppState.Regional.Decimals > 0) t = (t.Length == 0 ? "0" : t) + ".";
   }
   else
   {
    int dot = t.IndexOf('.');
    // Decimal digits are limited to the regional count (at least one): with 2 decimals, "12.34"
    // ignores another digit.
    if (dot >= 0 && t.Length - dot - 1 >= Math.Max(1, AppState.Regional.Decimals)) return;
    // A lone "0" is replaced rather than extended, so "0" then "7" gives "7".
    t = t == "0" ? k : t + k;
   }
   box.Text = t;
   box.Box.SelectionStart = t.Length;
   box.Box.SelectionLength = 0;
  }

  void Recalc()
  {
   if (preview == null)
   {
    dueLabel.Text = "—";
    payBtn.Text = Lang.L("确认收款", "確認收款", "Take payment");
    payBtn.Enabled = false;
    changeLabel.Text = "";
    return;
   }
   decimal due = Payable;
   dueLabel.Text = Money.Show(due);
   decimal recv = Received;
   bool cash = method != null && method.CashLike;
   if (method == null) changeLabel.Text = Lang.L("请选择付款方式", "請選擇付款方式", "Choose a payment method");
   else if (cash && recv > due + 0.005m)
   {
    changeLabel.Text = Lang.L("找零 ", "找續 ", "Change ") + Money.Show(recv - due);
    changeLabel.ForeColor = Theme.Ok;
   }
   else if (recv > 0m && recv < due - 0.005m)
   {
    changeLabel.Text = Lang.L("本次先收 ", "今次先收 ", "Partial · remaining ") + Money.Show(due - recv);
    changeLabel.ForeColor = Theme.Warn;
   }
   else
   {
    changeLabel.Text = "";
    changeLabel.ForeColor = Theme.Ink2;
   }
   payBtn.Text = paying
    ? Lang.L("正在收款…", "正在收款…", "Processing…")
    : Lang.L("确认收款 ", "確認收款 ", "Take ") + Money.Show(method == null || method.ScanPay || recv <= 0m || recv > due ? due : recv);
   payBtn.Enabled = !paying && method != null;
   RenderBill();
  }

  void RenderBill()
  {
   bill.Clear();
   if (preview == null) return;
   bill.Section(Lang.L("菜品", "菜品", "Items"));
   foreach (OrderLine l in preview.Lines)
   {
    if (l.Void) continue;
    String name = l.Name + (l.Weighed ? "  " + l.WeightLabel : "  ×" + l.Qty.ToString());
    // Complimentary lines are listed at zero, in the success color.
    if (l.Gift) bill.Row(name + Lang.L("（赠）", "（贈）", " (comp)"), Money.Show(0m), Theme.Ok);
    else bill.Row(name, Money.Show(l.Amount));
   }
   bill.Section(Lang.L("费用", "費用", "Charges"));
   bill.Row(Lang.L("小计", "小計", "Subtotal"), Money.Show(Sub));
   if (HasMember)
    foreach (Offer o in preview.Offers) bill.Row(o.Name, "-" + Money.Show(o.Amount), Theme.Danger);
   if (manualDiscount > 0m)
    bill.Row(Lang.L("整单折扣 ", "整單折扣 ", "Discount ") + presetPct.ToString("0.##", CultureInfo.InvariantCulture) + "%",
     "-" + Money.Show(manualDiscount), Theme.Danger);
   if (Marketing + manualDiscount > Sub && Sub > 0m)
    bill.Note(Lang.L("优惠已封顶到小计", "優惠已封頂到小計", "Discount capped at the subtotal"));
   // Service and tax rows also appear when a rate exists but the amount works out to zero.
   if (service > 0m || preview.ServiceRate > 0m)
    bill.Row(Lang.L("服务费 ", "服務費 ", "Service ") + preview.ServiceRate.ToString("0.##", CultureInfo.InvariantCulture) + "%", Money.Show(service));
   if (tax > 0m || preview.TaxRate > 0m)
    bill.Row(Lang.L("税 ", "稅 ", "Tax ") + preview.TaxRate.ToString("0.##", CultureInfo.InvariantCulture) + "%", Money.Show(tax));
   if (Tip > 0m) bill.Row(Lang.L("小费", "小費", "Tip"), Money.Show(Tip));
   if (collected > 0m) bill.Row(Lang.L("已收", "已收", "Paid so far"), "-" + Money.Show(collected), Theme.Ok);
   if (RoundWaiver > 0m) bill.Row(Lang.L("抹零", "抹零", "Rounding"), "-" + Money.Show(RoundWaiver), Theme.Danger);
   bill.Row(Lang.L("应收", "應收", "Amount due"), Money.Show(Payable), Theme.Blue);
   // Without a member, the note lists the offers a member would get. With one, the offers are
   // already in the bill rows above.
   if (!HasMember && preview.Offers.Count > 0)
   {
    offerNote.Text = Lang.L("挂会员后可享：", "掛會員後可享：", "With a member: ") +
     String.Join("、", preview.Offers.ConvertAll<String>(delegate(Offer o) { return o.Name + " -" + Money.Show(o.Amount); }).ToArray());
    return;
   }
   if (HasMember && preview.Offers.Count > 0)
   {
    offerNote.Text = Lang.L("已自动应用会员优惠", "已自動應用會員優惠", "Member offers applied automatically");
    return;
   }
   offerNote.Text = "";
  }

  /// <summary>
  /// Binds the picked member on the server for the visit captured here, then reloads, because the
  /// preview's suggested discount and offers depend on the member.
  /// </summary>
  void BindMember()
  {
   if (visit == null || paying) return;
   using (MemberDialog dlg = new MemberDialog())
   {
    if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Picked == null) return;
    Member m = dlg.Picked;
    Visit v = visit;
    Bg.Run(this,
     delegate { return Api.BindMember(v.SessionId, m); },
     delegate(Member saved)
     {
      v.Member = saved;
      ApplyHeader();
      Load();
     },
     delegate(Exception ex) { main.Fail(ex); });
   }
  }

  /// <summary>
  /// Builds a ticket purely from the server preview's figures, such as PayAmount and Discount, with
  /// no local adjustments. Void lines are skipped.
  /// </summary>
  public static TicketDoc DocFromPreview(Visit v, CheckoutPreview p, String title)
  {
   TicketDoc d = new TicketDoc();
   d.Title = title;
   d.Table = v.ZoneName.Length > 0 ? v.ZoneName + " " + v.TableName : v.TableName;
   d.Guests = v.Guests; d.OrderSn = v.SessionSn;
   d.When = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
   d.Cashier = Tickets.Cashier;
   d.Member = Tickets.MemberText(v.Member ?? p.Member);
   d.Note = v.Note;
   d.DueLabel = Lang.L("应付", "應付", "Amount due");
   d.Due = Money.Show(p.PayAmount);
   foreach (OrderLine l in p.Lines) if (!l.Void) d.Lines.Add(Tickets.FromLine(l));
   d.Totals.Add(new KeyValuePair<String, String>(Lang.L("小计", "小計", "Subtotal"), Money.Show(p.SubTotal)));
   if (p.Discount > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("优惠", "優惠", "Discount"), "-" + Money.Show(p.Discount)));
   if (p.ServiceCharge > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("服务费", "服務費", "Service"), Money.Show(p.ServiceCharge)));
   if (p.Tax > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("税", "稅", "Tax"), Money.Show(p.Tax)));
   if (p.Paid > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("已收", "已收", "Paid"), "-" + Money.Show(p.Paid)));
   return d;
  }

  /// <summary>
  /// Reuses the header and lines from DocFromPreview but replaces every total with the local
  /// figures, so manual discount, tip and rounding appear and the due matches Payable.
  /// </summary>
  TicketDoc CurrentDoc(String title)
  {
   TicketDoc d = DocFromPreview(visit, preview, title);
   d.Totals.Clear();
   d.Totals.Add(new KeyValuePair<String, String>(Lang.L("小计", "小計", "Subtotal"), Money.Show(Sub)));
   if (Discount > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("优惠", "優惠", "Discount"), "-" + Money.Show(Discount)));
   if (service > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("服务费", "服務費", "Service"), Money.Show(service)));
   if (tax > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("税", "稅", "Tax"), Money.Show(tax)));
   if (Tip > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("小费", "小費", "Tip"), Money.Show(Tip)));
   if (RoundWaiver > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("抹零", "抹零", "Rounding"), "-" + Money.Show(RoundWaiver)));
   if (collected > 0) d.Totals.Add(new KeyValuePair<String, String>(Lang.L("已收", "已收", "Paid"), "-" + Money.Show(collected)));
   d.Due = Money.Show(Payable);
   return d;
  }

  void PrintPreBill()
  {
   if (preview == null) return;
   Tickets.Print(this, Tickets.Draw(CurrentDoc(Lang.L("预结单", "預結單", "PRE-BILL"))),
    AppState.Device.ReceiptPrinter,
    delegate(Exception ex) { main.Flash(Lang.L("打印失败：", "打印失敗：", "Print failed: ") + ex.Message, true); });
   // This confirmation is shown right after the print call is made; a failure reported through the
   // callback flashes separately.
   main.Flash(Lang.L("预结单已发送到打印机", "預結單已發送到打印機", "Pre-bill sent to printer"), false);
  }

  /// <summary>
  /// Extra fields sent with a payment. deposit_amount is always zero. member_phone is added only
  /// for the "member" method and only when a member with a phone is known.
  /// </summary>
  Dictionary<String, String> Opts()
  {
   Dictionary<String, String> o = new Dictionary<String, String>();
   o["discount_amount"] = Money.Text(Discount);
   o["service_charge"] = Money.Text(service);
   o["tax_amount"] = Money.Text(tax);
   o["tip"] = Money.Text(Tip);
   o["deposit_amount"] = Money.Text(0);
   o["round_waiver"] = Money.Text(RoundWaiver);
   o["change_money"] = Money.Text(Change);
   if (method != null && method.Code == "member")
   {
    Member m = visit.Member ?? (preview == null ? null : preview.Member);
    if (m != null && m.Phone.Length > 0) o["member_phone"] = m.Phone;
   }
   return o;
  }

  /// <summary>
  /// Validates, in order: that a method is chosen, that a member is attached for balance payments,
  /// that a scan code is present, and that any short payment is confirmed. It then sends the charge
  /// with values captured up front, so edits made while the request is out do not change it.
  /// </summary>
  void Pay()
  {
   if (paying || preview == null || visit == null) return;
   if (method == null) { main.Flash(Lang.L("请选择付款方式", "請選擇付款方式", "Choose a payment method"), true); return; }
   decimal due = Payable, recv = Received;
   Dictionary<String, String> opts = Opts();
   if (method.Code == "member" && !opts.ContainsKey("member_phone"))
   {
    main.Flash(Lang.L("会员余额付款要先挂会员", "會員餘額付款要先掛會員", "Attach a member first to pay by balance"), true);
    return;
   }
   string code = "";
   if (method.ScanPay)
   {
    code = codeBox.Text.Trim();
    // Codes shorter than 10 characters are rejected before any request is made.
    if (code.Length < 10)
    {
     main.Flash(Lang.L("请扫顾客的付款码", "請掃顧客嘅付款碼", "Scan the customer's pay code"), true);
     codeBox.Box.Focus();
     return;
    }
    opts["auth_code"] = code;
    if (recv <= 0) recv = due;
   }
   else
   {
    // An empty or zero entry means the full amount due, and methods that are not cash-like are
    // clamped to the due.
    if (recv <= 0 || (!method.CashLike && recv > due)) recv = due;
    if (recv < due - 0.005m)
    {
     string msg = Lang.L("实收 ", "實收 ", "Received ") + Money.Show(recv) +
      Lang.L(" 少于应收 ", " 少過應收 ", " is less than ") + Money.Show(due) +
      Lang.L("。记为部分付款，剩下的继续收？", "。記為部分付款，剩低嘅繼續收？",
       ". Record a partial payment and collect the rest next?");
     if (!Ui.Confirm(FindForm(), msg, false)) return;
    }
   }
   // Asks for confirmation only when nothing is due, nothing has been collected and the subtotal
   // is zero.
   if (due <= 0 && collected <= 0 && Sub <= 0)
    if (!Ui.Confirm(FindForm(), Lang.L("这桌应收为 0，确定结账？", "呢枱應收為 0，確定埋單？",
      "Nothing to charge. Close this bill?"), false)) return;
   if (payKey == null) payKey = Guid.NewGuid().ToString("N");
   string key = payKey;
   long sid = visit.SessionId;
   string payType = method.Code;
   decimal amount = recv;
   PayMethod tender = method;
   SetPaying(true);
   Bg.Run(this,
    delegate { return Api.Pay(sid, payType, amount, opts, key); },
    delegate(Api.PayResult r) { HandlePay(r, tender, opts, amount); },
    delegate(Exception ex) { SetPaying(false); main.Fail(ex); });
  }

  /// <summary>
  /// Locks navigation, member, method and preset buttons while a payment is out; Recalc then
  /// updates the pay button's text and enabled state.
  /// </summary>
  void SetPaying(bool on)
  {
   paying = on;
   backBtn.Enabled = memberBtn.Enabled = !on;
   foreach (FlatButton b in methodButtons) b.Enabled = !on;
   foreach (KeyValuePair<FlatButton, decimal> p in presetButtons) p.Key.Enabled = !on;
   Recalc();
  }

  /// <summary>
  /// Done finishes the bill. Partial records the server's collected total, clears the key for the
  /// next payment and refills the received box with what remains. Failure clears the key and shows
  /// the server message.
  /// </summary>
  void HandlePay(Api.PayResult r, PayMethod tender, Dictionary<String, String> opts, decimal amount)
  {
   switch (r.State)
   {
    case Api.PayState.Done:
     Complete(r, tender, amount);
     break;
    case Api.PayState.Partial:
     payKey = null;
     SetPaying(false);
     collected = r.PaidAmount;
     codeBox.Text = "";
     SyncReceived(false);
     Recalc();
     main.Flash(Lang.L("已收 ", "已收 ", "Collected ") + Money.Show(r.PaidAmount) +
      Lang.L("，还差 ", "，仲差 ", ", remaining ") + Money.Show(r.RemainAmount), false);
     break;
    case Api.PayState.Paying:
     // payKey is left set on this path, so the next Pay sends the same key.
     if (!tender.ScanPay || r.OutTradeNo.Length == 0)
     {
      SetPaying(false);
      main.Flash(Lang.L("付款处理中，请稍后在账单里核对", "付款處理中，請稍後喺賬單核對",
       "Payment pending. Check the bill shortly."), true);
      break;
     }
     // For scan payments, the wait dialog reports whether the payment was confirmed. If not, the
     // cashier can rescan with a fresh key. If it was, Book records it.
     using (ScanWaitDialog w = new ScanWaitDialog(tender, r))
     {
      w.ShowDialog(FindForm());
      if (w.Confirmed == null)
      {
       payKey = null;
       SetPaying(false);
       codeBox.Text = "";
       codeBox.Box.Focus();
       if (w.Error.Length > 0) main.Flash(w.Error, true);
      }
      else Book(w.Confirmed, tender, opts, amount);
     }
     break;
    default:
     payKey = null;
     SetPaying(false);
     main.Flash(r.Message.Length > 0 ? r.Message : Lang.L("支付失败", "支付失敗", "Payment failed"), true);
     if (tender.ScanPay) { codeBox.Text = ""; codeBox.Box.Focus(); }
     break;
   }
  }

  /// <summary>
  /// Records a scan payment that has already been confirmed. It sends the same options without the
  /// auth code, adds the trade references, and uses the charge key with a "-book" suffix. A Paying
  /// or Failed reply, or an exception, only alerts the cashier with the trade number and never
  /// charges again. Any other reply goes back through HandlePay.
  /// </summary>
  void Book(Api.PayResult paid, PayMethod tender, Dictionary<String, String> opts, decimal amount)
  {
   Dictionary<String, String> o = new Dictionary<String, String>(opts);
   o.Remove("auth_code");
   if (paid.OrderSn.Length > 0) o["payment_order"] = paid.OrderSn;
   if (paid.OutTradeNo.Length > 0) o["out_trade_no"] = paid.OutTradeNo;
   if (paid.TransactionId.Length > 0) o["transaction_id"] = paid.TransactionId;
   long sid = visit.SessionId;
   string key = payKey;
   Bg.Run(this,
    delegate { return Api.Pay(sid, tender.Code, amount, o, key + "-book"); },
    delegate(Api.PayResult r)
    {
     if (r.State == Api.PayState.Paying || r.State == Api.PayState.Failed)
     {
      payKey = null;
      SetPaying(false);
      Ui.Alert(FindForm(),
       Lang.L("顾客已付款，但入账没有成功：", "顧客已付款，但入賬未成功：",
        "The customer has paid but the bill was not closed: ") + r.Message +
       "\n" + Lang.L("交易号 ", "交易號 ", "Trade no. ") + paid.OutTradeNo +
       "\n" + Lang.L("请勿重复收款，联系管理员在后台核对。", "請勿重複收款，聯絡管理員喺後台核對。",
       "Do not charge again. Ask a manager to reconcile it in the back office."));
      return;
     }
     HandlePay(r, tender, o, amount);
    },
    delegate(Exception ex)
    {
     payKey = null;
     SetPaying(false);
     Ui.Alert(FindForm(),
      Lang.L("顾客已付款，但入账请求失败：", "顧客已付款，但入賬請求失敗：",
       "The customer has paid but closing the bill failed: ") + ex.Message +
      "\n" + Lang.L("交易号 ", "交易號 ", "Trade no. ") + paid.OutTradeNo +
      "\n" + Lang.L("请勿重复收款，联系管理员在后台核对。", "請勿重複收款，聯絡管理員喺後台核對。",
      "Do not charge again. Ask a manager to reconcile it in the back office."));
    });
  }

  /// <summary>
  /// The receipt total is collected plus the current payable. Server tenders above 0.009 are listed
  /// with the amounts handed over, and their change is summed. Without tenders, a cash-like method
  /// shows the amount received and any other method shows the payable.
  /// </summary>
  void Complete(Api.PayResult r, PayMethod tender, decimal amount)
  {
   payKey = null;
   Visit v = visit;
   TicketDoc d = CurrentDoc(Lang.L("结账单", "結賬單", "RECEIPT"));
   d.DueLabel = Lang.L("实付", "實付", "Total paid");
   d.Due = Money.Show(collected + Payable);
   if (r.OrderSn.Length > 0) d.OrderSn = r.OrderSn;
   List<Tender> parts = r.Tenders.FindAll(delegate(Tender x) { return x.Amount > 0.009m; });
   decimal change;
   if (parts.Count > 0)
   {
    decimal give = 0m;
    foreach (Tender t in parts)
    {
     d.Payments.Add(new KeyValuePair<String, String>(t.Name.Length > 0 ? t.Name : t.PayType, Money.Show(t.Handed)));
     give += t.Change;
    }
    if (give > 0.009m) d.Payments.Add(new KeyValuePair<String, String>(Lang.L("找零", "找續", "Change"), Money.Show(give)));
   }
   else
   {
    d.Payments.Add(new KeyValuePair<String, String>(tender.Label,
     Money.Show(tender.CashLike ? amount : Payable)));
    if (Change > 0) d.Payments.Add(new KeyValuePair<String, String>(Lang.L("找零", "找續", "Change"), Money.Show(Change)));
   }
   d.Footer = AppState.Shop != null && AppState.Shop.Thanks.Length > 0
    ? AppState.Shop.Thanks : Lang.L("谢谢光临，欢迎再来", "多謝光臨，歡迎再來", "Thank you, see you again");
   // Change is read from the received box and method before anything leaves this screen.
   change = Change;
   SetPaying(false);
   if (AppState.Device.AutoPrintReceipt)
   {
    Bitmap bmp = Tickets.Draw(d);
    String printer = AppState.Device.ReceiptPrinter;
    bool kick = tender.CashLike;
    // Printing runs in the background and disposes the bitmap afterwards. For cash-like methods
    // the cash drawer is kicked, but only when a printer is named and it is not an LPT port.
    Bg.Run(this,
     delegate
     {
      using (bmp) DocPrinter.PrintBitmap(bmp, printer);
      if (kick && printer.Length > 0 && !DocPrinter.IsLptPort(printer))
       RawPrinter.KickDrawer(printer);
     },
     null,
     delegate(Exception ex) { main.Flash(Lang.L("小票打印失败：", "小票打印失敗：", "Receipt failed: ") + ex.Message, true); });
   }
   String msg = Lang.L("桌 ", "枱 ", "Table ") + v.TableName +
    Lang.L(" 已结账", " 已埋單", " paid") +
    (change > 0 ? Lang.L("，找零 ", "，找續 ", ", change ") + Money.Show(change) : "");
   // A non-zero change amount is also shown in a modal alert before the screen moves to the floor.
   if (change > 0)
    Ui.Alert(FindForm(), Lang.L("找零 ", "找續 ", "Change due: ") + Money.Show(change),
     Lang.L("收款成功", "收款成功", "Payment complete"));
   main.Flash(msg, false);
   main.ShowFloor();
  }
 }
}
