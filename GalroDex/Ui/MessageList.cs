/*
 * Draws the message list as rows on top of RowList and keeps a multi-row selection keyed by each
 * item's Key string rather than by index, so a selection can outlast a reload. SetItems either
 * patches the rows in place or swaps in a new list. The mouse and keyboard handlers then update
 * _selected, _focus and _anchor together and raise SelectionChanged, Opened or another event
 * instead of acting themselves. While LoadingMore is set, one extra, unselectable row follows the
 * last item and paints as a loading line. Scrolling near the end asks for more through WantMore.
 */
using System.Windows.Forms;
using GalroDex.Core.Api;
using GalroDex.Core.Mail;

namespace GalroDex.App.Ui;

/// <summary>The middle pane. Keyboard: Up/Down moves, Shift extends, Enter opens, Ctrl+A.</summary>
internal sealed class MessageList : RowList
{
    public bool ShowMailbox { get; set; }                // search across mailboxes
    public bool Outgoing { get; set; }                    // show recipient instead of sender
    public bool Loading { get; set; }
    public bool LoadingMore { get; set; }
    public string EmptyText { get; set; } = "";

    private string? _anchor;                              // end of a shift range
    /// <summary>
    /// _focus is the row that keyboard moves start from and the row Current returns. A shift range
    /// runs from _anchor to the row that becomes _focus.
    /// </summary>
    private string? _focus;

    public event Action? SelectionChanged;
    public event Action<MailItem>? Opened;                // double click or Enter
    public event Action<MailItem>? FlagClicked;
    public event Action? WantMore;                        // reached the end -> fetch older
    public event Action<MailItem, System.Drawing.Point>? ContextMenuWanted;

    private List<MailItem> _items = [];
    /// <summary>
    /// Holds keys, not items. Selected filters _items, so it comes back in display order, not in
    /// the order rows were clicked.
    /// </summary>
    private readonly HashSet<string> _selected = [];

    public MessageList() => AccessibleName = "Emails";

    protected override System.Drawing.Color Back => Theme.P.List;
    /// <summary>
    /// Any index &gt;= _items.Count is the loading row, and RowHeight, Selectable and PaintRow all
    /// test it that way.
    /// </summary>
    protected override int RowCount => _items.Count + (LoadingMore ? 1 : 0);
    protected override int RowHeight(int i) => i < _items.Count ? Theme.S(this, 80) : Theme.S(this, 44);
    protected override bool Selectable(int i) => i < _items.Count;

    public IReadOnlyList<MailItem> Items => _items;
    /// <summary>
    /// Looked up by key on each read. It is null when nothing has focus.
    /// </summary>
    public MailItem? Current => _focus is null ? null : _items.FirstOrDefault(x => x.Key == _focus);
    public List<MailItem> Selected => _items.Where(x => _selected.Contains(x.Key)).ToList();

