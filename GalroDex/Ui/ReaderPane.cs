/*
 * Shows one of four states in the reading pane: an empty placeholder, a summary for a
 * multi-selection, a pending header while a body loads, or a full message with banners,
 * attachments and an HTML page. The owner picks the state by calling ShowEmpty, ShowMany,
 * ShowPending or ShowMessage. Each of these updates Shown and Many, switches control visibility
 * and calls SetTools. SetTools records which toolbar buttons are wanted in _toolShown and then
 * lets FitTools shrink labels to fit. Toolbar clicks only raise events, so the owner reads Shown
 * or Many to decide what to act on, and UpdateFlags later syncs flag changes into the message on
 * display.
 */
using GalroDex.Core.Api;
using GalroDex.Core.Mail;
using GalroDex.Core.Util;

namespace GalroDex.App.Ui;

/// <summary>The reading pane: optionally a toolbar, the message header, any warnings, then the page.</summary>
internal sealed class ReaderPane : Surface
{
    /// <summary>
    /// The full message on display. ShowEmpty and ShowMany set it to null.
    /// </summary>
    public FullMail? Shown { get; private set; }
    /// <summary>Every selected message while more than one is selected; empty the rest of the time.</summary>
    public List<MailItem> Many { get; private set; } = [];
    /// <summary>
    /// These carry no arguments, so a handler works out its target from Shown or Many.
    /// </summary>
    public event Action? Reply, ReplyAll, Forward, Archive, Delete, ToggleFlag, ToggleRead, ShowImages;
    /// <summary>Fired with the Move button.</summary>
    public event Action<Control>? MoveTo;
    /// <summary>
    /// Passes the snooze button itself, like MoveTo does with the Move button.
    /// </summary>
    public event Action<Control>? SnoozeMenu;
    public event Action<Attachment, Control>? AttachmentClicked;
    /// <summary>
    /// Raised with the string the body view reports when a mailto link is clicked.
    /// </summary>
    public event Action<string>? Mailto;

