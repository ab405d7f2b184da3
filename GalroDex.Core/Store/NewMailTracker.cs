using GalroDex.Core.Api;

namespace GalroDex.Core.Store;

// Works out, from successive sidebar reads, which mail has turned up since the last one. Anything present on the first
// read is treated as already seen, so starting the app does not announce the whole mailbox.
public sealed class NewMailTracker
{
    // Anything that has already been told about stays here for the rest of the session, so it is not announced twice.
    private readonly HashSet<string> _told = new();

    /// <summary>
    /// Null until the first read, which only records the highest number seen.
    /// </summary>
    private long? _ownMax;
    private long? _hubMax;

    /// <summary>
    /// The mailbox is lowercased so a difference in case does not make a second mail.
    /// </summary>
    private static string Id(MailItem m) => $"{m.Mailbox.ToLowerInvariant()}|{m.Folder}|{m.Uid}";

    public List<MailItem> FromOwnInbox(IReadOnlyList<MailItem> inbox)
    {
        // DefaultIfEmpty keeps Max from throwing on an empty inbox; the mark then starts at zero.
        long top = inbox.Where(m => m.Uid.HasValue).Select(m => m.Uid!.Value).DefaultIfEmpty(0).Max();
        if (_ownMax == null) { _ownMax = top; return new List<MailItem>(); }

        // A mail without a Uid never compares greater, so it is never announced. Adding to _told
        // comes last, so only mail that passed every other test is recorded.
        var news = inbox.Where(m => m.Uid > _ownMax && !m.Seen && _told.Add(Id(m))).OrderBy(m => m.Uid).ToList();
        // Max keeps the mark from falling when the newest mail disappears.
        _ownMax = Math.Max(_ownMax.Value, top);
        return news;
    }

    public List<MailItem> FromHub(IReadOnlyList<MailItem> items, HubSummary summary)
    {
        long top = items.Where(m => m.HubId.HasValue).Select(m => m.HubId!.Value).DefaultIfEmpty(0).Max();
        if (_hubMax == null) { _hubMax = top; return new List<MailItem>(); }

        var quiet = summary.Links.Where(l => !l.Notify).Select(l => l.Mailbox).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var news = items
            .Where(m => m.HubId > _hubMax && !m.Seen && !m.Muted && !quiet.Contains(m.Mailbox) && _told.Add(Id(m)))
            .OrderBy(m => m.HubId).ToList();
        _hubMax = Math.Max(_hubMax.Value, top);
        return news;
    }

    // Called on sign-out, so that signing in as somebody else does not announce their whole mailbox as new.
    public void Reset()
    {
        _ownMax = null;
        _hubMax = null;
        _told.Clear();
    }
}