    /// <summary>Replace the list, keeping where the reader scrolled to.</summary>
    public void SetItems(List<MailItem> items, bool keepSelection = true)
    {
        // Same emails, maybe new read/flag states: update rows in place so a
        // change never throws the layout away.
        if (items.Count == _items.Count
            && items.Select(x => x.Key).SequenceEqual(_items.Select(x => x.Key)))
        {
            // The keys match in order, so slot i holds the same email in both lists. Every slot
            // takes the new object so later reads see fresh data, but only rows whose
            // LooksDifferent is true get repainted. Selection, focus and scroll are left alone
            // here, whatever keepSelection says.
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].LooksDifferent(_items[i])) { _items[i] = items[i]; InvalidateRow(i); }
                else _items[i] = items[i];
            }
            return;
        }

        // Taken before _items changes, because IndexAt measures the layout that is on screen now.
        var topKey = keepSelection ? FirstVisibleKey() : null;
        _items = items;
        var keys = items.Select(x => x.Key).ToHashSet();
        // Keys that are gone drop out of the selection and focus. _anchor is not pruned, so the
        // range code falls back when its key is missing.
        _selected.RemoveWhere(k => !keys.Contains(k));
        if (_focus is not null && !keys.Contains(_focus)) _focus = null;
        RowsChanged();
        if (topKey is not null)
        {
            var i = _items.FindIndex(x => x.Key == topKey);
            // Adding ScrollOffset turns the row's rectangle top into the value ScrollTo takes, so
            // the same email stays at the top. If it is gone, the scroll stays where RowsChanged
            // left it.
            if (i >= 0) ScrollTo(RowRect(i).Top + ScrollOffset);
        }
        else if (!keepSelection) ScrollTo(0);
    }

    private string? FirstVisibleKey()
    {
        // The row at the top may be the loading row, which has no item, so it yields null.
        var i = IndexAt(0);
        return i >= 0 && i < _items.Count ? _items[i].Key : null;
    }

    /// <summary>
    /// Swaps in one updated item by key and repaints that row. It does nothing if the key isn't
    /// listed, and it leaves the selection alone.
    /// </summary>
    public void Refresh(MailItem m)
    {
        var i = _items.FindIndex(x => x.Key == m.Key);
        if (i < 0) return;
        _items[i] = m;
        InvalidateRow(i);
    }

    /// <summary>
    /// Makes a single selection and resets _anchor, so the next shift range starts here. A null or
    /// unknown key clears the selection and focus but keeps _anchor. Pass notify false to set the
    /// selection without waking listeners.
    /// </summary>
    public void Select(string? key, bool notify = true)
    {
        _selected.Clear();
        if (key is not null && _items.Any(x => x.Key == key))
        {
            _selected.Add(key);
            _focus = _anchor = key;
            EnsureVisible(_items.FindIndex(x => x.Key == key));
        }
        else _focus = null;
        Invalidate();
        if (notify) SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Focus and anchor are left unchanged, so a following shift range still pivots on the old
    /// anchor.
    /// </summary>
    public void SelectAll()
    {
        foreach (var m in _items) _selected.Add(m.Key);
        Invalidate();
        SelectionChanged?.Invoke();
    }

    /// <summary>The message to move to after archiving/deleting a selection.</summary>
    public string? NextAfter(IReadOnlyCollection<MailItem> gone)
    {
        // Prefers the first remaining row after the last removed one, else the nearest row before
        // the first removed one. With A B C D E, losing {B,C} gives D; losing {D,E} gives C;
        // losing all gives null.
        var keys = gone.Select(x => x.Key).ToHashSet();
        var last = _items.FindLastIndex(x => keys.Contains(x.Key));
        for (var i = last + 1; i < _items.Count; i++) if (!keys.Contains(_items[i].Key)) return _items[i].Key;
        var first = _items.FindIndex(x => keys.Contains(x.Key));
        for (var i = first - 1; i >= 0; i--) if (!keys.Contains(_items[i].Key)) return _items[i].Key;
        return null;
    }

    protected override void OnScrolled()
    {
        // Skips the request while a page is already loading and when the list is empty.
        if (NearEnd && !LoadingMore && _items.Count > 0) WantMore?.Invoke();
    }

    /// <summary>
    /// This one rectangle serves both painting and hit testing, so the drawn flag and its clickable
    /// area always match.
    /// </summary>
    private System.Drawing.Rectangle FlagRect(System.Drawing.Rectangle r) => new(r.Right - Theme.S(this, 40), r.Y + Theme.S(this, 32),
                                                   Theme.S(this, 22), Theme.S(this, 22));

    protected override void RowMouseDown(int i, MouseEventArgs e)
    {
        var m = _items[i];
        if (e.Button == MouseButtons.Right)
        {
            // Right-clicking an already selected row keeps the whole selection, so the menu can
            // act on all of it. Right-clicking any other row selects it alone first.
            if (!_selected.Contains(m.Key)) Select(m.Key);
            ContextMenuWanted?.Invoke(m, e.Location);
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // Handled before any selection logic, so clicking the flag never changes the selection.
        if (FlagRect(RowRect(i)).Contains(e.Location)) { FlagClicked?.Invoke(m); return; }

        var ctrl = (ModifierKeys & Keys.Control) != 0;
        var shift = (ModifierKeys & Keys.Shift) != 0;
        // Ctrl wins over Shift. A plain click goes through Select only when the selection isn't
        // already exactly this row, which avoids a redundant SelectionChanged.
        if (ctrl)
        {
            // Remove returns false when the key was absent, which turns this into a toggle.
            if (!_selected.Remove(m.Key)) _selected.Add(m.Key);
            _focus = _anchor = m.Key;
            Invalidate();
            SelectionChanged?.Invoke();
        }
        else if (shift && _anchor is not null)
        {
            // Each shift click rebuilds the range from the fixed anchor, replacing the previous
            // selection. If the anchor's key has left the list, the range is just the clicked row.
            var from = _items.FindIndex(x => x.Key == _anchor);
            if (from < 0) from = i;
            _selected.Clear();
            for (var k = Math.Min(from, i); k <= Math.Max(from, i); k++) _selected.Add(_items[k].Key);
            _focus = m.Key;
            Invalidate();
            SelectionChanged?.Invoke();
        }
        else if (_selected.Count != 1 || !_selected.Contains(m.Key)) Select(m.Key);
    }

    protected override void RowDoubleClick(int i, MouseEventArgs e)
    {
        // A double click on the flag area does not open the message, since its first click already
        // toggled the flag.
        if (e.Button == MouseButtons.Left && !FlagRect(RowRect(i)).Contains(e.Location))
            Opened?.Invoke(_items[i]);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_items.Count == 0) return;
        // With no focus cur is -1, so Down lands on row 0 and Up clamps to 0.
        var cur = _focus is null ? -1 : _items.FindIndex(x => x.Key == _focus);
        // A page is Height divided by the scaled row height, at least one row. For example, 400
        // pixels at 100% scale moves 5 rows. Targets are always >= 0, so -2 safely marks an
        // unhandled key.
        int to = e.KeyCode switch
        {
            Keys.Down => Math.Min(_items.Count - 1, cur + 1),
            Keys.Up => Math.Max(0, cur - 1),
            Keys.Home => 0,
            Keys.End => _items.Count - 1,
            Keys.PageDown => Math.Min(_items.Count - 1, cur + Math.Max(1, Height / Theme.S(this, 80))),
            Keys.PageUp => Math.Max(0, cur - Math.Max(1, Height / Theme.S(this, 80))),
            _ => -2
        };
        if (to == -2)
        {
            if (e.KeyCode == Keys.Enter && Current is not null) { Opened?.Invoke(Current); e.Handled = true; }
            return;
        }
        // Moves without Shift go through Select, which also moves the anchor. Shift moves keep the
        // anchor and extend the range exactly as shift-click does.
        e.Handled = true;
        if (e.Shift && _anchor is not null)
        {
            var from = _items.FindIndex(x => x.Key == _anchor);
            if (from < 0) from = to;
            _selected.Clear();
            for (var k = Math.Min(from, to); k <= Math.Max(from, to); k++) _selected.Add(_items[k].Key);
            _focus = _items[to].Key;
            EnsureVisible(to);
            Invalidate();
            SelectionChanged?.Invoke();
        }
        else Select(_items[to].Key);
    }

    protected override void PaintRow(System.Drawing.Graphics g, int i, System.Drawing.Rectangle r, bool hover)
    {
        var p = Theme.P;
        var dpi = Theme.Dpi(this);
        // The trailing loading row shows only a centred line of text.
        if (i >= _items.Count)
        {
            Txt(g, "Loading older emails...", Theme.Font(dpi, 9), r, p.Muted, TextFormatFlags.HorizontalCenter);
            return;
        }
        var m = _items[i];
        var selected = _selected.Contains(m.Key);
        // A bit of inset so hover and selection read as rounded pills instead
        // of full width slabs, like Mail and Spark list these rows.
        var card = new System.Drawing.RectangleF(r.X + Theme.S(this, 6), r.Y + Theme.S(this, 2),
                                                 r.Width - Theme.S(this, 12), r.Height - Theme.S(this, 4));
        // Selection beats hover. A row with neither gets a thin divider instead of a filled card.
        if (selected) Theme.FillRound(g, p.Selected, card, Theme.Sf(this, 6));
        else if (hover) Theme.FillRound(g, p.Hover, card, Theme.Sf(this, 6));
        else Line(g, p.Line, r.X + Theme.S(this, 18), r.Bottom - 1, r.Right - Theme.S(this, 18));

        var unseen = !m.Seen;
        // A dot at the left edge marks an unread email. The date, name and subject below also
        // switch to semibold for it.
        if (unseen) Dot(g, p.Accent, new(r.X + Theme.S(this, 10), r.Y + Theme.S(this, 18), Theme.S(this, 7), Theme.S(this, 7)));

        var left = r.X + Theme.S(this, 24);
        var right = r.Right - Theme.S(this, 18);

        var dateText = MailText.ShortDate(m.Date);
        var dateFont = unseen ? Theme.Semibold(dpi, 8.5f) : Theme.Font(dpi, 8.5f);
        var dateW = TextRenderer.MeasureText(dateText, dateFont).Width;
        // Sent views show the recipient and received views the sender. A draft overrides both just
        // below.
        var name = Outgoing
            ? (string.IsNullOrWhiteSpace(m.ToText) ? "(no recipient)" : "To: " + m.ToText)
            : string.IsNullOrWhiteSpace(m.Sender) ? "(unknown sender)" : m.Sender;
        if (m.Draft) name = "Draft" + (string.IsNullOrWhiteSpace(m.ToText) ? "" : " to " + m.ToText);

        // The name's width leaves room for the measured date plus a 10-unit gap.
        var nameRect = new System.Drawing.Rectangle(left, r.Y + Theme.S(this, 10),
                                                    right - left - dateW - Theme.S(this, 10), Theme.S(this, 22));
        Txt(g, name, unseen ? Theme.Semibold(dpi, 10.5f) : Theme.Font(dpi, 10.5f), nameRect, p.Ink, TextFormatFlags.Default);
        Txt(g, dateText, dateFont, new(right - dateW, r.Y + Theme.S(this, 10), dateW, Theme.S(this, 22)),
            unseen ? p.Accent : p.Muted, TextFormatFlags.Default);

        // Subject: leave room for the flag/attachment at the right
        var subjRight = Theme.S(this, 26) + (m.HasAttachments ? Theme.S(this, 20) : 0);
        var subject = string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject;
        // The subject reserves 26 units on the right for the flag, plus 20 more when the
        // attachment clip is drawn.
        Txt(g, subject, unseen ? Theme.Semibold(dpi, 9.5f) : Theme.Font(dpi, 9.5f),
            new(left, r.Y + Theme.S(this, 32), right - left - subjRight, Theme.S(this, 20)), p.Ink, TextFormatFlags.Default);

        // The flag gets a Mail.ru-style hit area to the right of the row.
        var flagArea = FlagRect(r);
        var fr = new System.Drawing.RectangleF(flagArea.X + Theme.S(this, 4), flagArea.Y + Theme.S(this, 3),
                                               Theme.S(this, 14), Theme.S(this, 16));
        // A set flag is always drawn filled. An unset one appears, as an outline, only on hover or
        // selection.
        if (m.Flagged) Icons.Flag(g, fr, p.Danger, true);
        else if (hover || selected) Icons.Flag(g, fr, p.Faint, false);
        if (m.HasAttachments) Icons.Clip(g, new System.Drawing.RectangleF(flagArea.X - Theme.S(this, 18),
                                                                          flagArea.Y + Theme.S(this, 3),
                                                                          Theme.S(this, 14), Theme.S(this, 16)), p.Muted);

        var tagWidth = 0;
        var box = ShowMailbox && !string.IsNullOrWhiteSpace(m.MailboxName) ? m.MailboxName : "";
        if (box.Length > 0)
        {
            var small = Theme.Font(dpi, 7.5f);
            // The chip is the text width plus 14 units of padding, capped at half the text area.
            // The extra 8 added afterwards keeps a gap between the preview text and the chip.
            tagWidth = Math.Min(TextRenderer.MeasureText(box, small).Width + Theme.S(this, 14), (right - left) / 2);
            var chip = new System.Drawing.RectangleF(right - tagWidth, r.Y + Theme.S(this, 55), tagWidth, Theme.S(this, 18));
            Theme.FillRound(g, p.AccentSoft, chip, Theme.Sf(this, 9));
            Txt(g, box, small, System.Drawing.Rectangle.Round(chip), Theme.Dark ? p.Ink : p.Accent, TextFormatFlags.HorizontalCenter);
            tagWidth += Theme.S(this, 8);
        }

        // Line breaks are flattened to spaces so the preview stays on its single line.
        var preview = (m.Preview ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
        Txt(g, preview, Theme.Font(dpi, 9), new(left, r.Y + Theme.S(this, 54), right - left - tagWidth, Theme.S(this, 20)),
            p.Muted, TextFormatFlags.Default);
    }

    protected override void PaintOverlay(System.Drawing.Graphics g)
    {
        // Draws only on an empty list. Loading takes priority over EmptyText, and an empty
        // EmptyText draws nothing.
        if (_items.Count > 0) return;
        var p = Theme.P;
        var text = Loading ? "Loading..." : EmptyText;
        if (string.IsNullOrEmpty(text)) return;
        TextRenderer.DrawText(g, text, Theme.Font(Theme.Dpi(this), 10), new System.Drawing.Rectangle(
            Theme.S(this, 20), Theme.S(this, 60), Width - Theme.S(this, 40), Theme.S(this, 60)), p.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