    private readonly HtmlView _body;
    private readonly ReaderHeader _header = new() { Dock = DockStyle.Top };
    private readonly FlowLayoutPanel _tools = new() { Dock = DockStyle.Top, WrapContents = false, AutoSize = false };
    private readonly MoButton _reply, _replyAll, _forward, _archive, _delete, _move, _flag, _read, _snooze;
    /// <summary>Whether each tool is wanted at all - computed once per selection, then re-squeezed to fit on resize.</summary>
    private readonly Dictionary<Control, bool> _toolShown = [];
    /// <summary>
    /// Kept so that UpdateFlags can rebuild the toolbar with the same read-only setting as the last
    /// Show call.
    /// </summary>
    private bool _readOnly;
    private readonly Banner _warn = new() { Dock = DockStyle.Top };
    private readonly Banner _images = new() { Dock = DockStyle.Top };
    private readonly FlowLayoutPanel _atts = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true
    };
    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Visible = true
    };

    public ReaderPane(MailApi api, ILog log)
    {
        Back = p => p.Reader;
        _body = new HtmlView(api, log, false) { Dock = DockStyle.Fill };
        _body.MailtoClicked += s => Mailto?.Invoke(s);

        _reply = Tool("Reply", "\uE8CA", () => Reply?.Invoke());
        _replyAll = Tool("Reply all", "\uE8C2", () => ReplyAll?.Invoke());
        _forward = Tool("Forward", "\uE89C", () => Forward?.Invoke());
        _archive = Tool("Archive", "\uE7B8", () => Archive?.Invoke());
        _delete = Tool("Delete", "\uE74D", () => Delete?.Invoke());
        // The lambda reads the _move field when clicked, not now, so it sees the assigned button
        // even though it is created inside the Tool call.
        _move = Tool("Move", "\uE8DE", () => MoveTo?.Invoke(_move));
        _flag = Tool("Flag", "\uE7C1", () => ToggleFlag?.Invoke());
        _read = Tool("Mark unread", "\uE715", () => ToggleRead?.Invoke());
        _snooze = Tool("Snooze", "\uE917", () => SnoozeMenu?.Invoke(_snooze));

        _tools.Padding = new Padding(Theme.S(this, 16), Theme.S(this, 6), Theme.S(this, 8), Theme.S(this, 6));
        // Gap() adds a spacer that separates reply, reply all and forward from the commands that
        // act on the whole selection.
        _tools.Controls.AddRange([_reply, _replyAll, _forward, Gap(), _archive, _delete, _move, _flag, _read, _snooze]);
        // Draws a one-pixel separator along the toolbar's bottom edge.
        _tools.Paint += (_, e) => { using var p = new Pen(Theme.P.Line); e.Graphics.DrawLine(p, 0, _tools.Height - 1, _tools.Width, _tools.Height - 1); };
        _tools.Resize += (_, _) => FitTools();
        _images.Act += () => ShowImages?.Invoke();

        _atts.Padding = new Padding(Theme.S(this, 20), Theme.S(this, 8), Theme.S(this, 20), Theme.S(this, 4));

        // Top-docked controls stack with the last added at the very top, so this order gives
        // toolbar, header, warning, image banner and attachments from top to bottom, with the body
        // filling what is left.
        Controls.Add(_body);
        Controls.Add(_atts);
        Controls.Add(_images);
        Controls.Add(_warn);
        Controls.Add(_header);
        Controls.Add(_tools);
        Controls.Add(_empty);
        // Puts the placeholder above every other child so it covers the pane.
        _empty.BringToFront();
        Restyle();
        Theme.Changed += Restyle;
        // Unsubscribes on dispose so the theme no longer holds or repaints a disposed pane.
        Disposed += (_, _) => Theme.Changed -= Restyle;
        ShowEmpty("Choose an email to read it here.");
    }

    private void Restyle()
    {
        var p = Theme.P;
        BackColor = p.Reader;
        _tools.BackColor = p.Reader;
        _atts.BackColor = p.Reader;
        _empty.BackColor = p.Reader; _empty.ForeColor = p.Muted; _empty.Font = Theme.FormFont;
        // Passing true repaints the child controls as well, so they pick up the new palette.
        Invalidate(true);
    }

    /// <summary>
    /// A transparent spacer one pixel high. Only its width matters in the flow.
    /// </summary>
    private Control Gap() => new Panel { Width = Theme.S(this, 14), Height = 1, Margin = Padding.Empty, BackColor = Color.Transparent };

    private MoButton Tool(string text, string glyph, Action click)
    {
        var b = new MoButton(text, MoButton.Kinds.Subtle, glyph) { Tip = text };
        b.Click += (_, _) => click();
        return b;
    }

    /// Shrinks buttons to icons when the toolbar is too narrow: the others first, reply, reply all and forward last.
    private void FitTools()
    {
        var buttons = _tools.Controls.OfType<MoButton>().ToList();
        var main = new HashSet<MoButton> { _reply, _replyAll, _forward };
        // Starts from full labels every time, so a wider toolbar gets its text back.
        foreach (var b in buttons) { b.IconOnly = false; b.Relayout(); }
        // Controls with no entry in _toolShown, such as the gap, always count. The method reads
        // the recorded flag rather than Visible, because Visible also reports false while a parent
        // is hidden.
        int Widest() => _tools.Controls.Cast<Control>().Where(c => _toolShown.TryGetValue(c, out var yes) ? yes : true)
            .Sum(c => c.Width + c.Margin.Horizontal) + _tools.Padding.Horizontal;
        if (Theme.IconFamily != null && Widest() > _tools.Width)//icons first, on whatever doesn't fit - reply etc last, and only then
        {
            // For example, with a 600-wide toolbar whose parts need 700, the side buttons become
            // icons. If that brings the total to 560, reply, reply all and forward keep their
            // labels.
            foreach (var b in buttons.Where(b => !main.Contains(b))) { b.IconOnly = true; b.Relayout(); }
            if (Widest() > _tools.Width) { foreach (var b in main) { b.IconOnly = true; b.Relayout(); } }
        }
        // The height is fixed, so shrinking changes only the width.
        _tools.Height = Theme.S(this, 46);
    }

    /// Hidden buttons stay out of layout entirely, so they can't claim space or leave a hole.
    private void ShowTool(MoButton b, bool on)
    {
        // Records the wish so that FitTools measures only wanted buttons.
        _toolShown[b] = on;
        b.Visible = on;
    }

    public void ShowEmpty(string text)
    {
        // Clears both so no event handler acts on a message that is no longer shown.
        Shown = null; Many = [];
        _empty.Text = text; _empty.Visible = true; _empty.BringToFront();
        _tools.Visible = _header.Visible = _atts.Visible = false;
        _warn.Hide(); _images.Hide();
        _body.Clear();
    }

    public void ShowMany(List<MailItem> items, bool readOnly)
    {
        Shown = null; Many = items;
        _empty.Visible = false;
        _tools.Visible = _header.Visible = true;
        _header.Update($"{items.Count} emails selected", "", "", "", "", "", "");
        _header.Subject = $"{items.Count} emails selected";
        // The read and flag labels reflect the whole group. With three selected and two seen, the
        // button offers "Mark read".
        SetTools(readOnly, many: true, seen: items.All(x => x.Seen), flagged: items.All(x => x.Flagged));
        _warn.Hide(); _images.Hide();
        // Clear alone would leave the old buttons undisposed. ToList takes a snapshot because
        // disposing a child removes it from the collection being walked.
        foreach (var c in _atts.Controls.Cast<Control>().ToList()) c.Dispose();
        _atts.Controls.Clear(); _atts.Visible = false;
        _body.Clear();
    }

    /// Reply etc. are single-message commands (gone while many are selected);
    /// archive, delete, move, flag and snooze apply to the whole selection. A read-only view shows none of them.
    private void SetTools(bool readOnly, bool many, bool seen, bool flagged)
    {
        // A read-only view hides every button; a multi-selection also hides the single-message
        // commands.
        foreach (var b in new[] { _reply, _replyAll, _forward }) ShowTool(b, !many && !readOnly);
        foreach (var b in new[] { _archive, _delete, _move, _flag, _snooze }) ShowTool(b, !readOnly);
        _readOnly = readOnly;//UpdateFlags reads it back from here
        _read.Text = seen ? "Mark unread" : "Mark read"; _read.Glyph = seen ? "\uE715" : "\uE8C3"; _read.Tip = _read.Text;
        _flag.Text = flagged ? "Unflag" : "Flag"; _flag.Tip = _flag.Text;
        FitTools();
    }

    /// The header and tools for a message whose body is still being fetched.
    public void ShowPending(MailItem m, bool readOnly)
    {
        Many = [];
        _empty.Visible = false;
        _tools.Visible = _header.Visible = true;
        _header.Update(m.Subject, m.FromName, m.FromAddr, m.ToText, "", When(m.Date), "");
        // Passing seen as true makes the button read "Mark unread" whatever the item's state,
        // until ShowMessage supplies the real value.
        SetTools(readOnly, many: false, seen: true, flagged: m.Flagged);
    }

    public static string When(long ms) => MailText.LongWhen(ms);

    public async Task ShowMessage(FullMail f, bool readOnly, bool allInboxes)
    {
        Shown = f; Many = [];
        _empty.Visible = false;
        _tools.Visible = _header.Visible = true;

        var to = string.Join(", ", f.To.Select(a => a.Short));
        var cc = string.Join(", ", f.Cc.Select(a => a.Short));
        // An empty To list falls back to the mailbox name. The location line appears only across
        // all inboxes and when the mailbox has a name.
        _header.Update(f.Mail.Subject, f.Mail.FromName, f.Mail.FromAddr,
            to.Length > 0 ? to : f.Mail.MailboxName, cc,
            When(f.Mail.Date), allInboxes && !string.IsNullOrEmpty(f.Mail.MailboxName) ? $"In {f.Mail.MailboxName} ({f.Mail.Mailbox})" : "");
        SetTools(readOnly, many: false, seen: f.Mail.Seen, flagged: f.Mail.Flagged);

        // All warnings are joined into one danger banner.
        if (f.Warnings.Count > 0) _warn.Show(string.Join(" ", f.Warnings), Banner.Levels.Danger);
        else _warn.Hide();
        // The banner appears only while remote images exist and are not loaded yet. Its button
        // raises ShowImages.
        if (f.HasRemoteImages && !f.RemoteLoaded)
            _images.Show("Pictures from the internet are hidden to protect your privacy.", Banner.Levels.Info, "Show images");
        else _images.Hide();

        // Layout is suspended so the rebuild of attachment buttons triggers a single layout pass.
        _atts.SuspendLayout();
        foreach (var c in _atts.Controls.Cast<Control>().ToList()) c.Dispose();
        _atts.Controls.Clear();
        foreach (var a in f.Attachments)
        {
            var b = new MoButton(a.Name + "  (" + MailText.Size(a.Size) + ")", MoButton.Kinds.Secondary, "\uE723")
            { Tip = a.Name + " - click to open or save", TextPoints = 9F };
            // A height of 0 in MaximumSize means no limit, so only the width is capped.
            b.MaximumSize = new Size(Theme.S(this, 320), 0);
            // Passes the attachment together with the clicked button.
            b.Click += (_, _) => AttachmentClicked?.Invoke(a, b);
            _atts.Controls.Add(b);
        }
        _atts.Visible = f.Attachments.Count > 0;
        _atts.ResumeLayout();

        // A too-large message shows its text, or the notice when the text is empty. Otherwise the
        // HTML is used, and blank HTML falls back to the text converted to HTML.
        var page = GalroDex.Core.Mail.ReaderHtml.Page(f.TooLarge
                ? MailText.ToHtml(string.IsNullOrEmpty(f.Text) ? "This email is too large to show here." : f.Text)
                : string.IsNullOrWhiteSpace(f.Html) ? MailText.ToHtml(f.Text) : f.Html,
            "https://reader.example", f.RemoteLoaded, Theme.Dark,
            "'" + Theme.TextFamily + "','Segoe UI',sans-serif");
        // The plain text given with the page comes from Text, or is extracted from the HTML when
        // Text is blank.
        var text = string.IsNullOrWhiteSpace(f.Text) ? MailText.HtmlToText(f.Html) : f.Text;
        await _body.ShowAsync(page, false, text);
    }

    public void UpdateFlags(MailItem m)
    {
        if (Shown is null || Shown.Mail.Key != m.Key) return;//a cache about a different message must not repaint this one
        // Copies the flags into Shown so that later reads of Shown agree with the toolbar.
        Shown.Mail.Seen = m.Seen; Shown.Mail.Flagged = m.Flagged;
        SetTools(_readOnly, false, m.Seen, m.Flagged);
    }

    /// <summary>
    /// Lets the owner prepare the body view before the first message needs it.
    /// </summary>
    public Task WarmUpAsync() => _body.EnsureReadyAsync();

}
