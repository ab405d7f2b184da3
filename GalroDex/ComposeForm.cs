/*
 * Builds and runs a standalone window for writing a new email, a reply, a reply-all or a forward,
 * with an HTML editor body and recipient, subject and attachment fields above it. The constructor
 * builds the controls and calls Prefill, which sets the sender, recipients, subject and hint for
 * the chosen ComposeKind and then lays out the header fields. On Load, StartEditorAsync fills the
 * editor with any mailto body plus the signature for the sending mailbox. Attachments are read
 * into memory as OutFile entries and shown as removable chips. Closing goes through OnClosing,
 * which asks before discarding anything the user has typed.
 */
using System.Runtime.InteropServices;

using GalroDex.App.Ui;

using GalroDex.Core;

using GalroDex.Core.Api;

using GalroDex.Core.Mail;

using GalroDex.Core.Util;



namespace GalroDex.App;



/// <summary>

/// A separate window for composing, replying and forwarding.

///

/// The body is an HTML editor. The formatting buttons run editor commands such as

/// bold, lists and createLink inside it.

/// </summary>

internal sealed partial class ComposeForm : Form

{

    /// <summary>
    /// Total attachment limit: 25 × 1024 × 1024 = 26,214,400 bytes, checked against the sum of all
    /// attached files.
    /// </summary>
    private const long MaxAttachBytes = 25L * 1024 * 1024;



    private readonly MailApi _api;

    private readonly ILog _log;

    private readonly ComposeContext _ctx;

    private readonly ComposeKind _kind;

    private readonly FullMail? _orig;

    private readonly HtmlView _editor;

    /// <summary>
    /// True while a send is in progress; OnClosing blocks closing while it is set.
    /// </summary>
    private bool _sending;

    /// <summary>
    /// Once set, OnClosing lets the window close without asking.
    /// </summary>
    private bool _sent;

    /// <summary>
    /// Shows the Cc row and is also required for the Bcc row, so Bcc never appears without Cc.
    /// </summary>
    private bool _showCc;

    /// <summary>
    /// Chooses between the From drop-down (more than one sender address) and the fixed From label.
    /// </summary>
    private bool _multiFrom;

    private bool _bccAllowed;

    /// <summary>
    /// Set after the user has agreed to close, so the second Close call passes through OnClosing.
    /// </summary>
    private bool _askedClose;

    /// <summary>
    /// Carries the send result, the original mail if any, and the compose kind.
    /// </summary>
    public event Action<SendResult, FullMail?, ComposeKind>? Sent;



    public ComposeForm(MailApi api, ILog log, ComposeContext ctx, ComposeKind kind, FullMail? orig = null, string? to = null)

    {

        _api = api; _log = log; _ctx = ctx; _kind = kind; _orig = orig;

        Icon = Icons.App;

        AutoScaleMode = AutoScaleMode.None;

        Font = Theme.FormFont;

        KeyPreview = true;

        StartPosition = FormStartPosition.Manual;

        ClientSize = new Size(Theme.S(this, 760), Theme.S(this, 680));

        MinimumSize = new Size(Theme.S(this, 520), Theme.S(this, 420));



        _editor = new HtmlView(api, log, allowLinks: true) { Dock = DockStyle.Fill };

        AllowDrop = true;



        // Header: Send, then formatting. One line, not a ribbon.

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent,

            Padding = new Padding(Theme.S(this, 10), Theme.S(this, 8), 0, 0) };

        // Ctrl+Enter in ProcessCmdKey starts the same send.
        _send.Click += async (_, _) => await SendAsync(false);

        _attach.Click += (_, _) => PickFiles();

        var fBold = Fmt("Bold", "\uE8DD", "bold");

        var fItalic = Fmt("Italic", "\uE8DB", "italic");

        var fUnder = Fmt("Underline", "\uE8DC", "underline");

        var fBullets = Fmt("Bulleted list", "\uE8FD", "insertUnorderedList");

        var fNumbers = new MoButton("1. List", MoButton.Kinds.Subtle, null) { Tip = "Numbered list" };

        fNumbers.Click += async (_, _) => await _editor.CommandAsync("insertOrderedList");

        var fLink = new MoButton("Link", MoButton.Kinds.Subtle, "\uE71B") { IconOnly = true, Tip = "Add a link" };

        fLink.Click += async (_, _) => await AddLinkAsync();

        bar.Controls.AddRange(new Control[] { _send, Spacer(12), _attach, Spacer(8),

            fBold, fItalic, fUnder, fBullets, fNumbers, fLink });

