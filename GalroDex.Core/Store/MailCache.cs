using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalroDex.Core.Api;

namespace GalroDex.Core.Store;

// A protection over bytes, so the same cache can be plain where no protection is available.
public interface IProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}


/// <summary>
/// Passes bytes through untouched, so the cache files are plain JSON.
/// </summary>
public sealed class PlainProtector : IProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}

// What the sidebar shows at once, so it does not sit on "Loading" for a second before anything appears.
public sealed class SidebarSnapshot
{
    public HubSummary Hub { get; set; } = HubSummary.Off;

    /// <summary>
    /// Populate fills the existing dictionary, so a read-back snapshot keeps the case-insensitive
    /// comparer. Without it, deserialising would replace the dictionary with one that uses the
    /// default comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, List<MailFolder>> Folders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<Delegation> Helping { get; set; } = new();
    public string DisplayName { get; set; } = "";
}

// Mail that has been fetched before, kept on disk so the window opens with something instead of a spinner.
// Three kinds, all protected the same way: message lists, the sidebar, and message bodies themselves.
//
// Bodies that were too large or had remote content loaded are not stored.
//
// Nothing is written until there has been something to show. A list is only saved after a fetch succeeds
// and a body once it has actually downloaded, so the cache can be wound back to nothing at any time.
public sealed class MailCache
{
    public const int ListMax = 100;
    public const int BodiesMax = 150;

    private readonly string _dir;
    private readonly IProtector _protector;
    private readonly object _lock = new();

    private readonly Dictionary<string, List<MailItem>> _lists = new();
    private readonly LinkedList<string> _bodyOrder = new();
    /// <summary>
    /// _bodies and _bodyOrder always hold the same keys. The front of the list is the most recently
    /// used body.
    /// </summary>
    private readonly Dictionary<string, FullMail> _bodies = new();

    public MailCache(string dir, IProtector protector)
    {
        _dir = dir;
        _protector = protector;
    }

    public string Folder => _dir;

    // File names, reading and writing

