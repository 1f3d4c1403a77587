/*
 * Custom-drawn WinForms controls that take their colors from Theme and draw rounded chrome with
 * Theme.FillRound. Each control first clears to Ui.BackOf(Parent) so the anti-aliased corners
 * blend with whatever sits behind it. FlatButton picks its colors from its enabled, selected,
 * tone, hover and pressed state, then centers an icon, label and hint. InputBox and PickCombo
 * place a native TextBox or ComboBox inside a painted panel. AccountPick embeds an InputBox with
 * PaintChrome off next to a grouped FlatButton, paints their shared frame itself, and repaints
 * when the field raises ChromeChanged. ToggleRow and Segmented are fully owner-drawn and raise
 * Changed only through their value setters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalriBex.Catering
{
    /// <summary>Flat 1px rounded button drawn in one of several tones; Secondary carries a border, Primary/Dark do not.</summary>
    internal class FlatButton : Control, IButtonControl
    {
        /// <summary>
        /// Pointer state: hover is set on mouse enter and cleared on leave, and down is set only by
        /// the left button and cleared on release or leave. In Colors, selected takes precedence
        /// over the tone colors.
        /// </summary>
        bool selected, hover, down;
        Image icon;
        bool embedGroup;
        /// <summary>
        /// Secondary is the bordered style, handled by the default branch of Colors.
        /// </summary>
        Tone tone = Tone.Secondary;

        public FlatButton()
        {
            // UserPaint with double buffering means OnPaint draws everything;
            // SupportsTransparentBackColor lets the button accept a transparent BackColor.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the button does not move keyboard focus onto it; a quick
            // second click is not reported as a DoubleClick.
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            Cursor = Cursors.Hand;
            Font = Theme.FontOf(11f, FontStyle.Bold);
            Size = new Size(120, 44);
            Margin = new Padding(4);
        }

        /// <summary>Color scheme of the button; Primary and Dark are filled only, without a border.</summary>
        public Tone Tone
        {
            get { return tone; }
            // Invalidates on every set, even when the value is unchanged, unlike Selected.
            set { tone = value; Invalidate(); }
        }

        public bool Selected
        {
            get { return selected; }
            // Repaints only on an actual change.
            set { if (selected != value) { selected = value; Invalidate(); } }
        }

        string hint = "";
        /// <summary>Muted end hint (keyboard shortcut), drawn right of the label.</summary>
        public string Hint
        {
            get { return hint; }
            // Null is stored as empty, so the hint.Length checks in PreferredWidth and OnPaint
            // never see null.
            set { hint = value ?? ""; Invalidate(); }
        }

        string glyph = "";
        /// <summary>Built-in vector glyph kind, drawn by UiIcons.</summary>
        public string Glyph { get { return glyph; } set { glyph = value ?? ""; Invalidate(); } }

        /// <summary>Optional image icon; drawn before the text or centered alone for icon-only buttons.</summary>
        public Image Icon { get { return icon; } set { icon = value; Invalidate(); } }

        /// <summary>
        /// Defaults to 8; it is only passed to Theme.FillRound when EmbedGroup is false.
        /// </summary>
        int radius = 8;
        /// <summary>Corner radius; 0 gives a flat rectangle (used by the account dropdown's embedded drop button).</summary>
        public int Radius { get { return radius; } set { radius = value; Invalidate(); } }

        /// <summary>
        /// When true, OnPaint ignores Radius and the tone fill and draws a square fill with a
        /// leading divider line.
        /// </summary>
        public bool EmbedGroup { get { return embedGroup; } set { embedGroup = value; Invalidate(); } }

        /// <summary>
        /// IButtonControl member; a value other than None is copied to the owning form when the
        /// button is clicked.
        /// </summary>
        public DialogResult DialogResult { get; set; }
        public void NotifyDefault(bool value) { }
        /// <summary>
        /// A programmatic click goes through OnClick, so Click handlers and the DialogResult step
        /// both run, but only while the button is enabled and visible.
        /// </summary>
        public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // None leaves the form's DialogResult untouched; any other value is assigned to the
            // form that FindForm returns, if there is one.
            if (DialogResult != DialogResult.None)
            {
                Form form = FindForm();
                if (form != null) form.DialogResult = DialogResult;
            }
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button shows the pressed state; other buttons still reach the base
        /// handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        /// <summary>Natural width for flow layouts (label + padding + optional hint gap).</summary>
        public int PreferredWidth(int padding)
        {
            // Worked example: a 60px label with padding 32 gives 92, a 30px hint adds 38 for 130,
            // and an icon or glyph adds 26 for 156.
            int w = TextRenderer.MeasureText(Text ?? "", Font).Width + padding;
            if (hint.Length > 0)
                using (Font hintFont = HintFont())
                    w += TextRenderer.MeasureText(hint, hintFont).Width + 8;
            if (icon != null || glyph.Length > 0) w += 22 + 4; // icon (22) + gap before (4)
            return w;
        }

        Font HintFont()
        {
            // Divides the point size by AppState.UiScale, subtracts 2 and floors the result at 8,
            // so an 11pt font at scale 1 gives 9pt. The caller owns and disposes the returned
            // font.
            return Theme.FontOf(Math.Max(8f, Font.SizeInPoints / AppState.UiScale - 2f), FontStyle.Regular);
        }

        void Colors(out Color fill, out Color border, out Color fore, out Color sub)
        {
            // Precedence is disabled, then selected, then tone; hover and down only affect the
            // selected and tone branches.
            if (!Enabled)
            {
                fill = Theme.Soft;
                border = Theme.Soft;
                fore = Theme.Subtle;
                sub = Theme.Subtle;
                return;
            }
            if (selected)
            {
                // A selected button ignores hover and only shifts toward Blue by a factor of 0.12
                // while pressed.
                fill = down ? Theme.Mix(Theme.BlueSoft, Theme.Blue, 0.12f) : Theme.BlueSoft;
                border = Theme.Blue; fore = Theme.Blue; sub = Theme.Blue;
                return;
            }
            switch (tone)
            {
                case Tone.Primary:
                    // Every tone branch chooses pressed over hover over resting for the fill.
                    fill = down ? Theme.BluePress : hover ? Theme.BlueHover : Theme.Blue;
                    // The transparent border reaches FillRound, so Primary and Dark show no
                    // outline.
                    border = Color.Transparent;
                    fore = Color.White;
                    // sub is the hint color; here it is semi-transparent white.
                    sub = Color.FromArgb(200, 255, 255, 255);
                    return;
                case Tone.Dark:
                    fill = down ? Color.Black : hover ? Theme.Ink2 : Theme.Dark;
                    border = Color.Transparent;
                    fore = Color.White;
                    sub = Color.FromArgb(180, 255, 255, 255);
                    return;
                case Tone.Ghost:
                    fill = down ? Theme.Line : hover ? Theme.Soft : Color.Transparent;
                    border = Color.Transparent;
                    fore = Theme.Ink2;
                    sub = Theme.Subtle;
                    return;
                case Tone.Danger:
                    fill = down ? Color.FromArgb(254, 226, 226) : hover ? Theme.DangerSoft : Theme.Card;
                    border = Color.FromArgb(252, 202, 202);
                    fore = Theme.Danger;
                    sub = Color.FromArgb(248, 113, 113);
                    return;
                case Tone.Warn:
                    fill = down ? Color.FromArgb(254, 243, 199) : hover ? Theme.WarnSoft : Theme.Card;
                    border = Color.FromArgb(253, 230, 138);
                    fore = Theme.Warn;
                    sub = Theme.Warn;
                    return;
                // Secondary and any unlisted tone land here; this is the only branch whose border
                // also changes on hover.
                default:
                    fill = down ? Theme.Soft : hover ? Theme.Hover : Theme.Card;
                    border = hover ? Theme.LineStrong : Theme.Line;
                    fore = Theme.Ink;
                    sub = Theme.Subtle;
                    return;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clear to the parent's backing so the anti-aliased rounded corners blend in.
            g.Clear(Ui.BackOf(Parent));

            Color fill, border, fore, sub;
            Colors(out fill, out border, out fore, out sub);
            // Inset by half a pixel so 1px strokes land on pixel centers, and shrunk so the right
            // and bottom strokes stay inside the client area.
            RectangleF rf = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            if (embedGroup)
            {
                // Embedded half of a grouped field: square fill with a hairline divider on its leading edge.
                if (down)
                    fill = Theme.Soft;
                else if (hover)
                    fill = Theme.Hover;
                else
                    fill = Theme.Card;
                // Skips painting when the fill is fully transparent.
                if (fill.A > 0)
                {
                    using (SolidBrush sb = new SolidBrush(fill))
                        g.FillRectangle(sb, 0, 0, Width, Height);
                }
                // The divider is inset at least 4px from the top and bottom; a 32px-tall button
                // gives insetV 5 and a line from y 5 to y 27.
                int insetV = Math.Max(4, Height / 6);
                using (Pen dividerPen = new Pen(Theme.Line))
                    g.DrawLine(dividerPen, 0, insetV, 0, Height - insetV);
            }
            else Theme.FillRound(g, fill, border, rf, radius);

            string text = Text ?? "";
            // Measured with NoPadding so the width is tight enough to center the content block
            // exactly.
            Size textSize = TextRenderer.MeasureText(g, text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
            int hintW = 0;
            Font hintFont = null;
            if (hint.Length > 0)
            {
                hintFont = HintFont();
                // The stored hint width includes 6px of spacing.
                hintW = TextRenderer.MeasureText(g, hint, hintFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width + 6;
            }
            // Icon/glyph renders before the label, then the label, then the optional hint.
            int iconSize = (icon != null || glyph.Length > 0) ? Math.Min(22, Height - 12) : 0;
            // The gap is used only when both an icon and a label exist, so an icon-only button
            // centers the icon alone.
            int iconGap = (iconSize > 0 && text.Length > 0) ? 8 : 0;
            int contentW = iconSize + iconGap + textSize.Width + hintW;
            // Keeps an 8px margin on each side: content 110px wide in a 120px button exceeds 104,
            // so it takes the wrap path, which draws only the label.
            if (contentW > Width - 16 && text.Length > 0)
            {
                // Too narrow for one line — wrap rather than overflow past the border.
                Rectangle wrapR = new Rectangle(8, 2, Width - 16, Height - 4);
                Theme.Text(g, text, Font, fore, wrapR,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
            else
            {
                // Left edge of the centered block; content 80px wide in a 120px button starts at x
                // 20.
                int x = (Width - contentW) / 2;
                if (iconSize > 0)
                {
                    Rectangle iconR = new Rectangle(x, (Height - iconSize) / 2, iconSize, iconSize);
                    if (icon != null) g.DrawImage(icon, iconR);
                    else UiIcons.Draw(g, glyph, iconR, fore);
                    x += iconSize + iconGap;
                }
                if (text.Length > 0)
                {
                    // The label is drawn into a rectangle 2px wider than its measured width.
                    Theme.Text(g, text, Font, fore,
                        new Rectangle(x, 0, textSize.Width + 2, Height), TextFormatFlags.VerticalCenter);
                    x += textSize.Width + 6;
                }
                if (hintFont != null)
                    Theme.Text(g, hint, hintFont, sub, new Rectangle(x, 1, hintW, Height), TextFormatFlags.VerticalCenter);
            }
            // The hint font is created on each paint and disposed here, including on the wrap path
            // where it is not drawn.
            if (hintFont != null) hintFont.Dispose();
        }
    }

    /// <summary>Rounded, bordered card backing — replaces the GroupBox chrome. Pads its content so children sit inside.</summary>
    internal class CardPanel : Panel
    {
        /// <summary>
        /// These are public fields, not properties, so changing them does not repaint until
        /// something invalidates the panel.
        /// </summary>
        public int Radius = 12;
        public Color Border = Theme.Line;
        public Color Fill = Theme.Card;

        public CardPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // BackColor is ambient, so children that do not set their own BackColor show the card
            // color.
            BackColor = Theme.Card;
            // The 16px padding keeps docked children clear of the rounded corners and border.
            Padding = new Padding(16);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clear to the parent's backing so the anti-aliased rounded corners blend in.
            e.Graphics.Clear(Ui.BackOf(Parent));
            // Uses the same half-pixel inset as FlatButton so the border stroke stays inside the
            // bounds.
            Theme.FillRound(e.Graphics, Fill, Border, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Radius);
        }
    }

    /// <summary>
    /// Text field drawn as a rounded bordered frame with a borderless TextBox embedded inside its padding, an optional
    /// leading icon and a cue-banner placeholder.
    /// </summary>
    public class InputBox : Panel
    {
        public const int FrameInset = 4;
        /// <summary>
        /// Exposed so callers can use the TextBox directly; the panel's Text reads and writes it.
        /// </summary>
        public readonly TextBox Box = new TextBox();
        bool focused;

        string placeholder = "";
        string iconKind = "";
        int rightPad = 12;
        bool paintChrome = true;

        public InputBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Card;
            Box.ForeColor = Theme.Ink;
            Box.Font = Theme.FontOf(12f, FontStyle.Regular);
            Controls.Add(Box);
            // Focus is tracked from the inner TextBox. ChromeChanged lets an owner that paints the
            // frame, such as AccountPick, repaint with it.
            Box.Enter += (a, b) => { focused = true; Invalidate(); OnChromeChanged(); };
            Box.Leave += (a, b) => { focused = false; Invalidate(); OnChromeChanged(); };
            // The cue banner is stored in the native window, so it is reapplied each time the
            // TextBox handle is created, including after a handle recreate.
            Box.HandleCreated += (a, b) => ApplyCue();
            Height = 44;
            Cursor = Cursors.IBeam;
        }

        public string Placeholder
        {
            get { return placeholder; }
            set { placeholder = value ?? ""; ApplyCue(); }
        }

        /// <summary>Optional leading vector icon id (e.g. "user"); the text box is inset to make room for it.</summary>
        public string IconKind
        {
            get { return iconKind; }
            set { iconKind = value ?? ""; LayoutBox(); Invalidate(); }
        }

        /// <summary>Extra horizontal room on the right for a trailing button overlay; floored at the default gutter.</summary>
        public int RightPad
        {
            get { return rightPad; }
            // Floored at 12, so setting 8 stores 12; relayout follows immediately.
            set { rightPad = Math.Max(12, value); LayoutBox(); }
        }

        /// <summary>When false, the owner paints the border chrome (e.g. a field with an attached dropdown button).</summary>
        public bool PaintChrome
        {
            get { return paintChrome; }
            // Only switches frame painting; the text box position is recomputed on the next
            // LayoutBox call (resize, IconKind, RightPad or BoxFont).
            set { paintChrome = value; BackColor = Theme.Card; Invalidate(); }
        }

        /// <summary>
        /// Read by AccountPick to paint its shared frame in the focused style.
        /// </summary>
        public bool FocusedChrome { get { return focused; } }

        public override string Text
        {
            // Both get and set go to the inner TextBox; the panel keeps no text of its own.
            get { return Box.Text; }
            set { Box.Text = value; }
        }

        public Font BoxFont
        {
            get { return Box.Font; }
            set { Box.Font = value; LayoutBox(); }
        }

        public event Action ChromeChanged;
        void OnChromeChanged() { if (ChromeChanged != null) ChromeChanged(); }

        void ApplyCue()
        {
            // Without a handle the message is skipped; the HandleCreated hook applies the current
            // placeholder later.
            if (!Box.IsHandleCreated) return;
            // EM_SETCUEBANNER
            Native.SendMessage(Box.Handle, 0x1501, (IntPtr)1, placeholder);
        }

        /// <summary>
        /// A click on the padding around the text box passes focus to it.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Box.Focus(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutBox(); }

        /// <summary>Insets the borderless TextBox inside the field padding at its PreferredHeight, vertically centered.</summary>
        void LayoutBox()
        {
            // Without its own chrome the content shifts 4px left: with an icon, left is 40 when
            // chrome is painted and 36 when it is not.
            int inset = paintChrome ? 0 : 4;
            int left = (iconKind.Length > 0 ? 40 : 14) - inset;
            int boxH = Box.PreferredHeight;
            // Top is clamped to at least 2 and width to at least 20. For example, Height 44 with a
            // PreferredHeight of 20 gives top 12, and Width 300 with no icon and rightPad 12 gives
            // width 274.
            Box.SetBounds(left, Math.Max(2, (Height - boxH) / 2), Math.Max(20, Width - left - rightPad), boxH);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            if (paintChrome)
                PaintFrame(g, new Rectangle(0, 0, Width, Height), focused);

            if (iconKind.Length > 0)
            {
                // Shifted left when the owner paints the chrome, matching the text box inset.
                int ix = 13 - (paintChrome ? 0 : 4);
                // An 18px icon, vertically centered, that turns blue with focus to match the
                // frame.
                UiIcons.Draw(g, iconKind, new Rectangle(ix, (Height - 18) / 2, 18, 18), focused ? Theme.Blue : Theme.Subtle);
            }
        }

        /// <summary>Strokes the rounded field frame; when focused the border turns blue with a second ring 1px inside.</summary>
        public static void PaintFrame(Graphics g, Rectangle bounds, bool focused)
        {
            Color border = focused ? Theme.Blue : Theme.LineStrong;
            Theme.FillRound(g, Theme.Card, border, new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1.5f, bounds.Height - 1.5f), 8f);
            if (!focused) return;
            // A second blue ring 1px in gives the focused state a heavier border.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Radius 7 is one less than the outer 8 because this ring sits one pixel further in,
            // which keeps the two rings concentric.
            using (GraphicsPath p = Theme.Round(new RectangleF(bounds.X + 1.5f, bounds.Y + 1.5f, bounds.Width - 3.5f, bounds.Height - 3.5f), 7f))
            using (Pen tint = new Pen(Theme.Blue, 1f))
                g.DrawPath(tint, p);
        }
    }

    /// <summary>Flat combo with an attached dropdown button on its right. Pass editable=false for a strict picklist
    /// (DropDownList); true for a typeable combo.</summary>
    public sealed class PickCombo : Panel
    {
        public readonly ComboBox Box = new ComboBox();
        readonly FlatButton drop = new FlatButton();
        readonly int btnW;

        /// <summary>
        /// Scales design pixels by AppState.UiScale and truncates, so 56 at scale 1.25 gives 70.
        /// </summary>
        static int S(int px) { return (int)(px * AppState.UiScale); }

        public PickCombo(bool editable)
        {
            // The button width is scaled once, at construction.
            btnW = S(56);
            Height = S(44);
            BackColor = Theme.Card;
            Box.FlatStyle = FlatStyle.Flat;
            Box.Font = Theme.FontOf(11f, FontStyle.Regular);
            Box.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            // With IntegralHeight off, the drop-down list height is not snapped to whole items.
            Box.IntegralHeight = false;
            drop.Tone = Tone.Secondary;
            drop.Glyph = "down";
            drop.Text = "";
            // Focuses the combo first, then toggles DroppedDown to open or close the list.
            drop.Click += (a, b) => { Box.Focus(); Box.DroppedDown = !Box.DroppedDown; };
            Controls.Add(Box);
            Controls.Add(drop);
            // The button was added after the combo and is brought to the front, so it covers the
            // right end of the full-width combo.
            drop.BringToFront();
            Resize += (a, b) => LayoutInner();
        }

        void LayoutInner()
        {
            int btnH = Height;
            drop.SetBounds(Width - btnW, 0, btnW, btnH);
            // The combo starts 1px left of the panel and is 1px wider than it, with a 1px margin
            // at top and bottom.
            Box.SetBounds(-1, 1, Width + 1, btnH - 2);
        }

        public override string Text
        {
            get { return Box.Text; }
            set { Box.Text = value ?? ""; }
        }
    }

    /// <summary>
    /// Username field with a down-chevron drop button that lists the saved usernames; picking one fills the field.
    /// Painted as one rounded frame around the embedded InputBox and button.
    /// </summary>
    public sealed class AccountPick : Panel
    {
        static int S(int px) { return (int)(px * AppState.UiScale); }

        public readonly InputBox Field;
        readonly FlatButton drop;
        readonly int btnW;
        /// <summary>
        /// Raised after the field text has been set from the chosen menu item.
        /// </summary>
        public event Action<SavedLogin> Picked;

        public AccountPick()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = S(52);
            BackColor = Theme.Card;
            btnW = S(44);
            Field = Ui.Input("", "user", 13f);
            // Frame painting is turned off on the field because this panel paints one frame around
            // both the field and the button.
            Field.PaintChrome = false;
            Field.RightPad = 12;
            // Repaints this panel when the field gains or loses focus, so the shared frame shows
            // the focus state.
            Field.ChromeChanged += () => Invalidate();
            drop = new FlatButton();
            drop.Tone = Tone.Secondary;
            drop.Glyph = "down";
            drop.Text = "";
            // Grouped mode gives the button a square look with a divider, and Radius 0 removes its
            // rounded corners.
            drop.EmbedGroup = true;
            drop.Radius = 0;
            drop.Click += (a, b) => OpenMenu();
            Controls.Add(Field);
            Controls.Add(drop);
            drop.BringToFront();
            Resize += (a, b) => LayoutInner();
            // Built once here so the drop button starts disabled when there are no saved logins.
            RebuildMenu();
        }

        void LayoutInner()
        {
            int inset = 4;
            // The field is inset 4px on every side; a height of 52 gives a 44px field.
            int fh = Math.Max(16, Height - (inset * 2));
            Field.SetBounds(inset, inset, Math.Max(20, Width - btnW - inset), fh);
            // Width 300, btnW 44 and Height 52 give a button at x 256, 34 wide, from y 10 with
            // height 32; the field spans x 4 to 256.
            drop.SetBounds(Math.Max(0, Width - btnW), 10, Math.Max(16, btnW - 10), Math.Max(16, Height - 20));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            // The frame follows the field's focus state, not this panel's.
            InputBox.PaintFrame(g, new Rectangle(0, 0, Width, Height), Field.FocusedChrome);
        }

        /// <summary>
        /// Gives callers the underlying TextBox of the embedded field.
        /// </summary>
        public TextBox Box { get { return Field.Box; } }

        public override string Text
        {
            get { return Field.Text; }
            set { Field.Text = value ?? ""; }
        }

        public string Placeholder
        {
            // Write-only; it forwards to the field's cue banner.
            set { Field.Placeholder = value; }
        }

        /// <summary>
        /// RebuildMenu copies Enabled onto the drop button when logins exist, so disabling the
        /// panel also disables the button.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Field.Enabled = Enabled; RebuildMenu(); }

        void OpenMenu()
        {
            // Rebuilt on every open so logins saved since the last open are listed.
            RebuildMenu();
            // The menu can be empty even when logins exist, if every username is blank.
            if (menu.Items.Count == 0) return;
            // Shown just below the panel, aligned with the drop button's left edge.
            menu.Show(this, new Point(drop.Left, Height));
        }

        readonly ContextMenuStrip menu = new ContextMenuStrip();

        protected override void Dispose(bool disposing)
        {
            // The menu is not in Controls, so this panel disposes it explicitly.
            if (disposing) menu.Dispose();
            base.Dispose(disposing);
        }

        public void RebuildMenu()
        {
            while (menu.Items.Count > 0) menu.Items[0].Dispose();   // disposing takes each item off the menu
            List<SavedLogin> logins = AppState.Device.SavedLogins;
            // A null or empty list disables the drop button and leaves the menu empty.
            if (logins == null || logins.Count == 0) { drop.Enabled = false; return; }

            foreach (SavedLogin login in logins)
            {
                // Blank usernames are skipped, so no empty menu entries appear.
                if (string.IsNullOrWhiteSpace(login.Username)) continue;
                ToolStripMenuItem item = new ToolStripMenuItem(login.Username);
                // A loop-local copy, so each handler captures its own login.
                SavedLogin pick = login;
                item.Click += (a, b) => { PosSounds.PlayClick(); Apply(pick); };
                menu.Items.Add(item);
            }
            drop.Enabled = Enabled;
        }

        void Apply(SavedLogin login)
        {
            if (login == null) return;
            // The text is set before Picked is raised, so handlers see the new username.
            Text = login.Username;
            if (Picked != null) Picked(login);
        }
    }

    /// <summary>A labeled switch row with no visible native control.</summary>
    class ToggleRow : Control
    {
        /// <summary>
        /// Changed is raised only through the Checked setter, never from the constructor.
        /// </summary>
        bool on;
        public event Action<bool> Changed;
        public ToggleRow(string text, bool value)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            Text = text;
            on = value;
            Height = 44;
            Cursor = Cursors.Hand;
            Font = Theme.FontOf(11f, FontStyle.Regular);
        }
        /// <summary>
        /// An optional second line; when it is non-empty the label moves to the top half. It is a
        /// field, so setting it does not repaint.
        /// </summary>
        public string Note = "";

        public bool Checked
        {
            get { return on; }
            // Fires only on a real change, and fires for code-driven sets as well as clicks.
            set { if (on != value) { on = value; Invalidate(); if (Changed != null) Changed(on); } }
        }

        /// <summary>
        /// Each click flips the state through the setter, so Changed is raised.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Checked = !Checked; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            int w = 40, h = 22;
            // A 40x22 track at the right edge with a 2px margin, vertically centered; a radius of
            // h/2 makes it a pill.
            RectangleF track = new RectangleF(Width - w - 2, (Height - h) / 2f, w, h);
            Theme.FillRound(g, on ? Theme.Blue : Theme.LineStrong, Color.Transparent, track, h / 2f);
            // Knob sits at the right end of the track when on, at the left end when off.
            float knob = h - 4;
            float knobX = on ? track.Right - knob - 2 : track.X + 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush kb = new SolidBrush(Color.White))
                g.FillEllipse(kb, knobX, track.Y + 2, knob, knob);
            // The text stops 12px before the track so it never runs under the switch.
            Rectangle textR = new Rectangle(0, 0, Width - w - 12, Height);
            if (Note.Length > 0)
            {
                // With a note, the label is bottom-aligned in the top half and the 9pt note fills
                // the bottom half.
                Theme.Text(g, Text, Font, Theme.Ink, new Rectangle(0, 2, textR.Width, Height / 2), TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                using (Font small = Theme.FontOf(9f, FontStyle.Regular))
                    Theme.Text(g, Note, small, Theme.Muted, new Rectangle(0, Height / 2 + 2, textR.Width, Height / 2 - 2), TextFormatFlags.EndEllipsis);
            }
            else
                Theme.Text(g, Text, Font, Theme.Ink, textR, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Two-or-more-way segmented control: one shared track, the selected segment floats as a card.</summary>
    class Segmented : Control
    {
        /// <summary>
        /// index stays within range for non-empty options; with no options it is 0 and painting
        /// stops after the track.
        /// </summary>
        readonly string[] options; int index;
        public event Action<int> Changed;

        public Segmented(string[] options, int selected)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, false);
            this.options = options ?? new string[0];
            // Clamped to a valid index: selected 5 with three options gives 2, and empty options
            // give 0.
            index = Math.Max(0, Math.Min(this.options.Length - 1, selected));
            Height = 38; Cursor = Cursors.Hand;
            Font = Theme.FontOf(10.5f, FontStyle.Bold);
        }

        public int SelectedIndex
        {
            get { return index; }
            // Out-of-range or unchanged values are ignored without raising Changed.
            set { if (value < 0 || value >= options.Length || value == index) return; index = value; Invalidate(); if (Changed != null) Changed(index); }
        }

        /// <summary>Move the highlight without raising Changed — for code-driven moves (a coupled segment following another).</summary>
        public void SetQuiet(int value)
        {
            if (value < 0 || value >= options.Length || value == index) return;
            index = value; Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (options.Length == 0) return;
            // Maps x to a segment by proportion: width 300, three options and a click at x 150
            // give 450/300 = 1, the second segment. The clamps handle the edge pixels and a zero
            // width.
            SelectedIndex = Math.Min(options.Length - 1, Math.Max(0, e.X * options.Length / Math.Max(1, Width)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(Parent));
            Theme.FillRound(g, Theme.Soft, Theme.Line, new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 8);
            if (options.Length == 0) return;
            // Segments share the width minus 3px on each side; width 306 with three options gives
            // 100px segments starting at 3, 103 and 203.
            float sw = (Width - 6f) / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                RectangleF r = new RectangleF(3 + i * sw, 3, sw, Height - 6);
                // Only the selected segment gets the raised card fill and a stronger border; the
                // others show the shared track.
                if (i == index) Theme.FillRound(g, Theme.Card, Theme.LineStrong, r, 6);
                Theme.Text(g, options[i], Font, i == index ? Theme.Ink : Theme.Muted, Rectangle.Round(r), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