        // Without a working HTML editor the formatting commands have nothing to act on, so their
        // buttons are hidden.
        if (!HtmlView.Available) { foreach (Control c in new[] { fBold, fItalic, fUnder, fBullets, fNumbers, fLink }) c.Visible = false; }

        _top.Height = Theme.S(this, 52);

        _top.Controls.Add(bar);



        // Recipients, with address suggestions. Cc and Bcc hide until asked for.

        foreach (var box in new[] { _to, _cc, _bcc })

            _suggest.Add(new AddressSuggest(box.Box, _ctx.KnownContacts, (q, ct) => _api.SuggestAsync(q, ct)));

        _ccbcc.Click += (_, _) => { _showCc = true; LayoutFields(); _cc.Box.Focus(); };

        _fields.Controls.AddRange(new Control[] { _fromLabel, _from, _fromFixed, _to, _ccbcc, _cc, _bcc, _subject, _note });

        _fields.Resize += (_, _) => LayoutFields();

        _atts.Padding = new Padding(Theme.S(this, 12), Theme.S(this, 4), Theme.S(this, 12), Theme.S(this, 4));

        _status.Height = Theme.S(this, 30);

        _status.Padding = new Padding(Theme.S(this, 14), 0, 0, 0);



        // WinForms docks from the back of the z-order, so controls added later take their edges
        // first: _top sits above _fields, which sits above _atts, and _editor, added first, fills
        // what is left.
        Controls.Add(_editor); Controls.Add(_atts); Controls.Add(_fields); Controls.Add(_top); Controls.Add(_status);

        Prefill(to);

        Theme.ApplyTo(this);

        Restyle();

        // Theme.Changed is a static event, so the handler is removed in FormClosed; otherwise the
        // closed form would stay referenced and keep restyling.
        Theme.Changed += Restyle;

        FormClosing += OnClosing;

        FormClosed += (_, _) =>

        {

            Theme.Changed -= Restyle;

            foreach (var s in _suggest) s.Dispose();

        };

        DragEnter += (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };

        DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths); };

        Load += async (_, _) => await StartEditorAsync();

    }



    /// <summary>
    /// Fixed-width transparent panel used as a horizontal gap in the toolbar.
    /// </summary>
    private static Control Spacer(int w) => new Panel { Width = w, Height = 1, BackColor = Color.Transparent, Margin = Padding.Empty };



    /// <summary>
    /// Makes an icon-only toolbar button that runs the named editor command, such as "bold", when
    /// clicked.
    /// </summary>
    private MoButton Fmt(string tip, string glyph, string cmd)

    {

        var b = new MoButton(tip, MoButton.Kinds.Subtle, glyph) { IconOnly = true, Tip = tip };

        b.Click += async (_, _) => await _editor.CommandAsync(cmd);

        return b;

    }



    /// <summary>
    /// True when this is a reply or forward and the original mail has a HubId or sits in a mailbox
    /// that IsOwn rejects; Prefill uses it to hide Bcc in that case.
    /// </summary>
    private bool Linked => _orig is { } o && (o.Mail.HubId is not null || !_api.IsOwn(o.Mail.Mailbox));



    private void Prefill(string? mailto)

    {

        // The sending mailbox: the original mail's mailbox for replies and forwards, otherwise the
        // account.
        var own = _orig?.Mail.Mailbox ?? _ctx.Account;

        switch (_kind)

        {

            case ComposeKind.New:

                Text = "New email - GalroDex";

                // Entries show as "name <address>" unless the name is blank or equal to the
                // address.
                foreach (var (addr, name) in _ctx.FromChoices)

                    _from.Items.Add(string.IsNullOrWhiteSpace(name) || name == addr ? addr : $"{name} <{addr}>");

                // FromChoices needs at least one entry here, and FromAddress reads the same list
                // by index.
                _from.SelectedIndex = 0;

                _multiFrom = _ctx.FromChoices.Count > 1;

                _fromFixed.Text = "From: " + _ctx.Account;

                if (!string.IsNullOrEmpty(mailto)) ApplyMailto(mailto!);

                break;

            case ComposeKind.Reply:

            case ComposeKind.ReplyAll:

                var o = _orig!;

                // ReplyAll passes true so the other recipients of the original go into To and Cc;
                // the Cc row opens only if that list is not empty.
                var (to, cc) = MailText.ReplyRecipients(o, own, _kind == ComposeKind.ReplyAll);

                _to.Text = string.Join(", ", to);

                _cc.Text = string.Join(", ", cc);

                _showCc = cc.Count > 0;

                _subject.Text = MailText.ReplySubject(o.Mail.Subject);

                Text = _subject.Text + " - GalroDex";

                _fromFixed.Text = "From: " + own;

                _note.Text = "The email you are replying to is added under your text.";

                break;

            case ComposeKind.Forward:

                // A forward leaves To empty, so StartEditorAsync puts focus there.
                _subject.Text = MailText.ForwardSubject(_orig!.Mail.Subject);

                Text = _subject.Text + " - GalroDex";

                _fromFixed.Text = "From: " + own;

                _note.Text = "The original email and its attachments are added under your text.";

                break;

        }

        // A new email always allows Bcc; replies and forwards allow it only when Linked is false.
        _bccAllowed = !Linked || _kind == ComposeKind.New;

        LayoutFields();

    }



    private void ApplyMailto(string mailto)

    {

        try

        {

            // Skips the seven characters of "mailto:".
            var rest = mailto[7..];

            var q = rest.IndexOf('?');

            _to.Text = Uri.UnescapeDataString(q >= 0 ? rest[..q] : rest);

            if (q < 0) return;

            foreach (var part in rest[(q + 1)..].Split('&'))

            {

                var kv = part.Split('=', 2);

                // A parameter without "=" is ignored; unknown keys fall through the switch.
                if (kv.Length != 2) continue;

                var v = Uri.UnescapeDataString(kv[1]);

                switch (kv[0].ToLowerInvariant())

                {

                    case "subject": _subject.Text = v; break;

                    case "cc": _cc.Text = v; _showCc = true; break;

                    // The body is only stored here; StartEditorAsync puts it into the editor when
                    // the page loads.
                    case "body": _initialHtml = MailText.ToHtml(v); break;

                }

            }

        }

        catch { }

    }



    /// <summary>
    /// HTML placed above the signature when the editor starts; it stays empty unless a mailto
    /// supplied a body.
    /// </summary>
    private string _initialHtml = "";



    /// <summary>
    /// The address whose signature is looked up; Math.Max keeps a SelectedIndex of -1 from indexing
    /// out of range.
    /// </summary>
    private string FromAddress => _kind == ComposeKind.New

        ? _ctx.FromChoices[Math.Max(0, _from.SelectedIndex)].Address

        : _orig!.Mail.Mailbox;



    private async Task StartEditorAsync()

    {

        // The signature that applies to this mailbox.

        var sig = ""; var sigText = "";

        try

        {

            var signatures = await _ctx.Signatures();

            // Signatures are keyed by lower-cased address; for replies and forwards a signature
            // applies only if its OnReply flag is set.
            if (signatures.TryGetValue(FromAddress.ToLowerInvariant(), out var s)

                && (_kind == ComposeKind.New || s.OnReply))

            { sig = MailText.SignatureBlock(s.Text); sigText = s.Text; }

        }

        catch { }



        // Under whatever was prefilled from a mailto.

        var body = _initialHtml + "<p><br></p>" + sig;

        // The plain-text start is passed separately, presumably for when the HTML editor is
        // unavailable.
        await _editor.ShowAsync(ReaderHtml.EditorPage(body, Theme.Dark), resourcesYet: false,

            text: MailText.PlainComposeStart(MailText.HtmlToText(_initialHtml), sigText));

        // Focus goes to To for a new email with no recipient and for a forward; otherwise it goes
        // to the editor so typing starts in the body.
        if (_kind == ComposeKind.New && string.IsNullOrEmpty(_to.Text)) _to.Box.Focus();

        else if (_kind == ComposeKind.Forward) _to.Box.Focus();

        else _editor.FocusEditor();

    }



    // ---- Layout -----------------------------------------------------------



    private readonly Surface _top = new() { Dock = DockStyle.Top, LineBottom = true, Back = p => p.Window };

    private readonly Surface _fields = new() { Dock = DockStyle.Top, Back = p => p.Reader, LineBottom = true };

    private readonly FlowLayoutPanel _atts = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,

        WrapContents = true };

    private readonly Label _status = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

    private readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };

    private readonly Label _fromFixed = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

    private readonly Label _fromLabel = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Text = "From" };

    private readonly InputBox _to = new("To");

    private readonly InputBox _cc = new("Cc");

    private readonly InputBox _bcc = new("Bcc");

    private readonly InputBox _subject = new("Subject");

    private readonly MoButton _send = new("Send", MoButton.Kinds.Primary, "\uE724");

    private readonly MoButton _attach = new("Attach", MoButton.Kinds.Subtle, "\uE723");

    private readonly MoButton _ccbcc = new("Cc and Bcc", MoButton.Kinds.Link, null);

    private readonly Label _note = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

    private readonly List<OutFile> _files = new();

    private readonly List<IDisposable> _suggest = new();



    /// <summary>
    /// Stacks the header rows top to bottom and sets _fields.Height to the total. If Theme.S
    /// returned its input unchanged, with one sender, no Cc and a note: To at y=38, Subject at 84,
    /// note at 128, height 156.
    /// </summary>
    private void LayoutFields()

    {

        var w = _fields.ClientSize.Width;

        var m = Theme.S(this, 14);

        var y = Theme.S(this, 10);

        var h = Theme.S(this, 38);

        var gap = Theme.S(this, 8);

        _fromFixed.Font = Theme.Font(Theme.Dpi(this), 9f);

        _fromLabel.Font = Theme.Font(Theme.Dpi(this), 9f);

        _from.Visible = _fromLabel.Visible = _multiFrom;

        _fromFixed.Visible = !_multiFrom;

        if (_multiFrom)

        {

            var lab = Theme.S(this, 52);

            _fromLabel.SetBounds(m, y, lab, _from.Height);

            // The drop-down is capped at 420 scaled units but shrinks to fit narrow windows.
            _from.SetBounds(m + lab, y, Math.Min(Theme.S(this, 420), w - m * 2 - lab), _from.Height);

            y += _from.Height + gap;

        }

        else { _fromFixed.SetBounds(m, y, w - m * 2, Theme.S(this, 22)); y += Theme.S(this, 28); }



        // True when the Cc and Bcc link is shown, that is, while the Cc row is still hidden; To
        // narrows to make room for the link.
        var ccShown = !_showCc;

        var toW = w - m * 2 - (ccShown ? _ccbcc.Width + Theme.S(this, 10) : 0);

        _to.SetBounds(m, y, toW, h);

        _ccbcc.Visible = ccShown;

        if (ccShown) _ccbcc.Location = new Point(w - m - _ccbcc.Width, y + (h - _ccbcc.Height) / 2);

        y += h + gap;

        _cc.Visible = _showCc;

        var bccOk = _showCc && _bccAllowed;

        _bcc.Visible = bccOk;

        if (_showCc) { _cc.SetBounds(m, y, w - m * 2, h); y += h + gap; }

        if (bccOk) { _bcc.SetBounds(m, y, w - m * 2, h); y += h + gap; }

        _subject.SetBounds(m, y, w - m * 2, h);

        y += h + gap;

        var hasNote = _note.Text.Length > 0;

        _note.Visible = hasNote;

        if (hasNote) { _note.Font = Theme.Font(Theme.Dpi(this), 8.5f); _note.SetBounds(m, y - Theme.S(this, 2), w - m * 2, Theme.S(this, 20)); y += Theme.S(this, 22); }

        _fields.Height = y + Theme.S(this, 4);

    }



    /// <summary>
    /// Reapplies palette colours to the controls that Theme.ApplyTo does not style, and runs again
    /// on every theme change.
    /// </summary>
    private void Restyle()

    {

        var p = Theme.P;

        BackColor = p.Reader;

        _atts.BackColor = p.Reader; _status.BackColor = p.Window; _status.ForeColor = p.Muted;

        _from.BackColor = p.InputBack; _from.ForeColor = p.Ink;

        _fromFixed.BackColor = _fromLabel.BackColor = p.Reader;

        _fromFixed.ForeColor = _fromLabel.ForeColor = p.Muted;

        _note.BackColor = p.Reader; _note.ForeColor = p.Muted;

        Invalidate(true);

    }



    // ---- Attachments ------------------------------------------------------



    private void PickFiles()

    {

        using var dlg = new OpenFileDialog { Multiselect = true, Title = "Attach files" };

        if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);

    }



    /// <summary>
    /// Adds each path that exists and keeps the running total within MaxAttachBytes. Example: with
    /// 20 MB attached, a 6 MB file would make 26 MB, so it is skipped with a message while the
    /// other files in the batch are still tried. A file that cannot be read is logged by exception
    /// type only and does not stop the loop.
    /// </summary>
    private void AddFiles(IEnumerable<string> paths)

    {

        foreach (var path in paths)

        {

            try

            {

                var info = new FileInfo(path);

                if (!info.Exists) continue;

                var total = _files.Sum(f => (long)f.Data.Length) + info.Length;

                if (total > MaxAttachBytes)

                {

                    Status("That's too big. Keep attachments under 25 MB in total.", bad: true);

                    continue;

                }

                // The whole file is read into memory now, so later changes on disk do not affect
                // what is attached.
                _files.Add(new OutFile(info.Name, Mime(info.Extension), File.ReadAllBytes(path)));

            }

            catch (Exception ex)

            {

                _log.Warn("attach: " + ex.GetType().Name);

                Status("Couldn't read that file.", bad: true);

            }

        }

        RenderFiles();

    }



    /// <summary>
    /// Rebuilds every chip from _files. Old chips are disposed first, and the list is copied
    /// because a chip's click removes its own file and calls this method again.
    /// </summary>
    private void RenderFiles()

    {

        _atts.SuspendLayout();

        foreach (var c in _atts.Controls.Cast<Control>().ToList()) c.Dispose();

        _atts.Controls.Clear();

        foreach (var f in _files.ToList())

        {

            var chip = new MoButton($"{f.Name}  ({MailText.Size(f.Data.Length)})", MoButton.Kinds.Secondary, "\uE711")

            { Tip = "Remove " + f.Name, TextPoints = 9f };

            chip.Click += (_, _) => { _files.Remove(f); RenderFiles(); };

            _atts.Controls.Add(chip);

        }

        // The strip takes no space when there are no attachments.
        _atts.Visible = _files.Count > 0;

        _atts.ResumeLayout();

    }



    /// <summary>
    /// The extension includes the leading dot, as FileInfo.Extension gives it; matching ignores
    /// case, and unknown types fall back to application/octet-stream.
    /// </summary>
    private static string Mime(string ext) => ext.ToLowerInvariant() switch

    {

        ".pdf" => "application/pdf",

        ".png" => "image/png",

        ".jpg" or ".jpeg" => "image/jpeg",

        ".gif" => "image/gif",

        ".webp" => "image/webp",

        ".txt" => "text/plain",

        ".csv" => "text/csv",

        ".htm" or ".html" => "text/html",

        ".zip" => "application/zip",

        ".ics" => "text/calendar",

        ".doc" => "application/msword",

        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",

        ".xls" => "application/vnd.ms-excel",

        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",

        ".ppt" => "application/vnd.ms-powerpoint",

        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",

        ".mp3" => "audio/mpeg",

        ".mp4" => "video/mp4",

        ".mov" => "video/quicktime",

        ".heic" => "image/heic",

        ".rtf" => "application/rtf",

        _ => "application/octet-stream",

    };



    // ---- Links ------------------------------------------------------------



    private async Task AddLinkAsync()

    {

        var url = Prompt.Ask(this, "Add a link", "Web address (https://...)", "https://");

        if (string.IsNullOrWhiteSpace(url) || url == "https://") return;

        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)

            && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)

            && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;

        await _editor.CommandAsync("createLink", url);

    }



    // ---- Sending ----------------------------------------------------------



    private void Status(string text, bool bad = false)

    { _status.Text = text; _status.ForeColor = bad ? Theme.P.Danger : Theme.P.Muted; }



    /// <summary>
    /// async void event handler: e.Cancel must be set before the first await, because the event
    /// returns to WinForms at that point. If the user agrees, the form closes again through
    /// BeginInvoke, and _askedClose lets that second pass through.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)

    {

        if (_sent || _askedClose) return;             // let it go

        if (_sending) { e.Cancel = true; return; }    // sending: wait

        e.Cancel = true;

        string current;

        try { current = await _editor.EditorTextAsync(); }

        catch { current = ""; }

        // Replies and forwards come with To and Subject filled in, so for them only attachments or
        // body text count as changes; text below the signature separator is ignored.
        var dirty = _files.Count > 0 || (_kind == ComposeKind.New && (_to.Text.Trim().Length > 0

            || _subject.Text.Trim().Length > 0)) || CurrentBody(current).Length > 0;

        if (dirty && MessageBox.Show(this, "Discard this email?", "GalroDex", MessageBoxButtons.OKCancel,

            MessageBoxIcon.Question) != DialogResult.OK) return;

        _askedClose = true;

        BeginInvoke(new Action(Close));            // close outside this event

    }



    /// <summary>The text above the signature separator.</summary>

    private static string CurrentBody(string text)

    {

        // Takes the lines above the first one whose trimmed text is the "--" separator, so a body
        // holding only the signature counts as empty.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');

        var sig = Array.FindIndex(lines, l => l.Trim() is "--" or "-- " or "--\u00A0");

        return string.Join("\n", sig >= 0 ? lines.Take(sig) : lines).Trim();

    }



    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)

    {

        // Ctrl+Enter starts sending without waiting for it; Escape goes through OnClosing like any
        // other close.
        if (keyData == (Keys.Control | Keys.Enter)) { _ = SendAsync(false); return true; }

        if (keyData == Keys.Escape) { Close(); return true; }

        return base.ProcessCmdKey(ref msg, keyData);

    }

}