    private string FileFor(string kind, string key)
    {
        // Hashed, because a key can carry a mailbox or a folder with characters that are not
        // safe to put in a file name.
        string h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24).ToLowerInvariant();
        // 24 hex characters are the first 12 bytes of the hash. The kind names a subfolder.
        return Path.Combine(_dir, kind, h + ".bin");
    }

    private T? Read<T>(string file) where T : class
    {
        try
        {
            if (!File.Exists(file)) return null;
            byte[] bytes = _protector.Unprotect(File.ReadAllBytes(file));
            // Web defaults (camelCase names, case-insensitive reading) must be the same options
            // Write uses.
            return JsonSerializer.Deserialize<T>(bytes, Opt);
        }
        catch { return null; }   // a cache that will not read is a cache that is empty, not an error
    }

    private void Write<T>(string file, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            byte[] bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(value, Opt));
            // Written beside the target and moved over it, so a crash part way through cannot leave
            // the next start with half a file in place of a whole one.
            string tmp = file + ".new";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, file, overwrite: true);
        }
        catch { /* cache only; never worth failing the app for */ }
    }

    public SidebarSnapshot? Sidebar() => Read<SidebarSnapshot>(FileFor("side", "sidebar"));

    public void SaveSidebar(SidebarSnapshot s) => Write(FileFor("side", "sidebar"), s);

    // A search is typed by whoever is at the keyboard, so the words in it are that person's reading habits. They are
    // kept in memory for the session and never on disk, encrypted or not: otherwise the last thing anyone
    // searched would be sitting in a folder, waiting to be read.
    public static bool Keeps(string key) => key.Contains("|q=", StringComparison.Ordinal) == false;

    public List<MailItem>? List(string key)
    {
        // Memory is checked before Keeps, so a search list is still served within the session.
        // Copies are returned so a caller's edits do not change the cached items.
        lock (_lock) if (_lists.TryGetValue(key, out var mem)) return mem.Select(x => x.Copy()).ToList();   // what the user marked read is still read
        // Search lists are never read from disk.
        if (!Keeps(key)) return null;
        var items = Read<List<MailItem>>(FileFor("lists", key));
        if (items != null) lock (_lock) _lists[key] = items;
        return items?.Select(x => x.Copy()).ToList();
    }

    public void SaveList(string key, IReadOnlyList<MailItem> items)
    {
        // Only the first ListMax items are kept, in memory as well as on disk.
        var copy = items.Take(ListMax).Select(x => x.Copy()).ToList();
        lock (_lock) _lists[key] = copy;
        if (Keeps(key)) Write(FileFor("lists", key), copy);
    }

    // The same message turning up in several views, on disk and in memory: something marked read in one view
    // is still read in the others.
    public void UpdateEverywhere(MailItem m, Func<MailItem, MailItem> change)
    {
        var changed = new List<(string Key, List<MailItem> Items)>();
        var loaded = new HashSet<string>();
        lock (_lock)
            foreach (var (key, items) in _lists.ToList())
            {
                // Records every list already in memory, so the disk pass below skips it and an
                // older file cannot overwrite the newer version.
                loaded.Add(FileFor("lists", key));
                if (!items.Any(x => x.SameAs(m))) continue;
                // The callback gets a copy. Returning null removes that item from the list.
                var next = items.Select(x => x.SameAs(m) ? change(x.Copy()) : x).Where(x => x != null).ToList();
                _lists[key] = next;
                changed.Add((key, next));
            }
        // Files are written outside the lock.
        foreach (var (key, next) in changed)
            if (Keeps(key)) Write(FileFor("lists", key), next);
        // Lists on disk that this session has not opened yet.
        string dir = Path.Combine(_dir, "lists");
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.GetFiles(dir, "*.bin").Where(f => !loaded.Contains(f)))
        {
            var items = Read<List<MailItem>>(file);
            if (items == null || !items.Any(x => x.SameAs(m))) continue;
            // Lists that are not loaded are rewritten on disk only; they are not pulled into
            // memory.
            Write(file, items.Select(x => x.SameAs(m) ? change(x.Copy()) : x).Where(x => x != null).ToList());
        }
    }

    public static string BodyKey(MailItem m) => m.Key;

    public FullMail? Body(MailItem m)
    {
        string key = BodyKey(m);
        lock (_lock)
            if (_bodies.TryGetValue(key, out var mem))
            {
                // A hit moves the key to the front, so it is evicted last.
                _bodyOrder.Remove(key);
                _bodyOrder.AddFirst(key);
                return mem;
            }
        // The disk read happens outside the lock; Remember takes the lock again to store the
        // result.
        var f = Read<FullMail>(FileFor("mail", key));
        if (f != null) Remember(key, f);
        return f;
    }

    public void SaveBody(FullMail f)
    {
        if (f.TooLarge) return;
        if (f.RemoteLoaded) return;
        string key = BodyKey(f.Mail);
        Remember(key, f);
        Write(FileFor("mail", key), f);
        // Trimming runs after the write, so the new file counts toward the limit.
        TrimBodies();
    }

    // Forgets a body: nothing of it stays, in memory or on disk.
    public void DropBody(MailItem m)
    {
        string key = BodyKey(m);
        lock (_lock) { _bodies.Remove(key); _bodyOrder.Remove(key); }
        try { File.Delete(FileFor("mail", key)); } catch { }
    }

    private void Remember(string k, FullMail f)
    {
        lock (_lock)
        {
            _bodies[k] = f;
            _bodyOrder.Remove(k);
            _bodyOrder.AddFirst(k);
            // Evicts from the back of the list until the count is within BodiesMax.
            while (_bodyOrder.Count > BodiesMax)
            {
                string old = _bodyOrder.Last!.Value;
                _bodyOrder.RemoveLast();
                _bodies.Remove(old);
            }
        }
    }

    // On disk, by age: past the limit, the least recently written files go.
    private void TrimBodies()
    {
        try
        {
            string dir = Path.Combine(_dir, "mail");
            if (!Directory.Exists(dir)) return;
            var files = new DirectoryInfo(dir).GetFiles("*.bin");
            if (files.Length <= BodiesMax) return;
            // The disk limit orders files by write time, independent of the in-memory order. A
            // body that is only read keeps its old write time.
            foreach (var f in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(BodiesMax))
                f.Delete();
        }
        catch { }
    }

    public void Clear()
    {
        lock (_lock) { _lists.Clear(); _bodies.Clear(); _bodyOrder.Clear(); }
        // Also removes the sidebar and lists. Write recreates the folders when it is next called.
        try { if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true); } catch { }
    }

    private static readonly JsonSerializerOptions Opt = new(JsonSerializerDefaults.Web);
}
