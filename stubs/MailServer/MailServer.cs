// Stand-in for the GalroDex webmail server (which can't be had here): its JSON API under /app/api, on HttpListener,
// answering every call MailApi makes with the shapes MailApi writes and reads, from the in-memory Store.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalroDex.Stubs.MailServer;

public sealed class MailServer : IDisposable
{
    public const string CookieName = "officially_session";
    public Store Store { get; }
    public string Url { get; private set; } = "";
    readonly HttpListener _listener = new();

    public MailServer(string dataFile) => Store = Store.Load(dataFile);

    public static string DataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail.json");

    public void Start(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() { try { _listener.Close(); } catch { } }

    sealed class Fail(int status, string error, JsonObject? extra = null) : Exception(error)
    {
        public int Status = status;
        public JsonObject Body = Merge(new JsonObject { ["error"] = error }, extra);
    }

    static JsonObject Merge(JsonObject a, JsonObject? b)
    {
        foreach (var kv in b?.ToList() ?? []) { b!.Remove(kv.Key); a[kv.Key] = kv.Value; }
        return a;
    }

    sealed class Req
    {
        public string Method = "";
        public string[] Path = [];
        public Dictionary<string, string> Query = new();
        public JsonNode Body = new JsonObject();
        public string? Cookie;
        public string Q(string k) => Query.TryGetValue(k, out var v) ? v : "";
    }

    void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        int status = 200;
        JsonNode? body;
        Att? file = null;
        string? setCookie = null;
        try
        {
            var raw = ctx.Request.RawUrl ?? "";
            var cut = raw.IndexOf('?');
            var path = cut >= 0 ? raw.Substring(0, cut) : raw;
            if (!path.StartsWith("/app/api/")) throw new Fail(404, "not_found");
            var req = new Req
            {
                Method = ctx.Request.HttpMethod,
                Path = path.Substring(9).Split('/').Select(Uri.UnescapeDataString).ToArray(),
                Cookie = Regex.Match(ctx.Request.Headers["Cookie"] ?? "", CookieName + "=([^;\\s]+)") is { Success: true } m ? m.Groups[1].Value : null,
            };
            if (cut >= 0)
                foreach (var kv in raw.Substring(cut + 1).Split('&').Where(x => x.Length > 0).Select(x => x.Split(['='], 2)))
                    req.Query[kv[0]] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace("+", " ")) : "";
            var text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            if (text.Trim().Length > 0) req.Body = JsonNode.Parse(text) ?? new JsonObject();
            lock (Store.Lock)
            {
                Store.Wake();
                body = Route(req, ref setCookie, ref file);
            }
        }
        catch (Fail f) { status = f.Status; body = f.Body; }
        catch (Exception e) { status = 500; body = new JsonObject { ["error"] = "server_error", ["message"] = e.Message }; }
        try
        {
            res.StatusCode = status;
            if (setCookie != null) res.AppendHeader("Set-Cookie", $"{CookieName}={setCookie}; Path=/; HttpOnly; SameSite=Lax");
            byte[] bytes;
            if (file != null)
            {
                bytes = file.Data;
                res.ContentType = file.Type;
                res.AppendHeader("Content-Disposition", $"attachment; filename=\"{Regex.Replace(file.Name, "[^ -~]|\"", "_")}\"; filename*=UTF-8''{Uri.EscapeDataString(file.Name)}");
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null");
                res.ContentType = "application/json; charset=utf-8";
            }
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }
        catch { try { res.Abort(); } catch { } }
    }

    JsonNode? Route(Req r, ref string? cookie, ref Att? file)
    {
        var p = r.Path;
        var at = string.Join("/", p);
        if (r.Method == "POST" && at == "login") return Login(r, ref cookie);
        if (r.Method == "POST" && at == "login/mfa") return LoginCode(r, ref cookie);
        if (r.Method == "POST" && at == "password/forgot") return new JsonObject { ["ok"] = true };

        var acc = r.Cookie != null && Store.Sessions.TryGetValue(r.Cookie, out var who) ? Store.AccountOf(who) : null;
        if (acc == null) throw new Fail(401, "unauthenticated");
        if (r.Method == "POST" && at == "logout") { Store.Sessions.Remove(r.Cookie!); return new JsonObject { ["ok"] = true }; }
        if (acc.Device != null) throw new Fail(403, acc.Device, new JsonObject { ["message"] = "Your admin has to approve this computer first." });
        if (at == "me") return Me(acc);
        if (acc.Pending != null) throw new Fail(403, "pending_" + acc.Pending);

        var own = acc.Email;
        switch (r.Method, p[0])
        {
            case ("GET", "folders"): return Folders(own);
            case ("GET", "messages"): return Page(own, r.Q("mailbox"), r);
            case ("POST", "previews"):
                var pv = new JsonObject();
                foreach (var uid in Uids(r.Body["uids"]))
                    if (Find(own, Str(r.Body, "mailbox"), uid) is { } pm) pv[uid.ToString()] = Store.Preview(pm);
                return pv;
            case ("GET", "message"): return Full(acc, Get(own, p[1], long.Parse(p[2])), r, hub: false);
            case ("GET", "attachment"): file = Attachment(Get(own, p[1], long.Parse(p[2])), p[3]); return null;
            case ("POST", "messages") when p.Length > 1 && p[1] == "action":
                return Act(acc, own, Str(r.Body, "mailbox"), Uids(r.Body["uids"]), r.Body);
            case ("POST", "snooze"): return Snooze(acc, own, Str(r.Body, "mailbox"), Uids(r.Body["uids"]), Num(r.Body["wakeAt"]));
            case ("POST", "send") when p.Length == 1:
                var (queued, orig, mode) = Compose(acc, own, r.Body, null, "new");
                queued.Id = Store.Outbox.Keys.DefaultIfEmpty(0).Max() + 1;
                Store.Outbox[queued.Id] = (queued, orig?.Id, mode);
                return new JsonObject { ["status"] = "queued", ["id"] = queued.Id, ["from"] = own };
            case ("POST", "send") when p[1] == "now":
                if (!Store.Outbox.TryGetValue(Num(r.Body["id"]), out var q)) throw new Fail(404, "too_late");
                Store.Outbox.Remove(Num(r.Body["id"]));
                Deliver(q.Mail, q.ReplyTo == null ? null : Store.Messages.FirstOrDefault(x => x.Id == q.ReplyTo), q.Mode);
                return new JsonObject { ["status"] = "sent", ["from"] = own };
            case ("GET", "contacts"): return Suggest(acc, r.Q("q"));
            case ("GET", "x"): return new JsonObject { ["items"] = new JsonArray(new JsonObject { ["mailbox"] = own, ["text"] = acc.Signature, ["onReply"] = acc.SignatureOnReply }) };
            case ("GET", "delegates"):
                return new JsonObject { ["helping"] = new JsonArray(acc.Helping.Select(h => (JsonNode)new JsonObject { ["email"] = h.Email, ["name"] = h.Name, ["canSend"] = h.CanSend }).ToArray()) };
            case (_, "hub"): return Hub(acc, r, p, ref file);
        }
        throw new Fail(404, "not_found");
    }

    // ---- sign-in -------------------------------------------------------------

    JsonNode Login(Req r, ref string? cookie)
    {
        var acc = Store.AccountOf(Str(r.Body, "email"));
        if (acc == null || acc.Password != Str(r.Body, "password")) throw new Fail(401, "invalid_credentials");
        if (acc.Totp != null || acc.Recovery.Count > 0 || acc.Passkey)
        {
            var ticket = Guid.NewGuid().ToString("N");
            Store.Tickets[ticket] = (acc.Email, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds());
            return new JsonObject { ["mfa"] = new JsonObject { ["ticket"] = ticket, ["totp"] = acc.Totp != null, ["passkey"] = acc.Passkey, ["recovery"] = acc.Recovery.Count > 0 } };
        }
        return Session(acc, ref cookie);
    }

    JsonNode LoginCode(Req r, ref string? cookie)
    {
        var ticket = Str(r.Body, "ticket");
        if (!Store.Tickets.TryGetValue(ticket, out var t) || t.Until < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new Fail(401, "ticket_expired");
        var acc = Store.AccountOf(t.Email)!;
        var code = Str(r.Body, "code").Replace(" ", "");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var totp = acc.Totp != null && new[] { -30, 0, 30 }.Any(d => Store.TotpCode(acc.Totp, now + d) == code);
        if (!totp && !acc.Recovery.Remove(acc.Recovery.FirstOrDefault(c => Store.Eq(c, code)) ?? "\0")) throw new Fail(401, "invalid_code");
        Store.Tickets.Remove(ticket);
        return Session(acc, ref cookie);
    }

    JsonNode Session(Account acc, ref string? cookie)
    {
        cookie = Guid.NewGuid().ToString("N");
        Store.Sessions[cookie] = acc.Email;
        return new JsonObject { ["user"] = acc.Email, ["pending"] = acc.Pending };
    }

    JsonNode Me(Account acc) => new JsonObject
    {
        ["user"] = acc.Email, ["pending"] = acc.Pending, ["webmailUrl"] = Url + "/app/",
        ["settings"] = new JsonObject { ["displayName"] = acc.DisplayName, ["sendAs"] = new JsonArray(acc.SendAs.Select(s => (JsonNode)s).ToArray()) },
    };

    // ---- mailboxes ---------------------------------------------------------------

    JsonArray Folders(string mailbox)
    {
        var box = Store.BoxOf(mailbox);
        return new JsonArray(box.Folders.Select(f =>
        {
            var inside = Store.In(mailbox, f.Path).ToList();
            var cut = f.Path.LastIndexOf('/');
            return (JsonNode)new JsonObject
            {
                ["path"] = f.Path, ["name"] = f.Path.Substring(cut + 1), ["specialUse"] = f.Special.Length > 0 ? f.Special : null,
                ["unseen"] = inside.Count(m => !m.Seen), ["total"] = inside.Count, ["parent"] = cut > 0 ? f.Path.Substring(0, cut) : null,
                ["delimiter"] = "/", ["subscribed"] = true,
            };
        }).ToArray());
    }

    JsonObject Page(string mailbox, string folder, Req r)
    {
        var all = Store.In(mailbox, folder).Where(m => Store.Matches(m, r.Q("q")) && (r.Q("unseen") != "1" || !m.Seen)).ToList();
        int limit = int.TryParse(r.Q("limit"), out var l) ? l : 50, page = int.TryParse(r.Q("page"), out var pg) ? pg : 1;
        return new JsonObject
        {
            ["messages"] = new JsonArray(all.Skip((page - 1) * limit).Take(limit).Select(m => (JsonNode)Summary(m)).ToArray()),
            ["total"] = all.Count,
        };
    }

    static JsonArray Addrs(IEnumerable<Addr> a) => new(a.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["address"] = x.Address }).ToArray());

    static JsonObject Summary(Msg m) => new()
    {
        ["uid"] = m.Uid, ["mailbox"] = m.Folder, ["from"] = Addrs([m.From]), ["to"] = Addrs(m.To), ["subject"] = m.Subject,
        ["date"] = m.Date, ["seen"] = m.Seen, ["flagged"] = m.Flagged, ["answered"] = m.Answered, ["draft"] = m.Draft,
        ["hasAttachments"] = m.Atts.Count > 0, ["size"] = m.Html.Length + m.Text.Length + m.Atts.Sum(a => a.Data.Length),
    };

    JsonObject HubItem(Account acc, Msg m)
    {
        var link = acc.Hub.FirstOrDefault(l => Store.Eq(l.Mailbox, m.Mailbox));
        return new JsonObject
        {
            ["id"] = m.Id, ["uid"] = m.Uid, ["mailbox"] = m.Mailbox, ["toName"] = link?.Name ?? m.Mailbox, ["folder"] = m.Folder,
            ["fromName"] = m.From.Name, ["fromAddr"] = m.From.Address, ["subject"] = m.Subject, ["preview"] = Store.Preview(m),
            ["date"] = m.Date, ["seen"] = m.Seen, ["answered"] = m.Answered, ["muted"] = link is { Notify: false }, ["bulk"] = false,
        };
    }

    static readonly Regex RemoteImg = new("<img\\b[^>]*\\bsrc\\s*=\\s*\"(https?://[^\"]+)\"[^>]*>", RegexOptions.IgnoreCase);

    JsonObject Full(Account acc, Msg m, Req r, bool hub)
    {
        if (r.Q("markSeen") == "1") m.Seen = true;
        var trackers = RemoteImg.Matches(m.Html).Cast<Match>().Where(x => Regex.IsMatch(x.Value, "width=\"1\"")).Select(x => new Uri(x.Groups[1].Value).Host).ToList();
        var html = RemoteImg.Replace(m.Html, x => Regex.IsMatch(x.Value, "width=\"1\"") ? ""
            : r.Q("remote") == "1" ? x.Value
            : x.Value.Replace(x.Groups[1].Value, "data:image/gif;base64,R0lGODlhAQABAAAAACw=\" data-src=\"" + x.Groups[1].Value));
        var o = hub ? HubItem(acc, m) : Summary(m);
        o["from"] = Addrs([m.From]);
        o["to"] = Addrs(m.To);
        o["cc"] = Addrs(m.Cc);
        o["replyTo"] = Addrs(m.ReplyTo);
        o["html"] = html;
        o["text"] = m.Text;
        o["attachments"] = new JsonArray(m.Atts.Select(a => (JsonNode)new JsonObject
            { ["id"] = a.Id, ["filename"] = a.Name, ["contentType"] = a.Type, ["size"] = a.Data.Length, ["inline"] = false }).ToArray());
        o["hasRemoteImages"] = RemoteImg.Matches(m.Html).Count > trackers.Count;
        o["trackers"] = new JsonArray(trackers.Select(t => (JsonNode)t).ToArray());
        o["security"] = new JsonObject { ["warnings"] = new JsonArray(m.Warning == null ? [] : [new JsonObject { ["text"] = m.Warning }]) };
        o["headers"] = new JsonObject { ["messageId"] = m.MessageId, ["references"] = new JsonArray(m.References.Select(x => (JsonNode)x).ToArray()) };
        return o;
    }

    static Att Attachment(Msg m, string id) => m.Atts.FirstOrDefault(a => a.Id == id) ?? throw new Fail(404, "not_found");

    Msg? Find(string mailbox, string folder, long uid) =>
        Store.Messages.FirstOrDefault(m => Store.Eq(m.Mailbox, mailbox) && m.Folder == folder && m.Uid == uid);

    Msg Get(string mailbox, string folder, long uid) => Find(mailbox, folder, uid) ?? throw new Fail(404, "not_found");

    static string Str(JsonNode? o, string k) => o is JsonObject j && j[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    static long Num(JsonNode? n) => n is JsonValue v ? v.TryGetValue<long>(out var l) ? l : long.TryParse(v.ToString(), out l) ? l : 0 : 0;
    static List<long> Uids(JsonNode? a) => (a as JsonArray)?.Select(Num).ToList() ?? [];

    // ---- who may do what ---------------------------------------------------------

    static bool Sees(Account acc, string mb) =>
        Store.Eq(acc.Email, mb) || acc.Hub.Any(l => Store.Eq(l.Mailbox, mb)) || acc.Helping.Any(h => Store.Eq(h.Email, mb));

    static bool Writes(Account acc, string mb) =>
        Sees(acc, mb) && !acc.Helping.Any(h => Store.Eq(h.Email, mb) && !h.CanSend);

    static string Visible(Account acc, string mb) => Sees(acc, mb) ? mb : throw new Fail(403, "not_linked");

    // ---- actions -------------------------------------------------------------------

    JsonObject Act(Account acc, string mailbox, string folder, List<long> uids, JsonNode body)
    {
        var action = Str(body, "action");
        if (action is not ("seen" or "unseen") && !Writes(acc, mailbox)) throw new Fail(403, "read_only_delegate");
        var list = uids.Select(u => Find(mailbox, folder, u)).OfType<Msg>().ToList();
        if (list.Count == 0) throw new Fail(404, "not_found");
        var target = Str(body, "target");
        if (action == "move" && Store.BoxOf(mailbox).Folders.All(f => f.Path != target)) throw new Fail(404, "not_found");
        foreach (var m in list)
            switch (action)
            {
                case "seen" or "unseen": m.Seen = action == "seen"; break;
                case "flag" or "unflag": m.Flagged = action == "flag"; break;
                case "archive": Store.MoveTo(m, Store.FolderOf(mailbox, @"\Archive")); break;
                case "junk": Store.MoveTo(m, Store.FolderOf(mailbox, @"\Junk")); break;
                case "notjunk": Store.MoveTo(m, "INBOX"); break;
                case "move": Store.MoveTo(m, target); break;
                case "delete" when m.Folder == Store.FolderOf(mailbox, @"\Trash"): Store.Messages.Remove(m); break;
                case "delete": Store.MoveTo(m, Store.FolderOf(mailbox, @"\Trash")); break;
                default: throw new Fail(400, "bad_action");
            }
        return new JsonObject { ["ok"] = true };
    }

    JsonObject Snooze(Account acc, string mailbox, string folder, List<long> uids, long until)
    {
        if (!Writes(acc, mailbox)) throw new Fail(403, "read_only_delegate");
        var now = DateTimeOffset.UtcNow;
        if (until <= now.ToUnixTimeMilliseconds()) throw new Fail(400, "bad_wake_time");
        if (until > now.AddDays(366).ToUnixTimeMilliseconds()) throw new Fail(400, "too_far");
        foreach (var m in uids.Select(u => Find(mailbox, folder, u)).OfType<Msg>())
        {
            m.SnoozedFrom = m.Folder;
            m.WakeAt = until;
            Store.MoveTo(m, "Snoozed");
        }
        return new JsonObject { ["ok"] = true };
    }

    // ---- sending -------------------------------------------------------------------

    static readonly Regex Ssn = new(@"\b\d{3}-\d{2}-\d{4}\b"), Card = new(@"\b(?:\d[ -]?){15}\d\b");

    /// <summary>The mail as it will be stored in Sent: checked for recipients, size and sensitive numbers, with the
    /// quote, the forwarded original and its attachments that the server adds.</summary>
    (Msg, Msg?, string) Compose(Account acc, string from, JsonNode b, Msg? orig, string mode)
    {
        if (!Writes(acc, from)) throw new Fail(403, "read_only_delegate");
        List<Addr> Rcpt(string k) => (b[k] as JsonArray)?.Select(x => x?.ToString() ?? "")
            .Select(s => Regex.Match(s, "<([^>]+)>") is { Success: true } m ? m.Groups[1].Value : s.Trim())
            .Where(s => s.Length > 0).Select(s => new Addr("", s)).ToList() ?? [];
        var to = Rcpt("to");
        var cc = Rcpt("cc");
        var bcc = Rcpt("bcc");
        if (to.Count + cc.Count + bcc.Count == 0) throw new Fail(400, "no_recipients");
        if (Num(b["replyUid"]) is > 0 and var ru) { orig = Find(from, Str(b, "replyMailbox"), ru); mode = Str(b, "replyMode"); }
        var html = Str(b, "html");
        var subject = Str(b, "subject");
        var atts = (b["attachments"] as JsonArray ?? []).Select((a, i) => new Att
            { Id = (i + 1).ToString(), Name = Str(a, "filename"), Type = Str(a, "contentType"), Data = Convert.FromBase64String(Str(a, "contentBase64")) }).ToList();
        if (b["forwardAttachmentsFrom"] is JsonObject fa && Find(from, Str(fa, "mailbox"), Num(fa["uid"])) is { } src)
            atts.AddRange(src.Atts);
        if (orig != null && mode == "hubreply")
            html += $"<br><div class=\"gmail_quote\">{WebUtility.HtmlEncode(orig.From.Name)} wrote:<blockquote>{(orig.Html.Length > 0 ? orig.Html : WebUtility.HtmlEncode(orig.Text))}</blockquote></div>";
        if (orig != null && mode == "hubforward")
        {
            html += $"<br><div>---------- Forwarded message ----------<br>From: {WebUtility.HtmlEncode(orig.From.Address)}<br>Subject: {WebUtility.HtmlEncode(orig.Subject)}</div>"
                  + (orig.Html.Length > 0 ? orig.Html : WebUtility.HtmlEncode(orig.Text));
            atts.AddRange(orig.Atts);
        }
        if (atts.Sum(a => (long)a.Data.Length) > 25L * 1024 * 1024) throw new Fail(413, "too_large");
        var plain = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
        var found = Ssn.IsMatch(plain) ? "a Social Security number" : Card.IsMatch(plain) ? "a card number" : null;
        if (found != null && !(b["dlpAck"] is JsonValue ack && ack.TryGetValue<bool>(out var yes) && yes))
            throw new Fail(409, "dlp_warn", new JsonObject { ["summary"] = found });
        var name = Store.Eq(from, acc.Email) ? acc.DisplayName : acc.Hub.FirstOrDefault(l => Store.Eq(l.Mailbox, from))?.Name ?? "";
        var mail = new Msg
        {
            Mailbox = from.ToLowerInvariant(), Folder = Store.FolderOf(from, @"\Sent"), Seen = true, From = new Addr(name, from.ToLowerInvariant()),
            To = to, Cc = cc, Bcc = bcc, Subject = subject, Html = html, Atts = atts, Date = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            References = (b["references"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToList() ?? [],
        };
        return (mail, orig, mode);
    }

    /// <summary>Into Sent, the original marked answered, and a copy into the Inbox of every recipient this server holds.</summary>
    void Deliver(Msg mail, Msg? orig, string mode)
    {
        var rcpt = mail.To.Concat(mail.Cc).Concat(mail.Bcc).Select(a => a.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Store.Add(mail);
        if (orig != null && mode is "reply" or "hubreply") orig.Answered = true;
        foreach (var r in rcpt.Where(r => Store.Boxes.ContainsKey(r) || Store.AccountOf(r) != null))
            Store.Add(new Msg
            {
                Mailbox = r.ToLowerInvariant(), Folder = "INBOX", From = mail.From, To = mail.To, Cc = mail.Cc, Subject = mail.Subject,
                Html = mail.Html, Atts = mail.Atts, Date = mail.Date, MessageId = mail.MessageId, References = mail.References,
            });
    }

    JsonObject SendNow(Account acc, string from, JsonNode b, Msg? orig, string mode)
    {
        var (mail, o, m) = Compose(acc, from, b, orig, mode);
        Deliver(mail, o, m);
        return new JsonObject { ["status"] = "sent", ["from"] = from };
    }

    JsonArray Suggest(Account acc, string q) => new(Store.Messages.Where(m => Sees(acc, m.Mailbox))
        .SelectMany(m => m.To.Concat(m.Cc).Append(m.From))
        .Where(a => a.Address.Length > 0 && !Store.Eq(a.Address, acc.Email)
                    && (a.Address.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || a.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
        .GroupBy(a => a.Address.ToLowerInvariant()).Take(8)
        .Select(g => (JsonNode)new JsonObject { ["address"] = g.Key, ["name"] = g.Select(a => a.Name).FirstOrDefault(n => n.Length > 0) ?? "" }).ToArray());

    // ---- All inboxes and the other mailboxes -----------------------------------------

    JsonNode? Hub(Account acc, Req r, string[] p, ref Att? file)
    {
        if (p.Length > 1 && p[1] == "summary")
        {
            if (acc.Hub.Count == 0) return new JsonObject { ["enabled"] = false };
            var unread = new JsonObject();
            foreach (var l in acc.Hub) unread[l.Mailbox] = Store.In(l.Mailbox, "INBOX").Count(m => !m.Seen);
            return new JsonObject
            {
                ["enabled"] = true, ["unread"] = unread, ["unreadTotal"] = unread.Sum(kv => (int)kv.Value!),
                ["links"] = new JsonArray(acc.Hub.Select(l => (JsonNode)new JsonObject { ["mailbox"] = l.Mailbox, ["name"] = l.Name, ["org"] = l.Org, ["notify"] = l.Notify }).ToArray()),
            };
        }
        if (p.Length > 2 && p[1] == "box")
        {
            var mb = Visible(acc, p[2]);
            var part = p.Length > 3 ? p[3] : "";
            Msg One() => Get(mb, r.Method == "GET" ? r.Q("folder") : Str(r.Body, "folder"), r.Method == "GET" ? long.Parse(r.Q("uid")) : Num(r.Body["uid"]));
            switch (part)
            {
                case "folders": return Folders(mb);
                case "messages": return Page(mb, r.Q("folder"), r);
                case "message": return Full(acc, One(), r, hub: false);
                case "attachment": file = Attachment(One(), r.Q("aid")); return null;
                case "act": return Act(acc, mb, Str(r.Body, "folder"), [Num(r.Body["uid"])], r.Body);
                case "action": return Act(acc, mb, Str(r.Body, "folder"), Uids(r.Body["uids"]), r.Body);
                case "snooze": return Snooze(acc, mb, Str(r.Body, "folder"), Uids(r.Body["uids"]), Num(r.Body["until"]));
                case "send": return SendNow(acc, mb, r.Body, null, "new");
                case "reply": return SendNow(acc, mb, r.Body, One(), "hubreply");
                case "forward": return SendNow(acc, mb, r.Body, One(), "hubforward");
            }
        }
        if (acc.Hub.Count == 0) throw new Fail(403, "hub_not_enabled");
        if (p.Length == 2 && p[1] == "items")
        {
            var boxes = r.Q("mailbox").Length > 0 ? [r.Q("mailbox")]
                : r.Q("mailboxes").Length > 0 ? r.Q("mailboxes").Split(',').ToList() : acc.Hub.Select(l => l.Mailbox).ToList();
            long before = r.Q("before").Length > 0 ? long.Parse(r.Q("before")) : long.MaxValue;
            int limit = int.TryParse(r.Q("limit"), out var l) ? l : 60;
            var all = Store.Messages.Where(m => m.Folder == "INBOX" && boxes.Any(b => Store.Eq(b, m.Mailbox)) && Sees(acc, m.Mailbox)
                                                && m.Date < before && Store.Matches(m, r.Q("q")) && (r.Q("unread") != "1" || !m.Seen))
                .OrderByDescending(m => m.Date).ThenByDescending(m => m.Id).ToList();
            var page = all.Take(limit).ToList();
            return new JsonObject
            {
                ["items"] = new JsonArray(page.Select(m => (JsonNode)HubItem(acc, m)).ToArray()),
                ["more"] = all.Count > limit, ["next"] = page.LastOrDefault()?.Date,
            };
        }
        if (p.Length >= 3 && p[1] == "items")
        {
            var m = Store.Messages.FirstOrDefault(x => x.Id == long.Parse(p[2]) && Sees(acc, x.Mailbox)) ?? throw new Fail(404, "not_found");
            switch (p.Length > 3 ? p[3] : "")
            {
                case "": return Full(acc, m, r, hub: true);
                case "act": return Act(acc, m.Mailbox, m.Folder, [m.Uid], r.Body);
                case "reply": return SendNow(acc, m.Mailbox, r.Body, m, "hubreply");
                case "attachment": file = Attachment(m, p[4]); return null;
            }
        }
        throw new Fail(404, "not_found");
    }
}
