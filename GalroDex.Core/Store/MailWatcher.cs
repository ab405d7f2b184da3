using GalroDex.Core.Api;
using GalroDex.Core.Util;

namespace GalroDex.Core.Store;

/// <summary>
/// Background check against the mailbox. Each check lists the folders; when the Inbox's unseen or total count changes it
/// fetches the first page of the Inbox, since a change there is what the user arrived to see.
///
/// Exceptions land on the loop, never on the caller: a sign-out stops the loop, anything else is reported through
/// <see cref="Failed"/> and retried with a growing wait.
/// Each event is delivered on the thread the loop runs on; marshal before touching UI.
/// </summary>
public sealed class MailWatcher : IDisposable
{
    readonly MailApi _api;
    readonly ILog _log;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    CancellationTokenSource? _cts;
    Task? _loop;

    public TimeSpan Every { get; set; } = TimeSpan.FromSeconds(45);

    public MailWatcher(MailApi api, ILog log, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _log = log;
        // The delay can be injected, so waits can be controlled without real time passing.
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    /// <summary>Off by default; when on, each check also polls the hub summary.</summary>
    public bool HubEnabled { get; set; }

    public event Action<List<MailFolder>>? Folders;
    public event Action<HubSummary>? Hub;
    public event Action<List<MailItem>>? InboxChanged;
    public event Action<List<MailItem>>? HubChanged;
    public event Action<List<MailItem>>? NewMail;
    public event Action<Exception>? Failed;

    readonly NewMailTracker _tracker = new();

    (int Unseen, int Total)? _inbox;
    int? _hubUnread;
    long? _hubTop;
    int _hubChecks;

    public void Start()
    {
        // Captured before Stop, because Stop clears _loop.
        var old = _loop;
        Stop();
        // Blocks the caller until the previous loop has exited.
        old?.Wait();   // the old loop is done with the tracker and the counts before they are reset
        _tracker.Reset();
        _inbox = null;
        _hubUnread = null;
        _hubTop = null;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => LoopAsync(ct));
    }

    /// <summary>
    /// A maximum count of 1 collapses repeated kicks into a single early check.
    /// </summary>
    readonly SemaphoreSlim _kick = new(0, 1);

    /// <summary>Check now, without waiting for the next tick. A no-op if a check is already due.</summary>
    public void CheckNow()
    {
        // The count can change between the check and Release; the catch covers that race.
        try { if (_kick.CurrentCount == 0) _kick.Release(); }
        catch (SemaphoreFullException) { }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _loop = null;
    }

    async Task LoopAsync(CancellationToken ct)
    {
        var fails = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await CheckOnceAsync(ct).ConfigureAwait(false);
                fails = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                fails++;
                // A sign-out ends the loop without raising Failed.
                if (ex is ApiException { SignedOut: true })
                {
                    _log.Warn("watcher: signed out");
                    break;
                }
                if (ex is ApiException { DeviceHeld: true })
                    _log.Warn("watcher: device held");
                else
                    _log.Warn("watcher: " + ((ex as ApiException)?.Error ?? ex.GetType().Name));
                Failed?.Invoke(ex);
            }

            // With Every at 45s: one failure waits 90s, two 180s, and three or more 300s. The
            // exponent stops at 4 and the wait at 300s.
            var wait = fails == 0
                ? Every
                : TimeSpan.FromSeconds(Math.Min(300, Every.TotalSeconds * Math.Pow(2, Math.Min(fails, 4))));
            using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Whichever comes first wins. Cancelling tick in the finally ends the other wait, so a
            // leftover kick wait cannot use up a later Release.
            try { await Task.WhenAny(_kick.WaitAsync(tick.Token), _delay(wait, tick.Token)).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            finally { tick.Cancel(); }
        }
    }

    /// <summary>One check.</summary>
    public async Task CheckOnceAsync(CancellationToken ct = default)
    {
        var owner = _api.Account
            ?? throw new ApiException(401, "unauthenticated");

        var folders = await _api.FoldersAsync(owner, ct).ConfigureAwait(false);
        Folders?.Invoke(folders);

        // The Inbox is found by its special-use flag or by the path "INBOX".
        var inbox = folders.FirstOrDefault(f => f.Special == "\\Inbox" || f.Path == "INBOX");
        var now = inbox is null ? null : ((int Unseen, int Total)?)(inbox.Unseen, inbox.Total);
        // _inbox is null after Start, so the first check always fetches the page.
        if (now is not null && now != _inbox)
        {
            var list = await _api.FolderPageAsync(owner, owner, inbox!.Path, null, 1, 20, false, ct).ConfigureAwait(false);
            // Recorded only after the fetch succeeds, so a failed fetch is tried again on the next
            // check.
            _inbox = now;
            InboxChanged?.Invoke(list.Items);
            var all = _tracker.FromOwnInbox(list.Items);
            if (all.Count > 0) NewMail?.Invoke(all);
        }

        if (!HubEnabled) return;

        var hub = await _api.HubSummaryAsync(ct).ConfigureAwait(false);
        Hub?.Invoke(hub);
        if (!hub.Enabled) return;

        // unreadTotal alone misses a mail going read in one mailbox while arriving in another, so a
        // listing every tenth check catches what the summary cannot see.
        _hubChecks++;
        // _hubChecks counts only checks that reach this point. A null _hubUnread right after Start
        // forces a listing.
        if (hub.UnreadTotal == _hubUnread && _hubChecks % 10 != 0) return;
        var boxes = hub.Links.ToDictionary(l => l.Mailbox, l => l.Name, StringComparer.OrdinalIgnoreCase);
        var page = await _api.HubPageAsync([], boxes, null, null, 20, false, ct).ConfigureAwait(false);
        var newestId = page.Items.FirstOrDefault()?.HubId;
        if (hub.UnreadTotal != _hubUnread || newestId != _hubTop)
        {
            _hubUnread = hub.UnreadTotal;
            _hubTop = newestId;
            HubChanged?.Invoke(page.Items);
        }

        // Runs on every listing, even when the unread count and newest item have not changed.
        var news = _tracker.FromHub(page.Items, hub);
        if (news.Count > 0) NewMail?.Invoke(news);
    }

    public void Dispose() => Stop();
}
