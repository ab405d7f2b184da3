using GalroDex.Core.Api;

namespace GalroDex.App.Ui;

/// <summary>
/// The folder pane: the account's own folders, then All inboxes and each linked mailbox, which opens to show its folders.
/// A click on a folder or on All inboxes chooses that scope; a click on a mailbox opens or closes it.
/// </summary>
internal sealed class Sidebar : RowList
{
    public sealed record Data(string Account, string DisplayName, List<MailFolder> Own, HubSummary Hub,
                              Dictionary<string, List<MailFolder>> Linked, HashSet<string> Expanded, HashSet<string> ReadOnly);

    private enum Kind { Heading, Scope, Mailbox }

    private sealed record Row(Kind Kind, string Text, int Depth = 0, MailScope? Scope = null, string? Mailbox = null,
                              int Unread = 0, bool Open = false, bool ReadOnly = false);

    private List<Row> _rows = [];
    private string? _selected;

    public event Action<MailScope>? ScopeChosen;
    /// <summary>A linked mailbox opened (true) or closed (false).</summary>
    public event Action<string, bool>? LinkedToggled;

    public Sidebar() => AccessibleName = "Folders";

    protected override Color Back => Theme.P.Sidebar;
    protected override int RowCount => _rows.Count;
    protected override bool Selectable(int i) => _rows[i].Kind != Kind.Heading;
    protected override int RowHeight(int i) => Theme.S(this, _rows[i].Kind == Kind.Heading ? 36 : 32);

    /// <summary>The key of the scope shown as chosen.</summary>
    public string? SelectedKey
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    /// <summary>Every scope the pane shows, so a saved one can be found again.</summary>
    public IEnumerable<MailScope> Scopes => _rows.Where(r => r.Scope is not null).Select(r => r.Scope!);

    public void SetData(Data d)
    {
        var me = string.IsNullOrWhiteSpace(d.DisplayName) ? d.Account : d.DisplayName;
        var rows = new List<Row> { new(Kind.Heading, me) };
        rows.AddRange(d.Own.Select(f => FolderRow(f, d.Account, me, 0)));
        if (d.Hub.Enabled)
        {
            rows.Add(new(Kind.Heading, "Linked mailboxes"));
            rows.Add(new(Kind.Scope, "All inboxes", Scope: new AllInboxesScope(), Unread: d.Hub.UnreadTotal));
            foreach (var l in d.Hub.Links.Where(l => !string.Equals(l.Mailbox, d.Account, StringComparison.OrdinalIgnoreCase)))
            {
                var open = d.Expanded.Contains(l.Mailbox);
                rows.Add(new(Kind.Mailbox, l.Name, Mailbox: l.Mailbox, Unread: l.Unread, Open: open, ReadOnly: d.ReadOnly.Contains(l.Mailbox)));
                if (open && d.Linked.TryGetValue(l.Mailbox, out var folders))
                    rows.AddRange(folders.Select(f => FolderRow(f, l.Mailbox, l.Name, 1)));
            }
        }
        _rows = rows;
        RowsChanged();
    }

    private static Row FolderRow(MailFolder f, string mailbox, string mailboxName, int indent) =>
        new(Kind.Scope, f.Label, indent + f.Depth, new FolderScope(mailbox, mailboxName, f.Path, f.Label, f.Special),
            Unread: f.ShowsUnread ? f.Unseen : 0);

    protected override void RowMouseUp(int i, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var row = _rows[i];
        if (row.Kind == Kind.Mailbox) LinkedToggled?.Invoke(row.Mailbox!, !row.Open);
        else if (row.Scope is not null) ScopeChosen?.Invoke(row.Scope);
    }

    protected override void PaintRow(Graphics g, int i, Rectangle r, bool hover)
    {
        var p = Theme.P;
        var dpi = Theme.Dpi(this);
        var row = _rows[i];
        if (row.Kind == Kind.Heading)
        {
            Txt(g, row.Text.ToUpperInvariant(), Theme.Semibold(dpi, 8f),
                new Rectangle(r.X + Theme.S(this, 18), r.Y + Theme.S(this, 10), r.Width - Theme.S(this, 30), r.Height - Theme.S(this, 10)), p.Muted);
            return;
        }
        var pill = new RectangleF(r.X + Theme.S(this, 8), r.Y + Theme.S(this, 1), r.Width - Theme.S(this, 16), r.Height - Theme.S(this, 2));
        if (row.Scope is not null && row.Scope.Key == _selected) Theme.FillRound(g, p.Selected, pill, Theme.Sf(this, 6));
        else if (hover) Theme.FillRound(g, p.Hover, pill, Theme.Sf(this, 6));

        var left = r.X + Theme.S(this, 18) + row.Depth * Theme.S(this, 14);
        if (row.Kind == Kind.Mailbox)
        {
            Txt(g, row.Open ? "\u25BE" : "\u25B8", Theme.Font(dpi, 9), new Rectangle(left, r.Y, Theme.S(this, 14), r.Height), p.Muted);
            left += Theme.S(this, 16);
        }
        var right = r.Right - Theme.S(this, 18);
        if (row.Unread > 0)
        {
            var count = row.Unread.ToString();
            var w = TextRenderer.MeasureText(count, Theme.Semibold(dpi, 8.5f)).Width;
            Txt(g, count, Theme.Semibold(dpi, 8.5f), new Rectangle(right - w, r.Y, w, r.Height), p.Accent);
            right -= w + Theme.S(this, 8);
        }
        if (row.ReadOnly)
        {
            var w = TextRenderer.MeasureText("read only", Theme.Font(dpi, 8f)).Width;
            Txt(g, "read only", Theme.Font(dpi, 8f), new Rectangle(right - w, r.Y, w, r.Height), p.Faint);
            right -= w + Theme.S(this, 8);
        }
        Txt(g, row.Text, row.Unread > 0 ? Theme.Semibold(dpi, 9.5f) : Theme.Font(dpi, 9.5f),
            new Rectangle(left, r.Y, Math.Max(0, right - left), r.Height), p.Ink);
    }
}
