/*
 * Runs the main mail window: a sidebar of scopes, a message list under a header, and a reader
 * pane, with a background watcher whose folder, hub, inbox and failure events are moved onto the
 * UI thread through Ui. StartAsync first paints from the cached sidebar snapshot and opens the
 * last scope, then refreshes the account from the server and only then starts the watcher.
 * LoadListAsync and LoadMoreAsync fill the list, and the shared _listVersion counter lets a newer
 * load discard the results of an older one. Actions change rows and unread counts at once, tell
 * the server afterwards, and reload the list when the server refuses. Folder lists, hub counts and
 * the read-only mailbox set are shared state that ApplySidebar pushes to the sidebar, the header
 * and the UnreadChanged event.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GalroDex.App.Ui;
using GalroDex.Core.Api;
using GalroDex.Core.Mail;
using GalroDex.Core.Store;
using GalroDex.Core.Util;

namespace GalroDex.App;

internal sealed class MainForm : Form
{
    private readonly MailApi _api;
    private readonly MailCache _cache;
    private readonly Settings _settings;
    private readonly ILog _log;
    /// <summary>
    /// Created in the constructor and disposed in FormClosed. It is started only at the end of
    /// StartAsync, after the first account refresh, so HubEnabled is set from fresh data before it
    /// begins.
    /// </summary>
    private readonly MailWatcher _watcher;
    private readonly ReaderPane _reader;

    /// <summary>
    /// Stays null until a compose window first asks for signatures. LoadSignaturesAsync resets it
    /// to null on failure, so the next compose asks again.
    /// </summary>
    private Task<Dictionary<string, Signature>>? _signatures;   // one fetch per session

    /// <summary>
    /// The text also works as a marker: several paths compare _listBanner.Text with it, so they
    /// hide the banner only when it shows this offline note and leave other notes alone.
    /// </summary>
    private const string Offline = "You're offline. Showing the mail saved on this PC.";

    /// <summary>
    /// Panel1 is fixed in both splitters. When the window grows, the sidebar keeps its width and
    /// the extra space goes to _inner; inside _inner the list keeps its width, so the reader takes
    /// the growth.
    /// </summary>
    private readonly SplitContainer _outer = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Orientation = Orientation.Vertical };
    private readonly SplitContainer _inner = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Orientation = Orientation.Vertical };
    private readonly Sidebar _sidebar = new() { Dock = DockStyle.Fill };
    private readonly MessageList _list = new() { Dock = DockStyle.Fill };
    private readonly Surface _sideTop = new() { Dock = DockStyle.Top, Back = p => p.Sidebar };
    private readonly Surface _sideBottom = new() { Dock = DockStyle.Bottom, Back = p => p.Sidebar };
    private readonly Surface _listHead = new() { Dock = DockStyle.Top, Back = p => p.List, LineBottom = true };
    private readonly Banner _listBanner = new() { Dock = DockStyle.Top };
    /// <summary>
    /// Kept apart from _listBanner so an account-hold message stays up while the timed notes come
    /// and go on the other banner.
    /// </summary>
    private readonly Banner _heldBanner = new() { Dock = DockStyle.Top };

    private readonly Label _title = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _subtitle = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly InputBox _search = new("Search mail");
    private readonly MoButton _refresh = new("Get new mail", MoButton.Kinds.Subtle, "\uE72C") { IconOnly = true, Tip = "Get new mail (F5)" };
    private readonly MoButton _compose = new("New email", MoButton.Kinds.Primary, "\uE70F");
    private readonly MoButton _settingsButton = new("Settings", MoButton.Kinds.Subtle, "\uE713");
    /// <summary>
    /// Hides _listBanner six seconds after a Note without keep. Note stops and restarts it, so
    /// every new note gets the full interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bannerTimer = new() { Interval = 6000 };

    private string _displayName = "";
    /// <summary>
    /// Starts as the "off" summary until the snapshot or the server supplies one. The unread totals
    /// and the choice of hub paging both read Enabled from it.
    /// </summary>
    private HubSummary _hub = HubSummary.Off;
    private List<MailFolder> _own = [];
    /// <summary>
    /// Folder lists of other people's mailboxes, filled from the snapshot, from expanding them in
    /// the sidebar, or from MoveMenu. Like the other mailbox-keyed sets here, keys compare
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<MailFolder>> _linked = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mailboxes whose delegation cannot send. Items in them may still be marked read or unread,
    /// but other actions, snooze, delete and replies are refused with a read-only note.
    /// </summary>
    private readonly HashSet<string> _readOnly = new(StringComparer.OrdinalIgnoreCase);
    private List<Delegation> _helping = [];
    /// <summary>
    /// Autocomplete entries learned from the senders of listed mail. Learn caps the size, and
    /// Context hands a fresh copy to each compose window.
    /// </summary>
    private readonly Dictionary<string, Contact> _contacts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Taken from the API when the form is built; an empty string when the API has no account.
    /// </summary>
    public string Account { get; }
    /// <summary>
    /// Raised by ApplySidebar with the combined unread total, only when that total differs from the
    /// last one raised.
    /// </summary>
    public event Action<int>? UnreadChanged;
    public event Action<List<MailItem>>? NewMail;
    /// <summary>The window went to the tray rather than closing.</summary>
    public event Action? HiddenToTray;
    public event Action? OpenSettings;
    /// <summary>
    /// When true, FormClosing lets the close through even with close-to-tray turned on.
    /// </summary>
    public bool Quitting { get; set; }

    // Listing state
    private MailScope _scope;
    private string _query = "";
    private int _listVersion;               // superseded loads drop their results
    /// <summary>
    /// 1-based page number for offset paging. It is reset to 1 by every full load and advanced only
    /// when _hubPaging is false.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set from the last fetched page. LoadMoreAsync returns at once when it is false.
    /// </summary>
    private bool _more;
    private bool _loadingMore;
    private bool _hubPaging;                // use the server's cursor (all-inboxes, other people's inboxes)
    /// <summary>
    /// Server cursor returned with the last page. It is used as the "before" value of the next hub
    /// page instead of _page.
    /// </summary>
    private long? _next;

    /// <summary>
    /// Starts at -1 so the first ApplySidebar always raises UnreadChanged, even when the real total
    /// is zero.
    /// </summary>
    private int _unread = -1;
    private CancellationTokenSource? _openCts;   // aborts an in-flight open when the selection moves on

    /// <summary>
    /// The order matters: placement and layout come before the theme is applied, and all network
    /// work waits for Load. By then the window handle exists, which Ui and BeginInvoke need.
    /// </summary>
    public MainForm(MailApi api, MailCache cache, Settings settings, ILog log)
    {
        _api = api;
        _cache = cache;
        _settings = settings;
        _log = log;
        Account = api.Account ?? "";
        // The default scope is the user's own Inbox. StartAsync replaces it with the saved scope
        // when the sidebar still offers one with that key.
        _scope = new FolderScope(Account, Account, "INBOX", "Inbox", "\\Inbox");
        _watcher = new MailWatcher(api, log);
        _reader = new ReaderPane(api, log) { Dock = DockStyle.Fill };

        Text = "GalroDex";
        Icon = Icons.App;
        AutoScaleMode = AutoScaleMode.None;     // we scale by hand through Theme.S
        Font = Theme.FormFont;
        KeyPreview = true;
        MinimumSize = new Size(Theme.S(this, 860), Theme.S(this, 520));
        StartPosition = FormStartPosition.Manual;
        RestoreWindow();
        BuildLayout();
        Wire();

        Theme.ApplyTo(this);
        Restyle();
        Theme.Changed += OnThemeChanged;
        // StartAsync runs once the form loads, so the cached list is on screen before the first
        // account request goes out.
        Load += async (_, _) => await StartAsync();
    }

    /// <summary>Window first: three panes with a header over the middle and the reader.</summary>
    private void BuildLayout()
    {
        _sideTop.Height = Theme.S(this, 64);
        _sideTop.Controls.Add(_compose);
        // The compose button keeps a 14-unit margin on each side and on top. For a 240-pixel
        // sidebar at 96 DPI it sits at x=14, y=14 and is 212 wide and 38 high.
        _sideTop.Resize += (_, _) => _compose.SetBounds(Theme.S(this, 14), Theme.S(this, 14), _sideTop.Width - Theme.S(this, 28), Theme.S(this, 38));
        _sideBottom.Height = Theme.S(this, 48);
        _sideBottom.Controls.Add(_settingsButton);
        _settingsButton.Location = new Point(Theme.S(this, 10), Theme.S(this, 8));
        // The Fill control is added first. WinForms docks the controls added later first, so the
        // top and bottom bars claim their strips and the sidebar fills what is left between them.
        _outer.Panel1.Controls.Add(_sidebar);
        _outer.Panel1.Controls.Add(_sideTop);
        _outer.Panel1.Controls.Add(_sideBottom);

        _listHead.Height = Theme.S(this, 108);
        _listHead.Controls.AddRange([_title, _subtitle, _search, _refresh]);
        _listHead.Resize += (_, _) => LayoutHead();

        // Added in this order, the header docks at the very top, the held banner below it, then
        // the list banner, and the list fills the rest. The list goes first so it takes only the
        // remaining space.
        _inner.Panel1.Controls.Add(_list);
        _inner.Panel1.Controls.Add(_listBanner);
        _inner.Panel1.Controls.Add(_heldBanner);
        _inner.Panel1.Controls.Add(_listHead);
        _inner.Panel2.Controls.Add(_reader);
        _outer.Panel2.Controls.Add(_inner);
        Controls.Add(_outer);

        foreach (SplitContainer s in new[] { _outer, _inner })
        {
            s.SplitterWidth = Theme.S(this, 5);
            // Paints the splitter in the colour of the pane on its left and draws a one-pixel rule
            // down its middle. With a 5-pixel splitter starting at x=240, the rule is drawn at
            // x=242.
            s.Paint += (o, e) =>
            {
                var c = (SplitContainer)o!;
                Rectangle r = c.SplitterRectangle;
                using SolidBrush b = new(c == _outer ? Theme.P.Sidebar : Theme.P.List);
                e.Graphics.FillRectangle(b, r);
                using Pen pen = new(Theme.P.Line);
                e.Graphics.DrawLine(pen, r.X + r.Width / 2, r.Top, r.X + r.Width / 2, r.Bottom);
            };
        }
        // The sidebar can't be dragged narrower than 200 scaled units. Restoring the saved width
        // clamps to this same floor.
        _outer.Panel1MinSize = Theme.S(this, 200);
        // The message list never shrinks below what a row needs: density without guesswork.
        _inner.Panel1MinSize = Theme.S(this, 300);
        // Runs on Shown, once the window has its real size, so the list's upper bound uses the
        // actual inner width.
        Shown += (_, _) =>
        {
            try
            {
                // Saved widths are stored in 96-DPI units and scaled back here. The sidebar is
                // clamped to 200–380. The list runs from 300 to the inner width minus 360, but its
                // upper bound never drops below 300. Example at 96 DPI: inner width 900 and a
                // saved ListWidth of 700 give Clamp(700, 300, 540) = 540, which leaves 360 for the
                // reader.
                _outer.SplitterDistance = Math.Clamp(Theme.S(this, _settings.SidebarWidth), Theme.S(this, 200), Theme.S(this, 380));
                _inner.SplitterDistance = Math.Clamp(Theme.S(this, _settings.ListWidth), Theme.S(this, 300), Math.Max(Theme.S(this, 300), _inner.Width - Theme.S(this, 360)));
            }
            catch { /* window too small to hold both bars */ }
        };
    }

    /// <summary>Keeps the button on the right edge and the texts the width that is left.</summary>
    private void LayoutHead()
    {
        // Fonts are rebuilt on every resize from the form's current DPI. That way a DPI change
        // picks up new sizes along with the new bounds.
        int w = _listHead.Width;
        int pad = Theme.S(this, 18);
        _title.Font = Theme.Font(Theme.Dpi(this), 15, FontStyle.Regular, Theme.DisplayFamily);
        _subtitle.Font = Theme.Font(Theme.Dpi(this), 8.5f);
        // The refresh button is right-aligned inside the padding, then pulled 6 units back into
        // it. At w=400 with an 18 pad and a 36-wide button, it lands at x=352 and the title gets
        // 400-36-36=328 pixels.
        _refresh.Location = new Point(w - pad - _refresh.Width + Theme.S(this, 6), Theme.S(this, 14));
        _title.SetBounds(pad, Theme.S(this, 10), w - pad * 2 - _refresh.Width, Theme.S(this, 30));
        // Only the title leaves room for the button. The subtitle sits lower and spans the full
        // width inside the padding.
        _subtitle.SetBounds(pad, Theme.S(this, 38), w - pad * 2, Theme.S(this, 18));
        _search.SetBounds(Theme.S(this, 14), Theme.S(this, 62), w - Theme.S(this, 28), Theme.S(this, 36));
    }

    /// <summary>
    /// Sets the colours of the containers and labels that take them from the palette rather than
    /// painting themselves. Invalidate(true) then repaints the children as well.
    /// </summary>
    private void Restyle()
    {
        Palette p = Theme.P;
        BackColor = p.Window;
        _outer.BackColor = p.Sidebar;
        _outer.Panel1.BackColor = p.Sidebar;
        _outer.Panel2.BackColor = p.List;
        _inner.BackColor = p.List;
        _inner.Panel1.BackColor = p.List;
        _inner.Panel2.BackColor = p.Reader;
        _title.BackColor = _subtitle.BackColor = p.List;
        _title.ForeColor = p.Ink;
        _subtitle.ForeColor = p.Muted;
        Invalidate(true);
    }

    /// <summary>Switching themes repaints every surface, not just what redraws itself.</summary>
    private void OnThemeChanged()
    {
        // The event can come before the handle exists; in that case the constructor's own
        // Theme.ApplyTo and Restyle cover it.
        if (!IsHandleCreated)
        {
            return;
        }
        // BeginInvoke queues the work on the UI thread and returns, so the handler doesn't wait
        // for the async re-show of the open message.
        BeginInvoke(new Action(async () =>
        {
            Native.DarkTitleBar(Handle, Theme.Dark);
            Native.CaptionColor(Handle, Theme.P.Window);
            Restyle();
            // The open message is shown again with the same read-only and all-inboxes arguments,
            // so its content is rebuilt after the palette change.
            if (_reader.Shown is { } m)
            {
                await _reader.ShowMessage(m, IsReadOnly(m.Mail), _scope is AllInboxesScope);
            }
        }));
    }

    /// <summary>The last window placement, kept on its monitor when that monitor is still there.</summary>
    private void RestoreWindow()
    {
        // int.MinValue in WindowX marks a placement that was never saved. A saved width of 400 or
        // less is also ignored.
        Settings s = _settings;
        Rectangle work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        Rectangle wanted = s.WindowW > 400 && s.WindowX != int.MinValue
            ? new Rectangle(s.WindowX, s.WindowY, s.WindowW, s.WindowH)
            : Rectangle.Empty;
        // The saved rectangle is kept only if it overlaps the working area of some connected
        // screen. Otherwise the window is centred on the primary screen.
        bool usable = !wanted.IsEmpty && Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(wanted));
        if (!usable)
        {
            // The default size is 1360×860 scaled, shrunk to leave at least 40 units of margin in
            // total. On a 1280×720 working area at 96 DPI it becomes 1240×680 at x=20, y=20.
            int w = Math.Min(Theme.S(this, 1360), work.Width - Theme.S(this, 40));
            int h = Math.Min(Theme.S(this, 860), work.Height - Theme.S(this, 40));
            wanted = new Rectangle(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h);
        }
        Bounds = wanted;
        // The window is maximised after Bounds is set, so un-maximising returns it to the restored
        // rectangle.
        if (s.WindowMax)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    private void SaveWindow()
    {
        // While the window is maximised or minimised, RestoreBounds holds its normal placement, so
        // that is what gets saved.
        Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = r.X;
        _settings.WindowY = r.Y;
        _settings.WindowW = r.Width;
        _settings.WindowH = r.Height;
        _settings.WindowMax = WindowState == FormWindowState.Maximized;
        // Widths are stored as 96-DPI units so the Shown handler can scale them for whatever DPI
        // the next start has. A 300-pixel splitter at 144 DPI is saved as 300×96/144 = 200.
        _settings.SidebarWidth = (int)(_outer.SplitterDistance * 96.0 / Theme.Dpi(this));
        _settings.ListWidth = (int)(_inner.SplitterDistance * 96.0 / Theme.Dpi(this));
        // Read back at start by FindScope. A scope that no longer exists falls back to the Inbox.
        _settings.LastScope = _scope.Key;
        _settings.Save();
    }

    private void Wire()
    {
        _compose.Click += (_, _) => Compose(ComposeKind.New);
        _settingsButton.Click += (_, _) => OpenSettings?.Invoke();
        // Asks the watcher for an immediate check and reloads without clearing the rows.
        // userAction false makes LoadListAsync merge the fresh page into what is shown.
        _refresh.Click += async (_, _) => { _watcher.CheckNow(); await LoadListAsync(false); };
        _search.Box.KeyDown += async (_, e) =>
        {
            // SuppressKeyPress keeps Enter and Escape from reaching the text box as input.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await SearchAsync(_search.Text.Trim());
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Clearing the text raises TextChanged, which already runs SearchAsync("") while
                // _query is still set. The explicit call after it then finds the query unchanged
                // and returns at once.
                _search.Text = "";
                await SearchAsync("");
                _list.Focus();
            }
        };
        // Clearing by hand goes back to the normal list without losing focus.
        _search.Box.TextChanged += async (_, _) =>
        {
            // ChooseScopeAsync empties _query before it clears the box, so this handler finds
            // nothing to undo during a scope change.
            if (_search.Text.Length == 0 && _query.Length > 0)
            {
                await SearchAsync("");
            }
        };

        _sidebar.ScopeChosen += async s => await ChooseScopeAsync(s);
        _sidebar.LinkedToggled += async (mb, open) => await ToggleLinkedAsync(mb, open);

        _list.SelectionChanged += async () => await ShowSelectionAsync();
        _list.Opened += m =>
        {
            // Opening a draft doesn't open an editor. It only shows the note from
            // ContinueDraftAsync.
            if (IsDraft(m))
            {
                ContinueDraftAsync(m);
            }
        };
        // A flag click on a read-only row is ignored quietly here. Going through ActAsync would
        // raise the read-only banner instead.
        _list.FlagClicked += async m => { if (!IsReadOnly(m)) await ActAsync([m], m.Flagged ? "unflag" : "flag"); };
        _list.WantMore += async () => await LoadMoreAsync();
        _list.ContextMenuWanted += (_, pt) => ListMenu(pt);

        _reader.Reply += () => ReplyTo(ComposeKind.Reply);
        _reader.ReplyAll += () => ReplyTo(ComposeKind.ReplyAll);
        _reader.Forward += () => ReplyTo(ComposeKind.Forward);
        _reader.Archive += async () => await ActOnSelectionAsync("archive");
        _reader.Delete += async () => await DeleteAsync();
        _reader.ToggleFlag += async () =>
        {
            List<MailItem> t = Targets();
            if (t.Count > 0)
            {
                // Everything is unflagged only when every target is already flagged; otherwise all
                // are flagged. With three selected and two flagged, all three become flagged.
                await ActAsync(t, t.All(x => x.Flagged) ? "unflag" : "flag");
            }
        };
        _reader.ToggleRead += async () =>
        {
            List<MailItem> t = Targets();
            if (t.Count > 0)
            {
                // Same rule as flagging: mixed read states become all read, and only an all-read
                // selection becomes unread.
                await ActAsync(t, t.All(x => x.Seen) ? "unseen" : "seen");
            }
        };
        _reader.MoveTo += anchor => MoveMenu(anchor);
        _reader.SnoozeMenu += anchor => SnoozeMenu(anchor);
        _reader.ShowImages += async () => await ShowImagesAsync();
        _reader.AttachmentClicked += (a, anchor) => AttachmentMenu(a, anchor);
        _reader.Mailto += to => Compose(ComposeKind.New, mailto: to);

        _bannerTimer.Tick += (_, _) =>
        {
            _bannerTimer.Stop();
            _listBanner.Hide();
        };

        _watcher.Folders += folders => Ui(() =>
        {
            // A folder list from the watcher means the server answered. The offline note is
            // hidden, and any other note stays as it was.
            _own = folders;
            _listBanner.Visible = _listBanner.Visible && _listBanner.Text != Offline;
            ApplySidebar();
        });
        _watcher.Hub += hub => Ui(() =>
        {
            _hub = hub;
            ApplySidebar();
        });
        // New Inbox items go through Quietly. They are merged into the list when the own Inbox is
        // on screen without a search, and otherwise only into its cached list.
        _watcher.InboxChanged += items => Ui(() => Quietly(new FolderScope(Account, _displayName, "INBOX", "Inbox", "\\Inbox"), items));
        _watcher.HubChanged += items => Ui(() => Quietly(new AllInboxesScope(), items));
        _watcher.NewMail += items => Ui(() => NewMail?.Invoke(items));
        // Only transient failures show anything here. Other failures leave the form as it is.
        _watcher.Failed += e => Ui(() =>
        {
            // Offline is normal; the list already shows what was saved.
            if (e is ApiException a && a.Transient)
            {
                Note(Offline, keep: true, level: Banner.Levels.Info);
            }
        });
        // Account holds raised by any API call end up on the separate held banner.
        _api.AccessHeld += e => Ui(() => Held(e));

        FormClosing += (_, e) =>
        {
            // The placement is saved on every close attempt, including one that only hides the
            // window to the tray.
            SaveWindow();
            // Only a user close hides to the tray, and only with the setting on and Quitting
            // unset. Other reasons, such as a system shutdown, close for real.
            if (!Quitting && e.CloseReason == CloseReason.UserClosing && _settings.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                HiddenToTray?.Invoke();
            }
        };
        // The theme event is unsubscribed on close, so a theme switch no longer reaches a closed
        // form.
        FormClosed += (_, _) => { _watcher.Dispose(); Theme.Changed -= OnThemeChanged; };
    }

    // ═══ banners ═══════════════════════════════════════════════════════

    private void Ui(Action a)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try { BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// With keep, the banner stays until another note replaces it or a code path hides it. Without
    /// keep, the timer hides it after its interval.
    /// </summary>
    private void Note(string text, bool keep = false, Banner.Levels level = Banner.Levels.Info)
    {
        _listBanner.Show(text, level);
        _bannerTimer.Stop();
        if (!keep)
        {
            _bannerTimer.Start();
        }
    }

    private void Held(ApiException e)
    {
        // The two known account-hold codes get their own instructions; any other error goes
        // through Friendly.Message.
        string msg = e.Error switch
        {
            "pending_changepw" => "Choose a new password for this account at galrodex.com first, then come back.",
            "pending_enroll2sv" => "Your company asks for 2-step verification. Turn it on at galrodex.com first, then come back.",
            _ => Friendly.Message(e)
        };
        // The action button appears only for "pending_" holds. Its click opens web mail through
        // the Act handler wired in StartAsync.
        _heldBanner.Show(msg, Banner.Levels.Danger,
            e.Error.StartsWith("pending_") ? "Open galrodex.com" : null);
    }

    // ═══ loading ═══════════════════════════════════════════════════════

    private async Task StartAsync()
    {
        _heldBanner.Act += () => OpenUrl(AppInfo.WebMail);

        // Cached sidebar state is applied before any request, so the window opens with folders and
        // counts even when offline.
        SidebarSnapshot? snap = _cache.Sidebar();
        if (snap is not null)
        {
            _hub = snap.Hub;
            _displayName = snap.DisplayName;
            _helping = snap.Helping;
            // The snapshot keeps every mailbox's folders in one map. The entry whose key matches
            // Account becomes _own, and all others go to _linked.
            if (snap.Folders.TryGetValue(Account, out List<MailFolder>? own))
            {
                _own = own;
            }
            foreach ((string mb, List<MailFolder> f) in snap.Folders)
            {
                if (!string.Equals(mb, Account, StringComparison.OrdinalIgnoreCase))
                {
                    _linked[mb] = f;
                }
            }
            // Read-only mailboxes are rebuilt from the cached delegations, using those that can't
            // send.
            foreach (Delegation d in _helping.Where(x => !x.CanSend))
            {
                _readOnly.Add(d.Mailbox);
            }
        }
        ApplySidebar();

        // Back to where the user was; fall back to Inbox if that mailbox is gone.
        MailScope start = FindScope(_settings.LastScope) ?? _scope;
        // The list loads before the account refresh, so mail shows without waiting for the
        // profile, folder, hub and delegation requests.
        await ChooseScopeAsync(start);

        // Warm the reader up before the first open.
        _reader.WarmUpAsync();

        await RefreshAccountAsync();
        // Set after the refresh so the watcher starts with the hub setting the server just
        // reported.
        _watcher.HubEnabled = _hub.Enabled;
        _watcher.Start();
    }

    /// <summary>
    /// A missing key, or one that no sidebar scope has any more, gives null, and the caller keeps
    /// its default scope.
    /// </summary>
    private MailScope? FindScope(string? key) => key is null ? null : _sidebar.Scopes.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Runs the requests one after another: profile, own folders, hub summary, delegations. A 404
    /// from the hub means the hub is off. A failed delegations request keeps the previous list. The
    /// sidebar and snapshot are updated only when the whole sequence gets through.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        try
        {
            Me me = await _api.MeAsync();
            _displayName = me.DisplayName;
            if (me.Pending is not null)
            {
                // A pending account state becomes a 403 whose code carries a "pending_" prefix, so
                // Held shows the matching instructions and the open-site button.
                Held(new ApiException(403, "pending_" + me.Pending));
            }

            _own = await _api.FoldersAsync(Account);

            try
            {
                _hub = await _api.HubSummaryAsync();
            }
            catch (ApiException e) when (e.Status == 404)
            {
                _hub = HubSummary.Off;
            }

            try
            {
                _helping = await _api.HelpingAsync();
                // The set is cleared before it is rebuilt. Revoked delegations drop out, and so do
                // mailboxes that ActAsync marked after a read_only_delegate refusal.
                _readOnly.Clear();
                foreach (Delegation d in _helping.Where(x => !x.CanSend))
                {
                    _readOnly.Add(d.Mailbox);
                }
            }
            catch (ApiException)
            {
            }

            ApplySidebar();
            SaveSnapshot();
            // The offline note is hidden only if it is the one showing; other notes stay.
            _listBanner.Visible = _listBanner.Visible && _listBanner.Text != Offline;
        }
        catch (ApiException e) when (e.Transient)
        {
            // When offline, the cached snapshot stays on screen and the note stays until a later
            // success hides it.
            Note(Offline, keep: true);
        }
        catch (ApiException e) when (e.SignedOut || e.DeviceHeld)
        {
            // The timer already knows; the form just stays put.
        }
        catch (Exception e)
        {
            _log.Error("account refresh", e);
        }
    }

    /// <summary>
    /// Stores the own folders under Account next to every linked mailbox's folders, which is the
    /// shape StartAsync splits apart again.
    /// </summary>
    private void SaveSnapshot()
    {
        SidebarSnapshot snap = new()
        {
            Hub = _hub,
            DisplayName = _displayName,
            Helping = _helping
        };
        snap.Folders[Account] = _own;
        foreach ((string mb, List<MailFolder> f) in _linked)
        {
            snap.Folders[mb] = f;
        }
        _cache.SaveSidebar(snap);
    }

    private void ApplySidebar()
    {
        _sidebar.SetData(new Sidebar.Data(Account, _displayName, _own, _hub, _linked, _expanded, _readOnly));
        _sidebar.SelectedKey = _scope.Key;
        UpdateTitle();
        // The combined total counts the own Inbox once. For example, own Inbox 5 unread and hub
        // total 12 with the own link at 5 gives 5 + (12 - 5) = 12. With the hub off it is 5.
        // Max(0, …) keeps a link count above the total from going negative.
        int own = _own.FirstOrDefault(f => f.Special == "\\Inbox")?.Unseen ?? 0;
        int mine = _hub.Links.FirstOrDefault(l => string.Equals(l.Mailbox, Account, StringComparison.OrdinalIgnoreCase))?.Unread ?? 0;
        int total = own + (_hub.Enabled ? Math.Max(0, _hub.UnreadTotal - mine) : 0);
        if (total != _unread)
        {
            _unread = total;
            UnreadChanged?.Invoke(total);
        }
    }

    private void UpdateTitle()
    {
        // The window caption names the mailbox for a folder in someone else's mailbox, as "Label -
        // Name", while the header title shows only the scope title.
        string where = _scope is FolderScope fs && !_api.IsOwn(fs.Mailbox) ? $"{fs.FolderLabel} - {fs.MailboxName}" : _scope.Title;
        _title.Text = _query.Length > 0 ? "Search" : _scope.Title;
        // The unread figure comes from a different source for each scope: the hub total for all
        // inboxes, _own for the user's folders, the hub link for another person's Inbox, _linked
        // for their other folders, and 0 when none of these is known.
        int unread = _scope switch
        {
            AllInboxesScope => _hub.UnreadTotal,
            FolderScope f when _api.IsOwn(f.Mailbox) => _own.FirstOrDefault(x => x.Path == f.Folder)?.Unseen ?? 0,
            FolderScope f when f.Folder == "INBOX" =>
                _hub.Links.FirstOrDefault(l => string.Equals(l.Mailbox, f.Mailbox, StringComparison.OrdinalIgnoreCase))?.Unread ?? 0,
            FolderScope f when _linked.TryGetValue(f.Mailbox, out List<MailFolder>? folders) =>
                folders.FirstOrDefault(x => x.Path == f.Folder)?.Unseen ?? 0,
            _ => 0
        };
        string who = _scope is FolderScope w ? (_api.IsOwn(w.Mailbox) ? w.Mailbox : $"{w.MailboxName} ({w.Mailbox})") : "Every linked mailbox";
        // While searching, the subtitle shows the quoted query and the scope. Otherwise it shows
        // "3 unread · who" when there are unread emails, or just who.
        _subtitle.Text = _query.Length > 0
            ? $"\"{_query}\" in {_scope.Title}"
            : unread > 0 ? $"{unread} unread  ·  {who}" : who;
        Text = $"{(_query.Length > 0 ? "Search" : where)} - GalroDex";
    }

    /// <summary>
    /// Cache key for a list. A scope key "K" gives "K|" with no search and "K|q=invoice" while
    /// searching "invoice", so search results never overwrite the folder's cached list.
    /// </summary>
    private string ListKey(MailScope s, string q) => s.Key + "|" + (q.Length > 0 ? "q=" + q : "");

    private async Task ChooseScopeAsync(MailScope s)
    {
        // Choosing a scope always leaves search. _query is emptied before the box so TextChanged
        // doesn't start a second load.
        if (_query.Length > 0)
        {
            _query = "";
            _search.Text = "";
        }               // a scope change leaves search
        _scope = s;
        _sidebar.SelectedKey = s.Key;
        _list.ShowMailbox = s is AllInboxesScope;
        _list.Outgoing = s is FolderScope f && f.Outgoing;
        _list.EmptyText = s is AllInboxesScope ? "No emails in All inboxes." : "No emails in " + s.Title + ".";
        UpdateTitle();
        // The reader is emptied, and userAction true selects nothing in the new list.
        _reader.ShowEmpty("Choose an email to read it here.");
        await LoadListAsync(userAction: true);
    }

    private async Task SearchAsync(string q)
    {
        // Repeating the current query does nothing, which also absorbs the duplicate calls from
        // Escape and TextChanged.
        if (q == _query)
        {
            return;
        }
        _query = q;
        _list.EmptyText = q.Length > 0 ? "Nothing found." : "No emails in " + _scope.Title + ".";
        UpdateTitle();
        await LoadListAsync(userAction: true);
    }

    /// <summary>Mail arrives by cursor here, offset pages everywhere else.</summary>
    private bool UsesHubPaging(MailScope s) => s is AllInboxesScope || s is FolderScope f
        && !_api.IsOwn(f.Mailbox) && f.Folder == "INBOX" && _hub.Enabled;

    private Dictionary<string, string> Names() => _hub.Links.ToDictionary(l => l.Mailbox, l => l.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Hub pages hold 60 rows and move by the "before" cursor; folder pages hold 50 and move by
    /// page number. All inboxes pass an empty mailbox list, and another person's Inbox passes just
    /// that mailbox. The user's own folders are labelled with the display name, or the address when
    /// no name is known yet.
    /// </summary>
    private Task<MailPage> FetchAsync(MailScope s, string q, int page, long? before) => s switch
    {
        AllInboxesScope => _api.HubPageAsync([], Names(), q, before, 60),
        FolderScope f when UsesHubPaging(f) => _api.HubPageAsync([f.Mailbox], Names(), q, before, 60),
        FolderScope f => _api.FolderPageAsync(
            f.Mailbox, _api.IsOwn(f.Mailbox) ? (_displayName.Length > 0 ? _displayName : f.Mailbox) : f.MailboxName,
            f.Folder, q, page, 50),
        _ => throw new InvalidOperationException()
    };

    private async Task LoadListAsync(bool userAction)
    {
        // Each call takes a new version and captures the scope and query. If the user switches
        // twice quickly, the first load (version 5) returns after the second started (version 6)
        // and is dropped.
        int ver = ++_listVersion;
        MailScope scope = _scope;
        string q = _query;
        string key = ListKey(scope, q);

        // On a user action, the cached rows for the new key show at once and the spinner only
        // appears when nothing is cached. The selection is cleared because the rows belong to
        // another list.
        if (userAction)
        {
            List<MailItem>? cached = _cache.List(key);
            _list.Loading = cached is null;
            _list.LoadingMore = false;
            _list.SetItems(cached ?? [], keepSelection: false);
            _list.Select(null, false);
        }

        try
        {
            MailPage page = await FetchAsync(scope, q, 1, null);
            if (ver != _listVersion)
            {
                return;
            }

            _hubPaging = UsesHubPaging(scope);
            _more = page.More;
            _page = 1;
            _next = page.Next;
            // A background refresh (userAction false) keeps the older rows already scrolled to. A
            // user action replaces the rows with the fresh page.
            List<MailItem> items = MergeTop(_list.Items, page.Items, keepOlder: !userAction);
            _list.Loading = false;
            _list.Invalidate();
            _list.SetItems(items, keepSelection: true);
            Learn(items);
            _cache.SaveList(key, items);
            if (_listBanner.Text == Offline)
            {
                _listBanner.Hide();
            }
            // Preview filling gets the same version, so a newer load stops it from writing into
            // the wrong list.
            await FillPreviewsAsync(scope, key, items, ver);
        }
        catch (ApiException e)
        {
            // A failure of a superseded load is ignored, like its success would be.
            if (ver != _listVersion)
            {
                return;
            }
            _list.Loading = false;
            _list.Invalidate();
            if (e.Transient)
            {
                Note(Offline, keep: true);
            }
            else if (!e.SignedOut && !e.DeviceHeld && !e.Error.StartsWith("pending_"))
            {
                Note(Friendly.Message(e), level: Banner.Levels.Danger);
            }
        }
        catch (Exception e)
        {
            _log.Error("list", e);
            _list.Loading = false;
            _list.Invalidate();
        }
    }

    /// <summary>
    /// A refresh keeps every row you have scrolled to. Replacing the list outright would
    /// snap the selection back to the top.
    /// </summary>
    private static List<MailItem> MergeTop(IReadOnlyList<MailItem> current, List<MailItem> fresh, bool keepOlder)
    {
        if (!keepOlder || fresh.Count == 0)
        {
            return [.. fresh];
        }
        HashSet<string> keys = fresh.Select(x => x.Key).ToHashSet();
        long oldest = fresh.Min(x => x.Date);
        List<MailItem> older = [.. current.Where(x => !keys.Contains(x.Key) && x.Date < oldest)];
        // The previews the fetch does not know yet, so no row goes blank for a beat.
        Dictionary<string, string> kept = current.ToDictionary(x => x.Key, x => x.Preview);
        foreach (MailItem m in fresh)
        {
            if (string.IsNullOrEmpty(m.Preview) && kept.TryGetValue(m.Key, out string? p))
            {
                m.Preview = p;
            }
        }
        return [.. fresh, .. older];
    }

    /// <summary>New arrivals: merged into the list on screen, or only saved when another list is shown.</summary>
    private void Quietly(MailScope s, List<MailItem> items)
    {
        // When another scope or a search is on screen, the new items are merged into that scope's
        // cached list only, so they appear the next time it opens.
        if (_scope.Key != s.Key || _query.Length > 0)
        {
            _cache.SaveList(ListKey(s, ""), MergeTop(_cache.List(ListKey(s, "")) ?? [], items, keepOlder: true));
            return;
        }
        List<MailItem> merged = MergeTop(_list.Items, items, keepOlder: true);
        _list.SetItems(merged, keepSelection: true);
        _cache.SaveList(ListKey(s, ""), merged);
        // Preview filling runs in the background with the current version, so a later load makes
        // it stop.
        _ = FillPreviewsAsync(s, ListKey(s, ""), merged, _listVersion);
    }

    /// <summary>Fills the empty previews of rows in the user's own folders.</summary>
    private async Task FillPreviewsAsync(MailScope s, string key, List<MailItem> items, int ver)
    {
        // Previews are fetched only for the user's own folders. Other scopes keep whatever preview
        // the page brought.
        if (s is not FolderScope f || !_api.IsOwn(f.Mailbox))
        {
            return;
        }
        // At most 60 rows are asked for at once: those with no preview, a UID, and a folder equal
        // to the scope's folder.
        List<MailItem> need = items.Where(x => string.IsNullOrEmpty(x.Preview) && x.Uid is long && x.Folder == f.Folder).Take(60).ToList();
        if (need.Count == 0)
        {
            return;
        }
        try
        {
            Dictionary<long, string> found = await _api.PreviewsAsync(f.Folder, need.Select(x => x.Uid!.Value).ToList());
            // If a new load started or the scope changed meanwhile, the result is thrown away.
            if (ver != _listVersion || _scope.Key != s.Key)
            {
                return;
            }
            foreach (MailItem m in need)
            {
                if (found.TryGetValue(m.Uid!.Value, out string? p))
                {
                    m.Preview = p;
                    _list.Refresh(m);
                }
            }
            // The cache gets the whole list as it now stands, including rows that LoadMoreAsync
            // appended.
            _cache.SaveList(key, [.. _list.Items]);
        }
        catch { /* the words the row can already show are enough */ }
    }

    private async Task LoadMoreAsync()
    {
        // The guard stops both duplicate requests from quick scrolling and requests past the last
        // page.
        if (!_more || _loadingMore)
        {
            return;
        }
        _loadingMore = true;
        _list.LoadingMore = true;
        _list.RowsChanged();
        // The version is read but not raised. A full load started meanwhile raises it, and this
        // page is then dropped.
        int ver = _listVersion;
        MailScope scope = _scope;
        string q = _query;
        try
        {
            // Cursor paging always asks for page 1 before _next; offset paging asks for _page + 1.
            // With _page 2, page 3 is fetched, and _page becomes 3 only on success.
            MailPage page = _hubPaging ? await FetchAsync(scope, q, 1, _next) : await FetchAsync(scope, q, _page + 1, null);
            if (ver != _listVersion)
            {
                return;
            }
            _more = page.More;
            _next = page.Next;
            if (!_hubPaging)
            {
                _page++;
            }
            HashSet<string> keys = _list.Items.Select(x => x.Key).ToHashSet();
            // Rows already shown are skipped by key, so a page overlapping the list adds only new
            // mail.
            List<MailItem> all = [.. _list.Items, .. page.Items.Where(x => !keys.Contains(x.Key))];
            _list.LoadingMore = false;
            _list.SetItems(all, keepSelection: true);
            Learn(page.Items);
            _ = FillPreviewsAsync(scope, ListKey(scope, q), all, ver);
        }
        catch (ApiException e)
        {
            if (e.Transient)
            {
                Note(Offline, keep: true);
            }
        }
        catch (Exception e)
        {
            _log.Error("more", e);
        }
        finally
        {
            // The finally clears the flag on every path. It resets the "loading more" row only if
            // the success path hasn't already, as after an early return or an error.
            _loadingMore = false;
            if (_list.LoadingMore)
            {
                _list.LoadingMore = false;
                _list.RowsChanged();
            }
        }
    }

    /// <summary>People learned from what you actually received, for autocomplete.</summary>
    private void Learn(IEnumerable<MailItem> items)
    {
        foreach (MailItem m in items)
        {
            // A sender is added only with a valid address other than the account itself. The first
            // name seen for an address is kept.
            if (MailText.IsAddress(m.FromAddr) && !string.Equals(m.FromAddr, Account, StringComparison.OrdinalIgnoreCase) && !_contacts.ContainsKey(m.FromAddr))
            {
                _contacts[m.FromAddr] = new Contact(m.FromAddr, m.FromName);
            }
        }
        // A long session should not grow without end.
        if (_contacts.Count > 3000)
        {
            foreach (string k in _contacts.Keys.Take(1000).ToList())
            {
                _contacts.Remove(k);
            }
        }
    }

    private async Task ToggleLinkedAsync(string mailbox, bool open)
    {
        if (open)
        {
            // The expanded state changes, and the sidebar redraws, before any request, so the
            // arrow responds at once.
            _expanded.Add(mailbox);
        }
        else
        {
            _expanded.Remove(mailbox);
        }
        ApplySidebar();

        if (!open)
        {
            return;
        }
        try
        {
            // Every expand fetches the mailbox's folders again and saves them in the snapshot. A
            // transient failure leaves the cached folders in place without a note.
            _linked[mailbox] = await _api.FoldersAsync(mailbox);
            ApplySidebar();
            SaveSnapshot();
        }
        catch (ApiException e) when (e.Transient)
        {
        }
        catch (ApiException e)
        {
            Note(Friendly.Message(e), level: Banner.Levels.Danger);
        }
    }

    private bool IsReadOnly(MailItem m) => _readOnly.Contains(m.Mailbox);
    private static bool IsDraft(MailItem m) => m.Draft;

    /// <summary>
    /// Works on the selected rows, or on the row under the cursor when nothing is selected.
    /// </summary>
    private List<MailItem> Targets()
    {
        List<MailItem> t = _list.Selected;
        if (t.Count == 0 && _list.Current is { } c)
        {
            t.Add(c);
        }
        return t;
    }

    /// <summary>
    /// List first, body second.
    /// </summary>
    private async Task ShowSelectionAsync()
    {
        List<MailItem> sel = _list.Selected;
        // The previous open is cancelled before anything else, so its late result can't replace
        // this selection.
        _openCts?.Cancel();
        if (sel.Count == 0)
        {
            _reader.ShowEmpty("Choose an email to read it here.");
            return;
        }
        if (sel.Count > 1)
        {
            _reader.ShowMany(sel, sel.Any(IsReadOnly));
            return;
        }

        MailItem m = sel[0];
        CancellationTokenSource cts = _openCts = new CancellationTokenSource();
        bool ro = IsReadOnly(m);
        // A body cached on this PC is shown at once; otherwise a pending view shows the row's
        // data. Either way the list is marked read locally without waiting for the network.
        FullMail? saved = _cache.Body(m);
        if (saved is not null)
        {
            await _reader.ShowMessage(saved, ro, _scope is AllInboxesScope);
        }
        else
        {
            _reader.ShowPending(m, ro);
        }

        if (!m.Seen)
        {
            MarkSeenLocally(m, true);
        }

        // A heavier body: wait a breath, then go once, for the reading text the
        // compact view skipped. Everything above was served from memory.
        try
        {
            // With the token already cancelled by a newer selection, the delay throws
            // OperationCanceledException before any request goes out.
            await Task.Delay(saved is null ? 1 : 0, cts.Token);
            FullMail full = await _api.MessageAsync(m, false, true, cts.Token);
            // The fetched body is dropped if the open was cancelled or the list's current row has
            // moved to another message.
            if (cts.IsCancellationRequested || _list.Current?.Key != m.Key)
            {
                return;
            }
            _cache.SaveBody(full);
            // The reader renders again only when the HTML, the number of attachments, the
            // remote-image state or the number of warnings changed. Otherwise only the flags are
            // updated, so the view doesn't flash.
            if (saved is null || saved.Html != full.Html || saved.Attachments.Count != full.Attachments.Count
                || saved.HasRemoteImages != full.HasRemoteImages || saved.Warnings.Count != full.Warnings.Count)
            {
                await _reader.ShowMessage(full, ro, _scope is AllInboxesScope);
            }
            else
            {
                _reader.UpdateFlags(full.Mail);   // the woken record may hold a newer flag
            }
            // Every open corrects the list, not only the first one.
            if (m.Flagged != full.Mail.Flagged && m.HubId is null)
            {
                m.Flagged = full.Mail.Flagged;
                _list.Refresh(m);
            }
        }
        catch (OperationCanceledException) { }
        catch (ApiException e) when (e.Error is "not_found" or "message_gone")
        {
            // A message the server no longer has is cleared from the reader, the cached bodies and
            // the list, without moving the selection on.
            _reader.ShowEmpty(Friendly.Message(e));
            _cache.DropBody(m);
            Remove([m], selectNext: false);
        }
        catch (ApiException e)
        {
            // Other errors show only when nothing cached was on screen and the open wasn't
            // cancelled; a cached body stays readable.
            if (saved is null && !cts.IsCancellationRequested)
            {
                _reader.ShowEmpty(e.Transient
                    ? "This email isn't saved on this PC yet. Connect to the internet to open it."
                    : Friendly.Message(e));
            }
        }
        catch (Exception e)
        {
            _log.Error("open", e);
        }
    }

    private void MarkSeenLocally(MailItem m, bool seen)
    {
        // Returns when the state is already the requested one, so counts never move twice for the
        // same message.
        if (m.Seen == seen)
        {
            return;
        }
        m.Seen = seen;
        _list.Refresh(m);
        _cache.UpdateEverywhere(m, x => { x.Seen = seen; return x; });
        int delta = seen ? -1 : 1;
        // User's own non-hub items change their folder's Unseen count. For other mailboxes only
        // Inbox items change the hub link and the hub total. Reading an unread own Inbox email
        // with Unseen 4 makes it 3. Every count is floored at 0, and other folders of linked
        // mailboxes change no count.
        if (_api.IsOwn(m.Mailbox) && m.HubId is null)
        {
            int i = _own.FindIndex(f => f.Path == m.Folder);
            if (i >= 0)
            {
                _own[i] = _own[i] with { Unseen = Math.Max(0, _own[i].Unseen + delta) };
            }
        }
        else if (m.Folder == "INBOX")
        {
            List<HubLink> links = [.. _hub.Links.Select(l => string.Equals(l.Mailbox, m.Mailbox, StringComparison.OrdinalIgnoreCase)
                ? l with { Unread = Math.Max(0, l.Unread + delta) } : l)];
            _hub = _hub with { Links = links, UnreadTotal = Math.Max(0, _hub.UnreadTotal + delta) };
        }
        ApplySidebar();
    }

    private async Task ShowImagesAsync()
    {
        FullMail? f = _reader.Shown;
        if (f is null)
        {
            return;
        }
        try
        {
            // The shown message is fetched again with different arguments. The result replaces the
            // view only if the reader still shows the same message key when it returns.
            FullMail full = await _api.MessageAsync(f.Mail, true, false);
            if (_reader.Shown?.Mail.Key == f.Mail.Key)
            {
                await _reader.ShowMessage(full, IsReadOnly(f.Mail), _scope is AllInboxesScope);
            }
        }
        catch (Exception e)
        {
            Note(Friendly.Message(e), level: Banner.Levels.Danger);
        }
    }

    // ═══ actions ═══════════════════════════════════════════════════════

    private async Task ActOnSelectionAsync(string action, string? target = null)
    {
        List<MailItem> t = Targets();
        if (t.Count > 0)
        {
            await ActAsync(t, action, target);
        }
    }

    private async Task DeleteAsync()
    {
        List<MailItem> t = Targets();
        if (t.Count == 0)
        {
            return;
        }
        // One read-only item refuses the whole delete.
        if (t.Any(IsReadOnly))
        {
            Note(Friendly.Message(new ApiException(403, "read_only_delegate")));
            return;
        }
        // Only when every target already sits in Trash does deleting become final, so that case
        // alone asks first. Cancel leaves everything untouched.
        if (t.All(m => FolderSpecial(m) == "\\Trash")
            && MessageBox.Show(this, $"Delete {(t.Count == 1 ? "this email for good? It can't be brought back." : $"these {t.Count} emails for good? They can't be brought back.")}",
                "GalroDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        await ActAsync(t, "delete");
    }

    private string? FolderSpecial(MailItem m)
    {
        // The folder's special-use flag is looked up in the own or linked folder list. If the
        // mailbox's folders are unknown, only a folder named "INBOX" is recognised, as \Inbox.
        List<MailFolder>? list = _api.IsOwn(m.Mailbox) ? _own : _linked.TryGetValue(m.Mailbox, out List<MailFolder>? l) ? l : null;
        return list?.FirstOrDefault(f => f.Path == m.Folder)?.Special ?? (m.Folder == "INBOX" ? "\\Inbox" : null);
    }

    private async Task ActAsync(List<MailItem> items, string action, string? target = null)
    {
        // Read state may change on read-only mailboxes; every other action on them is refused.
        bool flips = action is "seen" or "unseen";
        if (!flips && items.Any(IsReadOnly))
        {
            Note(Friendly.Message(new ApiException(403, "read_only_delegate")));
            return;
        }
        // These actions take the rows out of the current list; flag and read changes leave them in
        // place.
        bool leaves = action is "archive" or "delete" or "move" or "junk" or "notjunk";
        // When every target is already in Archive, a note is shown and nothing is sent.
        if (action == "archive" && items.All(m => FolderSpecial(m) == "\\Archive"))
        {
            Note("Already in Archive.");
            return;
        }

        // Optimistic: the row moves now, the server is told after.
        switch (action)
        {
            case "seen" or "unseen":
                foreach (MailItem m in items)
                {
                    MarkSeenLocally(m, action == "seen");
                }
                break;
            case "flag" or "unflag":
                foreach (MailItem m in items)
                {
                    m.Flagged = action == "flag";
                    _list.Refresh(m);
                    _cache.UpdateEverywhere(m, x => { x.Flagged = m.Flagged; return x; });
                    _reader.UpdateFlags(m);
                }
                break;
        }
        if (leaves)
        {
            Remove(items, selectNext: true);
        }
        // On a read change, the reader gets the updated target if the open message is one of them,
        // or the open message's own record otherwise.
        if (flips && _reader.Shown is { } open)
        {
            _reader.UpdateFlags(items.FirstOrDefault(x => x.Key == open.Mail.Key) ?? open.Mail);
        }

        try
        {
            await _api.ActAsync(items, action, target);
            if (leaves)
            {
                string msg = action switch
                {
                    "archive" => "Archived",
                    "delete" when items.All(m => FolderSpecial(m) == "\\Trash") => "Deleted",
                    "delete" => "Moved to Trash",
                    "junk" => "Moved to Spam",
                    "notjunk" => "Moved to Inbox",
                    _ => "Moved"
                };
                // One item gives "Archived."; three give "Archived: 3 emails." The Trash check
                // still works after Remove because it reads the items' folders, not the list.
                Note(items.Count == 1 ? msg + "." : $"{msg}: {items.Count} emails.");
            }
            _watcher.CheckNow();
            // Counts are fetched again a little later in the background, replacing the guessed
            // ones.
            _ = RefreshCountsSoonAsync();
        }
        catch (Exception e)
        {
            // A read_only_delegate refusal marks the mailboxes of all these items read-only for
            // the rest of the session, until the next account refresh rebuilds the set.
            if (e is ApiException a && a.Error == "read_only_delegate")
            {
                foreach (MailItem m in items)
                {
                    _readOnly.Add(m.Mailbox);
                }
            }
            Note(Friendly.Message(e), level: Banner.Levels.Danger);
            // The reload merges the server's list into the rows on screen, so rows removed too
            // early come back.
            await LoadListAsync(userAction: false);   // the honest state beats the optimistic trick
        }
    }

    private void Remove(List<MailItem> items, bool selectNext)
    {
        // The next row is found before the rows are removed, while they are still in the list to
        // measure from. It is chosen only when the removed set included the current row.
        bool wasCurrent = items.Any(x => x.Key == _list.Current?.Key);
        string? next = selectNext && wasCurrent ? _list.NextAfter(items) : null;
        HashSet<string> keys = items.Select(x => x.Key).ToHashSet();
        List<MailItem> unseen = items.Where(x => !x.Seen).ToList();

        _list.SetItems([.. _list.Items.Where(x => !keys.Contains(x.Key))], keepSelection: true);
        // Each removed item goes through every cached list with a mapper that returns null, and
        // its cached body is dropped.
        foreach (MailItem m in items)
        {
            _cache.UpdateEverywhere(m, _ => null);
            _cache.DropBody(m);
        }
        // Only unread items lower the counts; removing read mail leaves them as they are.
        foreach (MailItem m in unseen)
        {
            MarkCountGone(m);
        }
        _cache.SaveList(ListKey(_scope, _query), [.. _list.Items]);

        if (next is not null)
        {
            _list.Select(next, true);
        }
        else if (selectNext || _list.Selected.Count == 0)
        {
            _reader.ShowEmpty("Choose an email to read it here.");
        }
    }

    /// <summary>
    /// Same routing as MarkSeenLocally, but always one less, floored at 0.
    /// </summary>
    private void MarkCountGone(MailItem m)
    {
        if (_api.IsOwn(m.Mailbox) && m.HubId is null)
        {
            int i = _own.FindIndex(f => f.Path == m.Folder);
            if (i >= 0)
            {
                _own[i] = _own[i] with { Unseen = Math.Max(0, _own[i].Unseen - 1) };
            }
        }
        else if (m.Folder == "INBOX")
        {
            _hub = _hub with
            {
                UnreadTotal = Math.Max(0, _hub.UnreadTotal - 1),
                Links = [.. _hub.Links.Select(l => string.Equals(l.Mailbox, m.Mailbox, StringComparison.OrdinalIgnoreCase)
                    ? l with { Unread = Math.Max(0, l.Unread - 1) } : l)]
            };
        }
        ApplySidebar();
    }

    private async Task RefreshCountsSoonAsync()
    {
        // The short wait gives the server time to apply the action before the counts are read
        // back.
        await Task.Delay(1500);
        try
        {
            _own = await _api.FoldersAsync(Account);
            if (_hub.Enabled)
            {
                _hub = await _api.HubSummaryAsync();
            }
            ApplySidebar();
        }
        catch { /* the timer catches up */ }
    }

    // ═══ menus ═════════════════════════════════════════════════════════

    /// <summary>The folders of the chosen mailbox.</summary>
    private void MoveMenu(Control anchor, Point? at = null)
    {
        List<MailItem> t = Targets();
        if (t.Count == 0)
        {
            return;
        }
        // The first target's mailbox decides which folders are offered. Targets from mixed
        // mailboxes give a note instead of a menu.
        string mb = t[0].Mailbox;
        if (t.Any(m => !string.Equals(m.Mailbox, mb, StringComparison.OrdinalIgnoreCase)))
        {
            Note("Choose emails of one mailbox to move them together.");
            return;
        }
        List<MailFolder>? folders = _api.IsOwn(mb) ? _own : _linked.TryGetValue(mb, out List<MailFolder>? l) ? l : null;
        ContextMenuStrip menu = MenuLook.Menu();
        // With no folders known yet, the menu shows a "Loading folders..." entry with no action
        // and fetches them in the background. They are stored when they arrive, and the menu
        // offers them the next time it opens.
        if (folders is null || folders.Count == 0)
        {
            menu.Items.Add(MenuLook.Item("Loading folders...", () => { }, false));
            _ = Task.Run(async () =>
            {
                try
                {
                    List<MailFolder> f = await _api.FoldersAsync(mb);
                    Ui(() =>
                    {
                        _linked[mb] = f;
                        SaveSnapshot();
                    });
                }
                catch { }
            });
        }
        else
        {
            // A folder is offered when at least one target is outside it. Drafts is never offered.
            foreach (MailFolder f in folders.Where(f => t.Any(m => m.Folder != f.Path) && f.Special != "\\Drafts"))
            {
                string path = f.Path;
                // Sub-folders are indented four spaces per level, so a folder at depth 2 starts
                // with eight spaces.
                menu.Items.Add(MenuLook.Item(new string(' ', f.Depth * 4) + f.Label, () => _ = ActAsync(t, "move", path)));
            }
        }
        menu.Show(anchor, at ?? new Point(0, anchor.Height));
    }

    /// <summary>Quick times, then an exact date; the time runs on the server, not on this PC.</summary>
    private void SnoozeMenu(Control anchor, Point? at = null)
    {
        List<MailItem> t = Targets();
        if (t.Count == 0)
        {
            return;
        }
        DateTime now = DateTime.Now;
        // Days until the next given weekday, from 1 to 7; the same weekday counts as a week ahead.
        // From Wednesday, Saturday is 3 days away. From Saturday it is 7, and from Sunday Monday
        // is 1.
        int Until(DateTime from, DayOfWeek day)
        {
            int d = ((int)day - (int)from.DayOfWeek + 7) % 7;
            return d == 0 ? 7 : d;
        }

        ContextMenuStrip menu = MenuLook.Menu();
        void Preset(string text, DateTime when)
        {
            menu.Items.Add(MenuLook.Item(text + "  (" + MailText.SnoozeWhen(when, false) + ")", async () => await SnoozeAsync(t, when)));
        }
        // Before 17:00, "Later today" means 18:00 today. From 17:00 on it becomes three hours from
        // now, so 17:30 gives 20:30.
        if (now.Hour < 17)
        {
            Preset("Later today", now.Date.AddHours(18));
        }
        else
        {
            Preset("In 3 hours", now.AddHours(3));
        }
        // The presets run from local midnight: tomorrow at 8:00, the coming Saturday at 9:00 and
        // the coming Monday at 8:00.
        Preset("Tomorrow", now.Date.AddDays(1).AddHours(8));
        Preset("This weekend", now.Date.AddDays(Until(now, DayOfWeek.Saturday)).AddHours(9));
        Preset("Next week", now.Date.AddDays(Until(now, DayOfWeek.Monday)).AddHours(8));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(MenuLook.Item("Pick a date and time...", async () =>
        {
            DateTime? when = PickTime();
            if (when is not null)
            {
                await SnoozeAsync(t, when.Value);
            }
        }));
        menu.Show(anchor, at ?? new Point(0, anchor.Height));
    }

    private DateTime? PickTime()
    {
        using Form dlg = new()
        {
            Text = "Snooze until",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None, ShowInTaskbar = false, Font = Theme.FormFont,
            BackColor = Theme.P.Reader
        };
        dlg.ClientSize = new Size(Theme.S(dlg, 360), Theme.S(dlg, 130));
        // The date can't be before today and starts on tomorrow; the time starts at 8:00.
        DateTimePicker day = new()
        {
            Format = DateTimePickerFormat.Short, MinDate = DateTime.Today, Value = DateTime.Today.AddDays(1),
            Bounds = new Rectangle(Theme.S(dlg, 16), Theme.S(dlg, 16), Theme.S(dlg, 200), Theme.S(dlg, 30))
        };
        DateTimePicker time = new()
        {
            Format = DateTimePickerFormat.Time, ShowUpDown = true, Value = DateTime.Today.AddHours(8),
            Bounds = new Rectangle(Theme.S(dlg, 226), Theme.S(dlg, 16), Theme.S(dlg, 118), Theme.S(dlg, 30))
        };
        MoButton ok = new("Snooze", MoButton.Kinds.Primary), cancel = new("Cancel", MoButton.Kinds.Secondary);
        // Both buttons end at 344 of the 360-unit width, with Snooze to the left of Cancel and 8
        // units between them.
        ok.Location = new Point(Theme.S(dlg, 344) - ok.Width - cancel.Width - Theme.S(dlg, 8), Theme.S(dlg, 78));
        cancel.Location = new Point(Theme.S(dlg, 344) - cancel.Width, Theme.S(dlg, 78));
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        // Closing without setting DialogResult leaves the result as not OK, so Cancel returns
        // null.
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.AddRange([day, time, ok, cancel]);
        Theme.ApplyTo(dlg);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }
        // The picked day plus the picked time of day. Anything not more than a minute ahead is
        // refused with a note.
        DateTime when = day.Value.Date + time.Value.TimeOfDay;
        if (when <= DateTime.Now.AddMinutes(1))
        {
            Note("Pick a time in the future.");
            return null;
        }
        return when;
    }

    private async Task SnoozeAsync(List<MailItem> items, DateTime when)
    {
        if (items.Any(IsReadOnly))
        {
            Note(Friendly.Message(new ApiException(403, "read_only_delegate")));
            return;
        }
        // The rows leave at once. On failure the reload brings them back.
        Remove(items, selectNext: true);
        try
        {
            // The picked time becomes a DateTimeOffset with this PC's local offset before it is
            // sent.
            await _api.SnoozeAsync(items, new DateTimeOffset(when));
            Note(items.Count == 1 ? "Snoozed until " + MailText.SnoozeWhen(when, true) + "." : $"{items.Count} emails snoozed until {MailText.SnoozeWhen(when, true)}.");
            _watcher.CheckNow();
        }
        catch (Exception e)
        {
            Note(Friendly.Message(e), level: Banner.Levels.Danger);
            await LoadListAsync(userAction: false);
        }
    }

    private void ListMenu(Point pt)
    {
        List<MailItem> t = Targets();
        if (t.Count == 0)
        {
            return;
        }

        MailItem? one = t.Count == 1 ? t[0] : null;
        bool ro = t.Any(IsReadOnly);
        ContextMenuStrip menu = MenuLook.Menu();
        // Reply, reply all and forward appear only for a single item that isn't read-only.
        if (one is not null && !ro)
        {
            menu.Items.Add(MenuLook.Item("Reply", () => ReplyTo(ComposeKind.Reply), true, "Ctrl+R"));
            menu.Items.Add(MenuLook.Item("Reply all", () => ReplyTo(ComposeKind.ReplyAll), true, "Ctrl+Shift+R"));
            menu.Items.Add(MenuLook.Item("Forward", () => ReplyTo(ComposeKind.Forward), true, "Ctrl+Shift+F"));
            menu.Items.Add(new ToolStripSeparator());
        }
        // Mark read or unread is always offered, read-only items included, and follows the same
        // all-or-nothing rule as the reader.
        bool allSeen = t.All(x => x.Seen);
        menu.Items.Add(MenuLook.Item(allSeen ? "Mark as unread" : "Mark as read", async () => await ActAsync(t, allSeen ? "unseen" : "seen"), true, allSeen ? "Ctrl+U" : "Ctrl+Q"));
        if (!ro)
        {
            bool allFlag = t.All(x => x.Flagged);
            menu.Items.Add(MenuLook.Item(allFlag ? "Unflag" : "Flag", async () => await ActAsync(t, allFlag ? "unflag" : "flag"), true, "Insert"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MenuLook.Item("Archive", async () => await ActAsync(t, "archive")));
            menu.Items.Add(MenuLook.Item("Move to...", () => MoveMenu(_list, pt)));
            menu.Items.Add(MenuLook.Item("Snooze...", () => SnoozeMenu(_list, pt)));
            // The entry reads "Not spam" only when every target is in the Junk folder; otherwise
            // it moves them all to Spam.
            bool spam = t.All(m => FolderSpecial(m) == "\\Junk");
            menu.Items.Add(MenuLook.Item(spam ? "Not spam" : "Move to Spam", async () => await ActAsync(t, spam ? "notjunk" : "junk")));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MenuLook.Item("Delete", async () => await DeleteAsync(), true, "Del"));
        }
        menu.Show(_list, pt);
    }

    private void AttachmentMenu(Attachment a, Control anchor)
    {
        // The message shown when the menu opens is captured, so Open and Save use it even if the
        // reader moves on before a click.
        FullMail? f = _reader.Shown;
        if (f is null)
        {
            return;
        }
        ContextMenuStrip menu = MenuLook.Menu();
        menu.Items.Add(MenuLook.Item("Open", async () => await SaveAttachmentAsync(f, a, open: true)));
        menu.Items.Add(MenuLook.Item("Save as...", async () => await SaveAttachmentAsync(f, a, open: false)));
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>
    /// Extensions that can run code on a Windows machine. A company address makes it easy
    /// to believe a message; this stops the familiar "open in Explorer" from running it.
    /// </summary>
    private static readonly HashSet<string> RiskyTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".pif", ".js", ".jse", ".vbs", ".vbe",
        ".wsf", ".wsh", ".ps1", ".psm1", ".hta", ".lnk", ".reg", ".cpl", ".jar", ".msc", ".iso",
        ".img", ".vhd", ".vhdx", ".appx", ".msix", ".dll", ".url", ".chm", ".scf", ".inf"
    };

    private async Task SaveAttachmentAsync(FullMail f, Attachment a, bool open)
    {
        string name = MailText.SafeFileName(a.Name, "attachment");
        string ext = Path.GetExtension(name);
        // For a risky type, OK turns Open into a save and Cancel stops everything.
        if (open && RiskyTypes.Contains(ext))
        {
            // "Open" runs whatever the operating system finds registered for the type,
            // with the user's own rights. Anything that can run stays a save away.
            if (MessageBox.Show(this, $"\"{name}\" is a program or script. Opening it could harm this PC.\n\nSave it instead? (Only run it if you trust the sender and expected it.)",
                    "GalroDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            open = false;
        }

        string? target;
        if (open)
        {
            // Each open gets a new temp folder named with eight hex digits of a new GUID, so two
            // attachments with the same name never overwrite each other.
            string dir = Path.Combine(Path.GetTempPath(), "GalroDex", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            target = Path.Combine(dir, name);
        }
        else
        {
            using SaveFileDialog dlg = new() { FileName = name, Title = "Save attachment", InitialDirectory = KnownDownloads() };
            if (!string.IsNullOrEmpty(ext))
            {
                // With an extension the dialog offers that type first: ".pdf" gives "PDF
                // file|*.pdf|All files|*.*".
                dlg.Filter = $"{ext.TrimStart('.').ToUpperInvariant()} file|*{ext}|All files|*.*";
            }
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            target = dlg.FileName;
        }

        try
        {
            UseWaitCursor = true;
            (byte[] data, _, _) = await _api.DownloadAsync(_api.AttachmentPath(f.Mail, a));
            await File.WriteAllBytesAsync(target!, data);
            // A file we hand to the system carries the internet mark, so Windows asks once
            // again before running it; one saved quietly on disk would open without a word.
            Native.MarkFromInternet(target!);
            if (open)
            {
                Process.Start(new ProcessStartInfo(target!) { UseShellExecute = true });
            }
            else
            {
                Note($"Saved {Path.GetFileName(target)}.");
            }
        }
        catch (Exception e)
        {
            // The log gets only the API error code or the exception's type name.
            _log.Warn("attachment: " + (e is ApiException ae ? ae.Error : e.GetType().Name));
            Note(Friendly.Message(e), level: Banner.Levels.Danger);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private static string KnownDownloads()
    {
        // Falls back to Documents when the profile has no Downloads folder.
        string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(dl) ? dl : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private ComposeContext Context()
    {
        // The user's own account is always the first From choice. With the hub on, linked
        // mailboxes that aren't read-only and aren't the own account follow.
        List<(string Address, string Name)> from = [(Account, _displayName)];
        if (_hub.Enabled)
        {
            from.AddRange(_hub.Links.Where(l => !_readOnly.Contains(l.Mailbox) && !string.Equals(l.Mailbox, Account, StringComparison.OrdinalIgnoreCase))
                .Select(l => (l.Mailbox, l.Name)));
        }
        return new ComposeContext
        {
            Account = Account,
            DisplayName = _displayName,
            FromChoices = from,
            KnownContacts = () => _contacts.Values.ToList(),
            Signatures = () => _signatures ??= LoadSignaturesAsync()
        };
    }

    /// <summary>Once per session; a failure leaves the compose usable and tries again later.</summary>
    private async Task<Dictionary<string, Signature>> LoadSignaturesAsync()
    {
        try
        {
            return await _api.SignaturesAsync();
        }
        catch
        {
            // Clearing the field on failure means the next compose starts a new request; this one
            // gets an empty set.
            _signatures = null;
            return [];
        }
    }

    public void Compose(ComposeKind kind, FullMail? orig = null, string? mailto = null)
    {
        // Compose windows are shown without blocking, so several can be open at once.
        ComposeForm dlg = new(_api, _log, Context(), kind, orig, mailto);
        dlg.Sent += (r, o, k) =>
        {
            string msg = r.Status switch { "approval" => "Sent for approval by your company.", "scheduled" => "Scheduled.", "queued" => "Sending...", _ => "Sent." };
            Note(msg);
            // A reply or reply all marks both the message it answered and its list row as
            // answered. The row can be a separate object with the same key.
            if (o is not null && k is ComposeKind.Reply or ComposeKind.ReplyAll)
            {
                o.Mail.Answered = true;
                if (_list.Items.FirstOrDefault(x => x.Key == o.Mail.Key) is { } row)
                {
                    row.Answered = true;
                    _list.Refresh(row);
                }
            }
            // While a sent-type folder is shown, the list reloads so the new email appears.
            if (_scope is FolderScope f && f.Outgoing)
            {
                _ = LoadListAsync(false);
            }
        };
        // Compose windows stack down-right from wherever the main window is, or from
        // the middle of the screen when it hides to the tray.
        int open = Application.OpenForms.OfType<ComposeForm>().Count(x => x != dlg && x.Visible);
        Rectangle area = Screen.FromControl(this).WorkingArea;
        Rectangle anchor = Visible && WindowState != FormWindowState.Minimized ? Bounds : area;
        // Each visible compose window shifts the next one by 28 units, repeating after six. With
        // two open, the new one moves 56 down and right, and a seventh wraps to no shift.
        int shift = Theme.S(this, 28) * (open % 6);
        int x = anchor.X + (anchor.Width - dlg.Width) / 2 + shift;
        int y = anchor.Y + (anchor.Height - dlg.Height) / 2 + shift;
        // The window is clamped inside the working area. Max keeps the clamp valid when the window
        // is larger than the area.
        dlg.Location = new Point(Math.Clamp(x, area.X, Math.Max(area.X, area.Right - dlg.Width)),
                                 Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - dlg.Height)));
        dlg.Show();
    }

    private void ReplyTo(ComposeKind kind)
    {
        // Replies use the message in the reader, not the list selection.
        FullMail? f = _reader.Shown;
        if (f is null)
        {
            Note("Open an email first.");
            return;
        }
        if (IsReadOnly(f.Mail))
        {
            // Replying would go out as the person being helped.
            Note(Friendly.Message(new ApiException(403, "read_only_delegate")));
            return;
        }
        Compose(kind, f);
    }

    /// <summary>Drafts can't be edited here; the user is told where to go on.</summary>
    private async Task ContinueDraftAsync(MailItem m)
    {
        await Task.CompletedTask;
        Note("Drafts are shown here. To keep writing a draft, use GalroDex on the web or your phone.");
    }

    // ═══ called from the tray and from reminders ═══════════════════════

    public async Task OpenItemAsync(MailItem m)
    {
        BringUp();
        // Hub items open in All inboxes and all others in the own Inbox. The scope changes only
        // when it differs or a search is active.
        MailScope scope = m.HubId is not null ? new AllInboxesScope() : new FolderScope(Account, _displayName, "INBOX", "Inbox", "\\Inbox");
        if (_scope.Key != scope.Key || _query.Length > 0)
        {
            await ChooseScopeAsync(scope);
        }
        // A message not among the shown rows triggers a background reload before it is selected.
        if (_list.Items.All(x => x.Key != m.Key))
        {
            await LoadListAsync(userAction: false);
        }
        _list.Select(m.Key, true);
    }

    public void BringUp()
    {
        if (!Visible)
        {
            Show();
        }
        if (WindowState == FormWindowState.Minimized)
        {
            // A minimised window returns to the state saved by SaveWindow: maximised or normal.
            WindowState = _settings.WindowMax ? FormWindowState.Maximized : FormWindowState.Normal;
        }
        Activate();
        // SetForegroundWindow follows Activate so a window brought back from the tray comes to the
        // front.
        Native.SetForegroundWindow(Handle);
    }

    /// <summary>Tray menu and F5: look now and reload the list.</summary>
    public void CheckNow()
    {
        _watcher.CheckNow();
        LoadListAsync(userAction: false);
    }

    public void StopWatching()
    {
        _watcher.Stop();
    }

    public void SetTaskbarBadge(int unread)
    {
        // Without a handle the badge is skipped, and OnShown sets it again once the window
        // appears.
        if (!IsHandleCreated)
        {
            return;
        }
        Native.TaskbarBadge(Handle, Icons.Overlay(unread), unread > 0 ? $"{unread} unread" : null);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Applies a count that arrived before the window had a handle, since SetTaskbarBadge
        // returned without setting it then.
        if (_unread > 0)
        {
            SetTaskbarBadge(_unread);
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Every time the window gains focus the watcher checks for mail.
        _watcher.CheckNow();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* nothing to be done */ }
    }

    // ═══ shortcuts ═════════════════════════════════════════════════════

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Counts as typing when a text box has focus directly, or one level down inside a
        // container, or when the search box has focus.
        bool typing = ActiveControl is TextBox || (ActiveControl is ContainerControl c && c.ActiveControl is TextBox) || _search.Box.Focused;
        // These shortcuts work everywhere, even while typing, because they combine Ctrl or are
        // F-keys; returning true swallows the key.
        switch (keyData)
        {
            case Keys.Control | Keys.N:
                Compose(ComposeKind.New);
                return true;
            case Keys.Control | Keys.R:
                ReplyTo(ComposeKind.Reply);
                return true;
            case Keys.Control | Keys.Shift | Keys.R:
                ReplyTo(ComposeKind.ReplyAll);
                return true;
            case Keys.Control | Keys.Shift | Keys.F:
                ReplyTo(ComposeKind.Forward);
                return true;
            case Keys.F3:
            case Keys.Control | Keys.F:
            case Keys.Control | Keys.E:
                _search.Box.Focus();
                _search.Box.SelectAll();
                return true;
            case Keys.F5:
                CheckNow();
                return true;
            case Keys.Control | Keys.Q:
                _ = ActOnSelectionAsync("seen");
                return true;
            case Keys.Control | Keys.U:
                _ = ActOnSelectionAsync("unseen");
                return true;
        }
        // Delete, Insert and Ctrl+A act on mail only when no text box has focus, so they still
        // edit text while typing.
        if (!typing)
        {
            switch (keyData)
            {
                case Keys.Delete:
                    _ = DeleteAsync();
                    return true;
                case Keys.Insert:
                {
                    List<MailItem> t = Targets();
                    if (t.Count > 0)
                    {
                        _ = ActAsync(t, t.All(m => m.Flagged) ? "unflag" : "flag");
                    }
                    return true;
                }
                // Ctrl+A selects every row only when the list has focus; elsewhere the key goes on
                // to normal handling.
                case Keys.Control | Keys.A:
                    if (_list.Focused)
                    {
                        _list.SelectAll();
                        return true;
                    }
                    break;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
