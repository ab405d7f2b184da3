// Stand-in for the GalroDex webmail server (which can't be had here): the in-memory mail store behind it,
// seeded from mail.json beside it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalroDex.Stubs.MailServer;

public sealed record Addr(string Name, string Address);

public sealed class Att
{
    public string Id = "", Name = "", Type = "application/octet-stream";
    public byte[] Data = [];
}

public sealed class Msg
{
    public long Id, Uid, Date;
    public string Mailbox = "", Folder = "INBOX", Subject = "", Text = "", Html = "", MessageId = "";
    public Addr From = new("", "");
    public List<Addr> To = [], Cc = [], Bcc = [], ReplyTo = [];
    public List<string> References = [];
    public bool Seen, Flagged, Answered, Draft;
    public List<Att> Atts = [];
    public string? Warning, SnoozedFrom;
    public long WakeAt;
}

public sealed class Folder
{
    public string Path = "", Special = "";
}

public sealed class Box
{
    public string Address = "";
    public List<Folder> Folders = [];
    public long NextUid;
}

public sealed class Link
{
    public string Mailbox = "", Name = "", Org = "";
    public bool Notify = true;
}

public sealed class Account
{
    public string Email = "", Password = "", DisplayName = "", Signature = "";
    public bool SignatureOnReply, Passkey;
    public string? Totp, Pending, Device;
    public List<string> Recovery = [], SendAs = [];
    public List<Link> Hub = [];
    public List<(string Email, string Name, bool CanSend)> Helping = [];
}

public sealed class Store
{
    public readonly object Lock = new();
    public readonly List<Account> Accounts = [];
    public readonly Dictionary<string, Box> Boxes = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Msg> Messages = [];
    public readonly Dictionary<string, string> Sessions = new();          // cookie -> account
    public readonly Dictionary<string, (string Email, long Until)> Tickets = new();
    public readonly Dictionary<long, (Msg Mail, long? ReplyTo, string? Mode)> Outbox = new();
    long _nextId;

    public static Store Load(string file)
    {
        var s = new Store();
        var o = JsonNode.Parse(File.ReadAllText(file))!;
        foreach (var a in o["accounts"]!.AsArray())
        {
            var acc = new Account
            {
                Email = Str(a, "email"), Password = Str(a, "password"), DisplayName = Str(a, "displayName"),
                Signature = Str(a!["signature"], "text"), SignatureOnReply = a["signature"]?["onReply"]?.GetValue<bool>() ?? false,
                Passkey = a["passkey"]?.GetValue<bool>() ?? false, Totp = a["totp"]?.GetValue<string>(),
                Pending = a["pending"]?.GetValue<string>(), Device = a["device"]?.GetValue<string>(),
                Recovery = Strings(a["recovery"]), SendAs = Strings(a["sendAs"]),
            };
            foreach (var l in a["hub"]?.AsArray() ?? [])
                acc.Hub.Add(new Link { Mailbox = Str(l, "mailbox"), Name = Str(l, "name"), Org = Str(l, "org"), Notify = l!["notify"]?.GetValue<bool>() ?? true });
            foreach (var h in a["helping"]?.AsArray() ?? [])
                acc.Helping.Add((Str(h, "email"), Str(h, "name"), h!["canSend"]?.GetValue<bool>() ?? true));
            s.Accounts.Add(acc);
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var kv in o["mailboxes"]!.AsObject())
        {
            var box = s.BoxOf(kv.Key);
            foreach (var f in kv.Value!["folders"]?.AsArray() ?? [])
                if (box.Folders.All(x => x.Path != Str(f, "path")))
                    box.Folders.Add(new Folder { Path = Str(f, "path"), Special = Str(f, "special") });
            foreach (var m in kv.Value!["messages"]?.AsArray() ?? [])
            {
                var repeat = m!["repeat"]?.GetValue<int>() ?? 1;
                for (var n = 1; n <= repeat; n++)
                {
                    string Fill(string k) => Str(m, k).Replace("{n}", n.ToString());
                    var msg = new Msg
                    {
                        Mailbox = box.Address, Folder = Str(m, "folder", "INBOX"), Subject = Fill("subject"), Text = Fill("text"),
                        Html = Fill("html"), From = AddrOf(m["from"]), To = m["to"]?.AsArray().Select(AddrOf).ToList() ?? [],
                        Cc = m["cc"]?.AsArray().Select(AddrOf).ToList() ?? [], ReplyTo = m["replyTo"]?.AsArray().Select(AddrOf).ToList() ?? [],
                        Seen = m["seen"]?.GetValue<bool>() ?? false,
                        Flagged = m["flagged"]?.GetValue<bool>() ?? false, Draft = m["draft"]?.GetValue<bool>() ?? false,
                        Warning = m["warning"]?.GetValue<string>(),
                        Date = now - ((m["ago"]?.GetValue<long>() ?? 60) + (n - 1) * 90) * 60_000,
                    };
                    foreach (var at in m["attachments"]?.AsArray() ?? [])
                        msg.Atts.Add(new Att
                        {
                            Id = (msg.Atts.Count + 1).ToString(), Name = Str(at, "filename"), Type = Str(at, "contentType"),
                            Data = at!["base64"] is { } b ? Convert.FromBase64String(b.GetValue<string>()) : System.Text.Encoding.UTF8.GetBytes(Str(at, "text")),
                        });
                    s.Add(msg);
                }
            }
        }
        return s;
    }

