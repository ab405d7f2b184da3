/*
 * Paints the open message's header: a subject wrapped to at most three lines, an avatar, the
 * sender's name and address, the date, a To line, and optional Cc and mailbox lines. The control
 * sizes its own height to fit. Update stores the text and calls Relayout. Relayout runs again on
 * every resize, because the subject's wrapping depends on the width. Relayout and OnPaint use the
 * same widths and spacings, so the computed height matches what gets drawn.
 */
using System.Windows.Forms;
using GalroDex.Core.Mail;

namespace GalroDex.App.Ui;

/// <summary>The subject, sender, recipients and date of the open message.</summary>
internal sealed class ReaderHeader : Control
{
    /// <summary>
    /// Assigning these fields directly updates neither the height nor AccessibleName. Update does
    /// both.
    /// </summary>
    public string Subject = "", FromName = "", FromAddr = "", ToLine = "", CcLine = "", When = "", MailboxLine = "";

    public ReaderHeader()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>
    /// Wrap is for the multi-line subject. One keeps every other line to a single line ending in an
    /// ellipsis.
    /// </summary>
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
                                       | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
    private const TextFormatFlags One = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                      | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    /// <summary>How tall the subject wants to be at this width (up to 3 lines).</summary>
    private int SubjectHeight(int w)
    {
        var font = Theme.Font(Theme.Dpi(this), 15, family: Theme.DisplayFamily);
        // An empty subject is measured as one character, giving one line. The width floor of 50
        // keeps a very narrow control from measuring an unusable width.
        var h = TextRenderer.MeasureText(string.IsNullOrEmpty(Subject) ? "X" : Subject, font,
                                         new(Math.Max(50, w), int.MaxValue), Wrap).Height;
        // The cap is three lines of the font. Longer subjects are cut with an ellipsis through
        // Wrap.
        return Math.Min(h, font.Height * 3);
    }

    public void Update(string subject, string fromName, string fromAddr, string to, string cc, string when, string mailbox)
    {
        Subject = subject; FromName = fromName; FromAddr = fromAddr;
        ToLine = to; CcLine = cc; When = when; MailboxLine = mailbox;
        AccessibleName = $"{subject}, from {(string.IsNullOrEmpty(fromName) ? fromAddr : fromName)}, {when}";
        Relayout();                          // work out the height from the text, once
    }

    /// <summary>Work out how tall the header needs to be. Call when the text changes.</summary>
    public void Relayout()
    {
        var w = Width - Theme.S(this, 48);
        // The fixed 44 covers the sender row and the To line. Without Cc or a mailbox line, the
        // height comes to the subject height plus 88 units.
        var h = Theme.S(this, 20) + SubjectHeight(w) + Theme.S(this, 14)
              + Theme.S(this, 44)
              + (string.IsNullOrEmpty(CcLine) ? 0 : Theme.S(this, 20))
              + (string.IsNullOrEmpty(MailboxLine) ? 0 : Theme.S(this, 20))
              + Theme.S(this, 10);
        // Setting Height raises a resize, which calls Relayout again. That pass computes the same
        // value and stops here.
        if (Height != h) Height = h;
        Invalidate();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.P;
        var g = e.Graphics;
        var dpi = Theme.Dpi(this);
        g.Clear(p.Reader);

        var x = Theme.S(this, 24);
        var w = Width - Theme.S(this, 48);
        var y = Theme.S(this, 20);

        var subjH = SubjectHeight(w);
        TextRenderer.DrawText(g, string.IsNullOrEmpty(Subject) ? "(no subject)" : Subject,
            Theme.Font(dpi, 15, family: Theme.DisplayFamily), new System.Drawing.Rectangle(x, y, w, subjH), p.Ink,
            Wrap);
        y += subjH + Theme.S(this, 14);

        var av = new System.Drawing.Rectangle(x, y + Theme.S(this, 2), Theme.S(this, 40), Theme.S(this, 40));
        Theme.Avatar(g, av, FromName, FromAddr, dpi);

        var textX = av.Right + Theme.S(this, 12);
        // The date is measured first so the name and address can leave room for it.
        var dateW = TextRenderer.MeasureText(g, When, Theme.Font(dpi, 8.5f), new(int.MaxValue, int.MaxValue),
                                             One).Width + Theme.S(this, 4);

        // Name then address, on one line, like Mail.ru and Spark.
        var who = string.IsNullOrWhiteSpace(FromName) ? FromAddr : FromName;
        var nameFont = Theme.Semibold(dpi, 10.5f);
        // The name is capped so it leaves space for the date and margins. A long name ends in an
        // ellipsis.
        var nameW = Math.Min(TextRenderer.MeasureText(who, nameFont).Width, Width - textX - dateW - Theme.S(this, 40));
        TextRenderer.DrawText(g, who, nameFont, new System.Drawing.Rectangle(textX, y, nameW, Theme.S(this, 22)), p.Ink,
            One);

        // The address appears in angle brackets only when a display name exists. Otherwise the
        // address is already shown as the name.
        if (!string.IsNullOrWhiteSpace(FromName))
            TextRenderer.DrawText(g, $"<{FromAddr}>", Theme.Font(dpi, 9), new System.Drawing.Rectangle(
                textX + nameW + Theme.S(this, 6), y + Theme.S(this, 2), Width - (textX + nameW + Theme.S(this, 6)) - dateW - Theme.S(this, 32), Theme.S(this, 20)), p.Muted,
                One);

        // Date on its own right-aligned cell so it never overlaps the address.
        var dateAreaW = Math.Min(dateW + Theme.S(this, 60), Math.Max(dateW, Width - textX - Theme.S(this, 24)));
        // The date cell is its text width plus 60 units, no wider than the space right of the
        // avatar and never narrower than the date. The text is right-aligned within it.
        TextRenderer.DrawText(g, When, Theme.Font(dpi, 8.5f), new System.Drawing.Rectangle(
            Width - Theme.S(this, 24) - dateAreaW, y + Theme.S(this, 2), dateAreaW, Theme.S(this, 20)), p.Muted,
            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        y += Theme.S(this, 22);

        // Drawn even when ToLine is empty, so the header height always counts this line.
        TextRenderer.DrawText(g, $"To: {ToLine}", Theme.Font(dpi, 9), new System.Drawing.Rectangle(
            textX, y, Width - textX - Theme.S(this, 24), Theme.S(this, 20)), p.Muted, One);
        y += Theme.S(this, 20);
        if (!string.IsNullOrEmpty(CcLine))
        { TextRenderer.DrawText(g, $"Cc: {CcLine}", Theme.Font(dpi, 9), new System.Drawing.Rectangle(
                              textX, y, Width - textX - Theme.S(this, 24), Theme.S(this, 20)), p.Muted, One);
            y += Theme.S(this, 20); }
        if (!string.IsNullOrEmpty(MailboxLine))
        { TextRenderer.DrawText(g, MailboxLine, Theme.Font(dpi, 8.5f), new System.Drawing.Rectangle(
                              textX, y + Theme.S(this, 2), Width - textX - Theme.S(this, 24), Theme.S(this, 18)), p.Accent, One); }
    }
}
