/*
 * Four owner-drawn WinForms controls that read colors from Theme.P each time they paint: a
 * clickable button, a bordered text field wrapping a borderless TextBox, a notice strip with an
 * optional link-style action, and a plain panel with optional hairline edges. Each turns on
 * UserPaint and double buffering and repaints through Invalidate when its state changes. MoButton
 * sets its own Size in Relayout from GetPreferredSize, so anything that changes its width must end
 * in Relayout. Banner reuses a MoButton as its action and recomputes its height in OnLayout, and
 * InputBox follows Theme.Changed until it is disposed.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace GalroDex.App.Ui;

/// <summary>A button drawn entirely in paint (the original look: flat, rounded, accent-filled for
/// the primary). OptimizedDoubleBuffer keeps it flicker-free; Click + Space/Enter
/// works through OnClick, so it counts as a keyboard native button. Fluent mark = the Segoe Fluent
/// glyph drawn before the text.</summary>
internal sealed class MoButton : Control
{
    public enum Kinds { Primary, Secondary, Subtle, Link }
    /// <summary>
    /// The setter only repaints; the Link height and padding and the Primary font take effect on
    /// size only when Relayout next runs.
    /// </summary>
    [DefaultValue(Kinds.Subtle)] public Kinds Kind { get => _kind; set { _kind = value; Invalidate(); } }
    private Kinds _kind = Kinds.Subtle;
    /// <summary>
    /// Point size handed to the Theme fonts in FontAt; like IconOnly, setting it does not resize
    /// the button until Relayout runs.
    /// </summary>
    public float TextPoints { get; set; } = 9.5f;
    public string? Glyph { get => _glyph; set { _glyph = value; Relayout(); } }
    public bool IconOnly { get; set; }
    /// <summary>Tooltip text; icon-only buttons without one fall back to their text.</summary>
    public string? Tip { get; set; }
    /// <summary>
    /// One static ToolTip is shared by every MoButton, with SetToolTip keyed per control.
    /// </summary>
    private static readonly ToolTip Tips = new() { InitialDelay = 400 };

    private bool _hover, _down;
    private string? _glyph;

    public MoButton(string text, Kinds kind = Kinds.Subtle, string? glyph = null)
    {
        // Selectable lets the button take focus, StandardClick turns mouse clicks into Click, and
        // SupportsTransparentBackColor is required for the Transparent BackColor set below.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        Text = text; _kind = kind; _glyph = glyph;
        Cursor = Cursors.Hand; TabStop = true; AccessibleRole = AccessibleRole.PushButton;
        BackColor = Color.Transparent;
        Margin = new Padding(2);
        Relayout();
    }

    /// <summary>
    /// AccessibleName mirrors the label so assistive tools read it, and the new text width needs a
    /// resize.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Relayout(); }

    // Reflow after the DPI is known: construction, re-parenting across monitors, and PerMonitorV2
    // DPI changes the form didn't re-apply metrics for — all must not leave the width stale.
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Relayout(); }
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); Relayout(); }

    protected override void OnEnabledChanged(EventArgs e) // disabled gets the default cursor, not the hand
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    public void Relayout()
    {
        // An explicit Tip wins and icon-only buttons fall back to Text; when the result is empty
        // SetToolTip is not called, so any earlier tip stays attached.
        var tip = Tip ?? (IconOnly ? Text : null);
        if (!string.IsNullOrEmpty(tip)) Tips.SetToolTip(this, tip);
        // PreferredSize calls GetPreferredSize below.
        Size = PreferredSize;
        Invalidate();
    }

    /// <summary>
    /// A glyph needs both a glyph string and an icon font; without the font an icon-only button is
    /// measured and drawn as a text button.
    /// </summary>
    private bool ShowGlyph => _glyph is not null && Theme.IconFamily is not null;

    public override Size GetPreferredSize(Size proposed)
    {
        var dpi = Theme.Dpi(this);
        // Example with Theme.S inputs written as-is: a Subtle button with a glyph and text
        // measuring 60 gets width 12*2 + 60 + 16 + 8 = 108 and height 32.
        var h = Theme.S(this, Kind == Kinds.Link ? 24 : 32);
        if (IconOnly && ShowGlyph) return new Size(h, h);
        var pad = Theme.S(this, Kind == Kinds.Link ? 2 : 12) * 2;
        // Text is measured unless the glyph alone is shown.
        if (!IconOnly || !ShowGlyph)
            pad += TextRenderer.MeasureText(Text, FontAt(dpi), new Size(int.MaxValue, int.MaxValue),
                                            TextFormatFlags.NoPadding).Width;
        if (ShowGlyph) pad += Theme.S(this, 16) + (IconOnly ? 0 : Theme.S(this, 8));
        return new Size(pad, h);
    }

    private Font FontAt(int dpi) => Kind == Kinds.Primary
        ? Theme.Semibold(dpi, TextPoints) : Theme.Font(dpi, TextPoints);

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button arms the pressed look, but any button release clears it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter and Space click on key down, so key auto-repeat repeats the click.
        if (e.KeyCode is Keys.Enter or Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.P; var g = e.Graphics; var dpi = Theme.Dpi(this);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Offsetting by half a pixel and shrinking by one keeps the antialiased one-pixel outline
        // inside the control.
        var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        Color fg;
        switch (Kind)
        {
            case Kinds.Primary:
                var bg = Theme.Dark ? p.Orange : p.Accent;
                // Disabled blends halfway toward the window color, pressed darkens by 18% and
                // hover by 9%; a channel of 200 pressed becomes 200 + (0 - 200) * .18 = 164.
                var fill = !Enabled ? Blend(bg, p.Window, .5f) : _down ? Blend(bg, Color.Black, .18f)
                         : _hover ? Blend(bg, Color.Black, .09f) : bg;
                Theme.FillRound(g, fill, r, Theme.Sf(this, 5));
                fg = p.OnAccent; break;
            case Kinds.Secondary:
                Theme.FillRound(g, _down || _hover ? p.Hover : p.InputBack, r, Theme.Sf(this, 5));
                Theme.DrawRound(g, p.InputLine, r, Theme.Sf(this, 5));
                fg = Enabled ? p.Ink : p.Faint; break;
            case Kinds.Link:
                fg = !Enabled ? p.Faint : _hover ? Blend(p.Accent, p.Ink, .3f) : p.Accent; break;
            default:
                // Subtle buttons draw no background at all unless enabled and hovered or pressed.
                if (Enabled && (_hover || _down))
                    Theme.FillRound(g, _down ? Blend(p.Hover, p.Ink, .08f) : p.Hover, r, Theme.Sf(this, 5));
                fg = Enabled ? p.Ink : p.Faint; break;
        }
        // The focus ring is drawn inset by 1.5 and only when the form shows focus cues.
        if (Focused && ShowFocusCues) Theme.DrawRound(g, p.Accent, RectangleF.Inflate(r, -1.5f, -1.5f), Theme.Sf(this, 4), Theme.Sf(this, 1.5f));
        // glyph + text via TextRenderer: crisp (GDI) and hi-DPI-aware
        var pad = Theme.S(this, Kind == Kinds.Link ? 2 : 12);
        if (ShowGlyph)
        {
            var gr = IconOnly ? new Rectangle(0, 0, Width, Height)
                              : new Rectangle(pad, 0, Theme.S(this, 16), Height);
            // Enabled Subtle buttons tint the glyph with the accent while the text keeps the ink
            // color.
            TextRenderer.DrawText(g, _glyph!, Theme.Icon(dpi), gr,
                Kind == Kinds.Subtle && Enabled ? p.Accent : fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            pad += Theme.S(this, 16) + Theme.S(this, 8);
            // Icon-only buttons stop here, so no text is drawn.
            if (IconOnly) return;
        }
        // Text starts after the glyph and its gap, with a right margin of 10 (2 for Link), and is
        // ellipsized if the width is short.
        var textR = new Rectangle(pad, 0, Width - pad - Theme.S(this, Kind == Kinds.Link ? 2 : 10), Height);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // Without a glyph the text is centered across the whole button.
        if (!ShowGlyph) { textR = new Rectangle(0, 0, Width, Height); flags |= TextFormatFlags.HorizontalCenter; }
        TextRenderer.DrawText(g, Text, FontAt(dpi), textR, fg, flags);
    }

    /// <summary>
    /// Linear per-channel blend: t = 0 gives a, t = 1 gives b, the cast truncates, and the result
    /// is always opaque because alpha is not carried over.
    /// </summary>
    public static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}

/// <summary>A text field drawn in an input-colored rounded border (the original look — a native
/// single-line TextBox on the dark theme shows a light border and edges no amount of SetWindowTheme
/// rescues). Accessibility passes through to the inner box, which keeps editing, placeholder
/// (EM_SETCUEBANNER) and the IME.</summary>
internal sealed class InputBox : Panel
{
    public TextBox Box { get; }
    public InputBox(string placeholder = "", bool password = false)
    {
        // The inner box has no border; the panel paints the rounded frame around it.
        Box = new TextBox { BorderStyle = BorderStyle.None };
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Box.UseSystemPasswordChar = password;
        Box.Font = Theme.FormFont;
        Controls.Add(Box);
        Native.Placeholder(Box, placeholder);
        // The focus flag picks the accent border and its thicker stroke in OnPaint.
        Box.GotFocus += (_, _) => { _focus = true; Invalidate(); };
        Box.LostFocus += (_, _) => { _focus = false; Invalidate(); };
        Box.AccessibleName = placeholder;
        Cursor = Cursors.IBeam;
        // Clicks on the padding around the inner box move focus into it.
        Click += (_, _) => Box.Focus();
        Restyle();
        // Theme.Changed is static, so the handler is removed on dispose or the event would keep
        // this control reachable.
        Theme.Changed += Restyle; Disposed += (_, _) => Theme.Changed -= Restyle;
    }
    private bool _focus;
    /// <summary>
    /// Text reads and writes the inner box; null is stored as an empty string.
    /// </summary>
    public override string Text { get => Box.Text; [param: AllowNull] set => Box.Text = value ?? ""; }

    private void Restyle()
    {
        var p = Theme.P;
        BackColor = p.InputBack;
        Box.BackColor = p.InputBack;
        Box.ForeColor = p.Ink;
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = Theme.S(this, 10);
        // Layout only grows the height, to the inner box height plus 14 units, and never shrinks
        // it.
        Height = Math.Max(Height, Box.PreferredHeight + Theme.S(this, 14));
        // The inner box is centered vertically with 10 units of side padding and never narrower
        // than 10 pixels.
        Box.SetBounds(pad, (Height - Box.PreferredHeight) / 2, Math.Max(10, Width - pad * 2), Box.PreferredHeight);
    }

    /// <summary>
    /// Keeps the current width and reports only the height the frame needs.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) =>
        new(Width, Box.PreferredHeight + Theme.S(this, 14));

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.P; var g = e.Graphics;
        // Clearing to the parent's color fills the corners outside the rounded frame.
        g.Clear(Parent?.BackColor ?? p.Window);
        var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Theme.FillRound(g, p.InputBack, r, Theme.Sf(this, 5));
        Theme.DrawRound(g, _focus ? p.Accent : p.InputLine, r, Theme.Sf(this, 5), _focus ? Theme.Sf(this, 1.5f) : 1);
    }
}

/// <summary>A slim colored strip under the title bar (system text, or a retry banner for ERR_INTERNET_
/// DISCONNECTED). Hidden until shown.</summary>
internal sealed class Banner : Control
{
    public enum Levels { Info, Warn, Danger }
    private readonly MoButton _action;
    private Levels _level;
    public event Action? Act;

    public Banner()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
               | ControlStyles.UserPaint, true);
        // The action stays hidden until Show is given action text.
        _action = new MoButton("", MoButton.Kinds.Link) { Visible = false };
        _action.Click += (_, _) => Act?.Invoke();
        Controls.Add(_action);
        Visible = false;
    }

    /// <summary>
    /// A null action hides the button; PerformLayout then recomputes the height for the new text.
    /// </summary>
    public void Show(string text, Levels level = Levels.Info, string? action = null)
    {
        Text = text; _level = level; _action.Text = action ?? ""; _action.Visible = action != null;
        Visible = true;
        PerformLayout();
        Invalidate();
    }
    public void Hide() => Visible = false;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var pad = Theme.S(this, 12);
        // Text width leaves 12 units on each side plus the visible button and a 12-unit gap, and
        // is measured at no less than 50.
        var textW = Width - Theme.S(this, 24) - (_action.Visible ? _action.Width + pad : 0);
        var sz = TextRenderer.MeasureText(Text, Theme.Font(Theme.Dpi(this)), new Size(Math.Max(50, textW), int.MaxValue),
                                          TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        // Height is at least 36 units; wrapped text measuring 40 high gives 40 + 16 = 56.
        Height = Math.Max(Theme.S(this, 36), sz.Height + Theme.S(this, 16));
        if (_action.Visible) _action.Location = new Point(Width - _action.Width - Theme.S(this, 12),
                                                          (Height - _action.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.P; var g = e.Graphics;
        // Danger banners mix the danger color into the reader color, 75% toward it on dark themes
        // and 88% on light ones; other levels use the banner colors.
        var bg = _level == Levels.Danger ? MoButton.Blend(p.Danger, p.Reader, Theme.Dark ? 0.75f : 0.88f) : p.Banner;
        var ink = _level == Levels.Danger ? p.Danger : p.BannerInk;
        g.Clear(bg);
        using (var line = new Pen(p.Line)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        // Must match the width used in OnLayout, or the drawn wrap would differ from the measured
        // height.
        var textW = Width - Theme.S(this, 24) - (_action.Visible ? _action.Width + Theme.S(this, 12) : 0);
        TextRenderer.DrawText(g, Text, Theme.Font(Theme.Dpi(this)), new Rectangle(Theme.S(this, 12), 0, textW, Height),
            ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
    }
}

/// <summary>A solid panel in the palette window-color, optionally with one hairline edge.</summary>
internal class Surface : Panel
{
    /// <summary>
    /// Evaluated on each paint, so a palette change shows at the next repaint.
    /// </summary>
    public Func<Palette, Color> Back { get; set; } = p => p.Window;
    public bool LineRight { get; set; } // hairline on the right (the chrome / reading-pane divider)
    public bool LineBottom { get; set; }

    public Surface()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.P;
        // BackColor is reset from the current palette before clearing on every paint.
        BackColor = Back(p);
        e.Graphics.Clear(BackColor);
        using var pen = new Pen(p.Line);
        if (LineBottom) e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        if (LineRight) e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
        // Base painting runs last, so Paint handlers draw over the fill and hairlines.
        base.OnPaint(e);
    }
}