    static string Str(JsonNode? o, string k, string def = "") => o?[k]?.GetValue<string>() ?? def;
    static List<string> Strings(JsonNode? a) => a?.AsArray().Select(x => x!.GetValue<string>()).ToList() ?? [];
    static Addr AddrOf(JsonNode? a) => new(Str(a, "name"), Str(a, "address"));

    public Box BoxOf(string address)
    {
        if (Boxes.TryGetValue(address, out var b)) return b;
        b = new Box { Address = address.ToLowerInvariant() };
        foreach (var (p, sp) in new[] { ("INBOX", @"\Inbox"), ("Drafts", @"\Drafts"), ("Sent", @"\Sent"), ("Archive", @"\Archive"), ("Junk", @"\Junk"), ("Trash", @"\Trash") })
            b.Folders.Add(new Folder { Path = p, Special = sp });
        return Boxes[address] = b;
    }

    public Account? AccountOf(string email) => Accounts.FirstOrDefault(a => Eq(a.Email, email));

    public static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public Msg Add(Msg m)
    {
        m.Id = ++_nextId;
        m.Uid = ++BoxOf(m.Mailbox).NextUid;
        if (m.MessageId.Length == 0) m.MessageId = $"<{m.Id}.{Guid.NewGuid():N}@galrodex.test>";
        Messages.Add(m);
        return m;
    }

    public string FolderOf(string mailbox, string special) =>
        BoxOf(mailbox).Folders.FirstOrDefault(f => f.Special == special)?.Path ?? special.TrimStart('\\');

    public void MoveTo(Msg m, string folder)
    {
        m.Folder = folder;
        m.Uid = ++BoxOf(m.Mailbox).NextUid;   // a moved message gets a new uid, as IMAP gives it
    }

    /// <summary>Brings back snoozed mail whose time has come, unread.</summary>
    public void Wake()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var m in Messages.Where(m => m.SnoozedFrom != null && m.WakeAt <= now).ToList())
        {
            MoveTo(m, m.SnoozedFrom!);
            m.SnoozedFrom = null;
            m.Seen = false;
        }
    }

    public IEnumerable<Msg> In(string mailbox, string folder) =>
        Messages.Where(m => Eq(m.Mailbox, mailbox) && m.Folder == folder).OrderByDescending(m => m.Date).ThenByDescending(m => m.Id);

    public static bool Matches(Msg m, string? q) =>
        string.IsNullOrWhiteSpace(q) || new[] { m.Subject, m.From.Name, m.From.Address, m.Text, PlainText(m) }
            .Any(s => s.IndexOf(q!.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

    public static string PlainText(Msg m) => m.Text.Length > 0 ? m.Text
        : System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(m.Html, @"<(style|head)\b[\s\S]*?</\1>", " "), "<[^>]+>", " "));

    public static string Preview(Msg m) => Regex.Replace(PlainText(m), @"\s+", " ").Trim() is var p && p.Length > 120 ? p.Substring(0, 120) : p;

    /// <summary>An RFC 6238 code (30-second steps, six digits) for a base32 secret.</summary>
    public static string TotpCode(string secret, long unixSeconds)
    {
        var bits = string.Concat(secret.ToUpperInvariant().Where(c => c != '=' && c != ' ')
            .Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(unixSeconds / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var h = new HMACSHA1(key).ComputeHash(counter);
        var o = h[h.Length - 1] & 0xf;
        var code = ((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000;
        return code.ToString("D6");
    }
}
