namespace GalroDex.Core.Api;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using GalroDex.Core.Mail;
using GalroDex.Core.Util;

///<summary>The HTTP client for the webmail's own JSON API (<see cref="DefaultHost"/>/app/api).</summary>
public sealed class MailApi {
  public const string DefaultHost = "https://galrodex.com";
  public const string CookieName = "officially_session";

  private readonly HttpClient _http;
  private readonly ISessionStore _session;
  private readonly ILog _log;

  public string Host { get; }
  public string ApiBase => Host + "/app/api";
  public string UserAgent { get; }

  public string? Account => _session.User;

  public bool SignedIn => _session.Cookie != null && _session.User != null;

  /// <summary>The session ended or was rejected — the app returns to sign-in.</summary>
  public event Action? SessionEnded;

  /// <summary>The webmail pauses everything until access is approved / the device is. A 403
  /// pending_* response or a device hold: the app shows the waiting screen.
  /// </summary>
  public event Action<ApiException>? AccessHeld;

  public MailApi(HttpClient http, ISessionStore session, string userAgent,
                 ILog? log = null, string host = DefaultHost) {
    _http = http;
    _session = session;
    UserAgent = userAgent;
    _log = log ?? new NullLog();
    // The trailing slash is trimmed so ApiBase never contains "//" and the Host prefix test in
    // ToApiPath matches.
    Host = host.TrimEnd('/');
  }

  /// <summary>
  /// Null encodes to an empty string.
  /// </summary>
  public static string Enc(string? v) => Uri.EscapeDataString(v ?? "");

  /// <summary>The User-Agent the webmail recognises as the Windows app.</summary>
  public static string WindowsUserAgent(string appVersion, Version os, bool x64)
    => $"MelvaFen GalroDex-Windows/{appVersion} (Windows NT {os.Major}.{os.Minor}.{os.Build}; {(x64 ? "x64" : "x86")})";

  /// <summary>Is this the account signed in (as opposed to a helped mailbox)?</summary>
  public bool IsOwn(string? mailbox) => string.Equals(mailbox, Account, StringComparison.OrdinalIgnoreCase);

  // -- Requests ---------------------------------------------------------------

  private HttpRequestMessage Build(HttpMethod method, string path, JsonNode? body, bool withCookie) {
    var req = new HttpRequestMessage(method, ApiBase + path);
    req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    if (withCookie) {
      var c = _session.Cookie;
      if (c != null) req.Headers.TryAddWithoutValidation("Cookie", $"{CookieName}={c}");
    }
    // && binds tighter than ||, so every method except GET and DELETE carries a JSON body. A POST
    // with no body sends "{}".
    if (body != null || method != HttpMethod.Get && method != HttpMethod.Delete)
      req.Content = new StringContent((body ?? new JsonObject()).ToJsonString(),
                                      Encoding.UTF8, "application/json");
    return req;
  }

  internal static string? CookieFrom(HttpResponseMessage r) {
    if (!r.Headers.TryGetValues("Set-Cookie", out var cookies)) return null;
    foreach (var raw in cookies) {
      // Only the first Set-Cookie with this exact, case-sensitive name counts. Attributes after
      // ';' are cut, so "officially_session=abc; Path=/" gives "abc". An empty value gives null,
      // so a clearing cookie never replaces the stored one.
      if (!raw.StartsWith(CookieName + "=", StringComparison.Ordinal)) continue;
      var v = raw[(CookieName.Length + 1)..];
      var cut = v.IndexOf(';');
      if (cut >= 0) v = v[..cut];
      return string.IsNullOrWhiteSpace(v) ? null : v;
    }
    return null;
  }

  private static ApiException ErrorOf(HttpResponseMessage r, string text) {
    var node = J.Parse(text);
    // A body without an "error" field gets a code from the status, for example "http_502".
    var code = J.StrN(node, "error") ?? $"http_{(int)r.StatusCode}";
    return new ApiException((int)r.StatusCode, code, node);
  }

  /// <summary>An authenticated call. Returns the body text; throws ApiException on an error.
  /// A rotated cookie in the response replaces the stored one.</summary>
  internal async Task<string> CallAsync(HttpMethod method, string path, JsonNode? body = null,
                                        CancellationToken ct = default) {
    // Without a cookie no request is sent, and this 401 does not raise SessionEnded.
    if (_session.Cookie == null) throw new ApiException(401, "unauthenticated");
    HttpResponseMessage r;
    try { r = await _http.SendAsync(Build(method, path, body, true), ct).ConfigureAwait(false); }
    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) {
      throw new ApiException(0, "network", inner: e);
    }
    using (r) {
      // The body is read before the status check so that an error body can be parsed into the
      // ApiException.
      var text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      // The rotated cookie is stored before the status is checked, so an error response can still
      // refresh the session. It is stored only while a user is known, because Save needs both
      // values.
      var rotated = CookieFrom(r);
      if (rotated != null && rotated != _session.Cookie && _session.User != null)
        _session.Save(_session.User, rotated);
      if (!r.IsSuccessStatusCode) {
        var err = ErrorOf(r, text);
        _log.Warn($"{method} {PathForLog(path)} -> {(int)r.StatusCode} {err.Error}");
        // The events run synchronously on the calling thread before the exception is thrown, so
        // listeners see the state before the caller's catch does.
        if (err.Status == 401) SessionEnded?.Invoke();
        else if (err.DeviceHeld || err.Status == 403 && err.Error.StartsWith("pending_", StringComparison.Ordinal))
          AccessHeld?.Invoke(err);
        throw err;
      }
      return text;
    }
  }

  private async Task<JsonNode?> JsonAsync(HttpMethod method, string path, JsonNode? body = null,
                                          CancellationToken ct = default)
    => J.Parse(await CallAsync(method, path, body, ct).ConfigureAwait(false));

  internal static string PathForLog(string path) {
    // Segments holding escaped values or addresses are masked.
    var q = path.Split('?')[0];
    var segs = q.Split('/');
    for (var i = 0; i < segs.Length; i++)
      if (segs[i].Contains('%') || segs[i].Contains('@')) segs[i] = "*";
    return string.Join('/', segs);
  }

  /// <summary>
  /// Sign-in calls send no cookie and raise no events. Any session cookie is returned for the
  /// caller to store.
  /// </summary>
  private async Task<(JsonNode? body, string? cookie)> PublicAsync(string path, JsonNode body, CancellationToken ct) {
    HttpResponseMessage r;
    try { r = await _http.SendAsync(Build(HttpMethod.Post, path, body, false), ct).ConfigureAwait(false); }
    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) {
      throw new ApiException(0, "network", inner: e);
    }
    using (r) {
      var text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      if (!r.IsSuccessStatusCode) {
        var err = ErrorOf(r, text);
        _log.Warn($"POST {PathForLog(path)} -> {err.Status} {err.Error}");
        throw err;
      }
      return (J.Parse(text), CookieFrom(r));
    }
  }

  // -- Login ------------------------------------------------------------------

  /// <summary>Phase 1 of the sign-in. A full session (no 2SV) means signed in; one with an MFA
  /// ticket means <see cref="LoginCodeAsync"/> next. <c>pending</c> in the response warns on
  /// access approval (held mail/devices) — signing in still succeeds.</summary>
  public async Task<LoginStep> LoginAsync(string email, string password, CancellationToken ct = default) {
    // The lowercased address is both what is sent and the fallback user name saved with the
    // session.
    var addr = email.Trim().ToLowerInvariant();
    var (body, cookie) = await PublicAsync("/login", new JsonObject { ["email"] = addr, ["password"] = password }, ct)
      .ConfigureAwait(false);
    // A pending second step saves no session. Only the ticket and the offered methods are
    // returned.
    var mfa = J.Obj(body, "mfa");
    if (mfa != null)
      return new LoginStep(false, J.Str(mfa, "ticket"), J.Bool(mfa, "totp"), J.Bool(mfa, "passkey"),
                           J.Bool(mfa, "recovery"));
    // A success response without the session cookie is treated as a failed sign-in.
    if (cookie == null) throw new ApiException(500, "no_session");
    _session.Save(J.StrN(body, "user")?.ToLowerInvariant() ?? addr, cookie);
    _log.Info("signed in (password)");
    return new LoginStep(true, null, false, false, false, J.StrN(body, "pending"));
  }

  /// <summary>Phase 2 with a 6-digit code or a recovery code — same endpoint.</summary>
  public async Task<LoginStep> LoginCodeAsync(string email, string ticket, string code, CancellationToken ct = default) {
    var (body, cookie) = await PublicAsync("/login/mfa",
      new JsonObject { ["ticket"] = ticket, ["code"] = code.Trim() }, ct).ConfigureAwait(false);
    if (cookie == null) throw new ApiException(500, "no_session");
    _session.Save(J.StrN(body, "user")?.ToLowerInvariant() ?? email.Trim().ToLowerInvariant(), cookie);
    _log.Info("signed in (2-step)");
    return new LoginStep(true, null, false, false, false, J.StrN(body, "pending"));
  }

  public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
    => PublicAsync("/password/forgot", new JsonObject { ["email"] = email.Trim().ToLowerInvariant() }, ct);

  public async Task LogoutAsync(CancellationToken ct = default) {
    // A failed logout call is logged by type only, and the local session is cleared anyway. A 401
    // here still raises SessionEnded.
    try { if (_session.Cookie != null) await CallAsync(HttpMethod.Post, "/logout", null, ct).ConfigureAwait(false); }
    catch (Exception e) { _log.Warn("logout call: " + e.GetType().Name); }
    _session.Clear();
  }

  public async Task<Me> MeAsync(CancellationToken ct = default) {
    var me = await JsonAsync(HttpMethod.Get, "/me", null, ct).ConfigureAwait(false);
    var settings = J.Obj(me, "settings");
    var sendAs = J.Strings(J.Arr(settings, "sendAs"));
    var idle = J.LongN(me, "idleMinutes");
    return new Me(J.Str(me, "user", Account ?? ""),
                  J.Str(settings, "displayName"),
                  J.StrN(me, "pending") is {} p and not "null" ? p : null,
                  sendAs,
                  idle == null ? null : (int)idle.Value,
                  J.Str(me, "webmailUrl", Host));
  }

  public async Task<HubSummary> HubSummaryAsync(CancellationToken ct = default)
    => ParseHubSummary(await JsonAsync(HttpMethod.Get, "/hub/summary", null, ct).ConfigureAwait(false));

  internal static HubSummary ParseHubSummary(JsonNode? o) {
    // When the hub is disabled, every other field is ignored.
    if (!J.Bool(o, "enabled")) return HubSummary.Off;
    var unread = J.Obj(o, "unread");
    var links = J.Objs(J.Arr(o, "links")).Select(l => {
      // Unread counts are looked up under the lowercased mailbox. Links without a mailbox are
      // dropped after mapping.
      var mb = J.Str(l, "mailbox").ToLowerInvariant();
      return new HubLink(mb, J.Str(l, "name", mb), J.Str(l, "org"), J.Bool(l, "notify", true),
                         J.Int(unread, mb));
    }).Where(l => l.Mailbox.Length > 0).ToList();
    return new HubSummary(true, links, J.Int(o, "unreadTotal"));
  }

  internal static MailItem HubItem(JsonObject o, IReadOnlyDictionary<string, string>? names) {
    var id = J.Long(o, "id");
    var mailbox = J.Str(o, "mailbox").ToLowerInvariant();
    return new MailItem {
      Key = "h" + id,
      HubId = id,
      Uid = J.LongN(o, "uid"),
      Mailbox = mailbox,
      MailboxName = names != null && names.TryGetValue(mailbox, out var n) ? n : J.Str(o, "toName", mailbox),
      Folder = J.Str(o, "folder", "INBOX"),
      FromName = J.Str(o, "fromName"),
      FromAddr = J.Str(o, "fromAddr"),
      Subject = J.Str(o, "subject"),
      Preview = J.Str(o, "preview"),
      Date = J.DateMs(o, "date"),
      Seen = J.Bool(o, "seen"),
      Answered = J.Bool(o, "answered"),
      Muted = J.Bool(o, "muted"),
      Bulk = J.Bool(o, "bulk"),
    };
  }

  /// <summary>One page of the unified inbox, newest first (<see cref="MailPage.Next"/> is the
  /// cursor for the page below; a short page or <c>more:false</c> is the end).</summary>
  public async Task<MailPage> HubPageAsync(IReadOnlyList<string> mailboxes,
                                           IReadOnlyDictionary<string, string> names,
                                           string? query = null, long? before = null, int limit = 60,
                                           bool unread = false, CancellationToken ct = default) {
    var q = new StringBuilder($"?limit={limit}");
    if (before != null) q.Append("&before=").Append(before);
    // One mailbox uses mailbox=, and several are comma-joined into a single encoded mailboxes=
    // value. An empty list sends neither.
    if (mailboxes.Count == 1) q.Append("&mailbox=").Append(Enc(mailboxes[0]));
    else if (mailboxes.Count > 1) q.Append("&mailboxes=").Append(Enc(string.Join(",", mailboxes)));
    if (!string.IsNullOrWhiteSpace(query)) q.Append("&q=").Append(Enc(query!.Trim()));
    if (unread) q.Append("&unread=1");
    var o = await JsonAsync(HttpMethod.Get, "/hub/items" + q, null, ct).ConfigureAwait(false);
    var items = J.Objs(J.Arr(o, "items")).Select(x => HubItem(x, names)).ToList();
    var more = J.Bool(o, "more");
    // Without a server cursor, the last item's date becomes the next "before" value. An empty page
    // gives null, which also turns more off.
    var next = J.LongN(o, "next") ?? items.LastOrDefault()?.Date;
    return new MailPage(items, more && next != null, next, 1, -1);
  }

  public async Task<List<MailFolder>> FoldersAsync(string mailbox, CancellationToken ct = default) {
    var path = IsOwn(mailbox) ? "/folders" : "/hub/box/" + Enc(mailbox) + "/folders";
    return ParseFolders(J.Parse(await CallAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false)) as JsonArray);
  }

  internal static List<MailFolder> ParseFolders(JsonArray? a) =>
    J.Objs(a).Where(f => J.Bool(f, "subscribed", true) || J.Str(f, "path") == "INBOX")
     .Select(f => new MailFolder(J.Str(f, "path"), J.Str(f, "name", J.Str(f, "path")),
                                 J.StrN(f, "specialUse"), J.Int(f, "unseen"), J.Int(f, "total"),
                                 J.StrN(f, "parent"), J.Str(f, "delimiter", "/")))
     .Where(f => f.Path.Length > 0 && f.Path != "Snoozed")
     .OrderBy(f => MailFolder.Order(f.Special)).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();

  internal static MailItem SummaryItem(JsonObject o, string mailbox, string mailboxName, string folder) {
    var from = J.Objs(J.Arr(o, "from")).FirstOrDefault();
    var to = J.Objs(J.Arr(o, "to")).FirstOrDefault();
    var uid = J.Long(o, "uid");
    // In the owner's message list the "mailbox" field holds the folder path. The requested folder
    // is the fallback.
    var f = J.Str(o, "mailbox", folder);
    return new MailItem {
      Key = $"u{mailbox.ToLowerInvariant()}/{f}/{uid}",
      Uid = uid,
      Mailbox = mailbox.ToLowerInvariant(),
      MailboxName = mailboxName,
      Folder = f,
      FromName = J.Str(from, "name"),
      FromAddr = J.Str(from, "address"),
      ToText = to == null ? "" : J.Str(to, "name", J.Str(to, "address")),
      Subject = J.Str(o, "subject"),
      Preview = J.Str(o, "preview"),
      Date = J.DateMs(o, "date"),
      Seen = J.Bool(o, "seen"),
      Flagged = J.Bool(o, "flagged"),
      Answered = J.Bool(o, "answered"),
      Draft = J.Bool(o, "draft"),
      HasAttachments = J.Bool(o, "hasAttachments"),
      Size = J.Long(o, "size"),
    };
  }

  /// <summary>One page of a folder — Trash/Spam/Archive and helped mailboxes included.</summary>
  public async Task<MailPage> FolderPageAsync(string mailbox, string mailboxName, string folder,
                                              string? query = null, int page = 1, int limit = 50,
                                              bool unread = false, CancellationToken ct = default) {
    var q = new StringBuilder($"limit={limit}&page={page}");
    if (!string.IsNullOrWhiteSpace(query)) q.Append("&q=").Append(Enc(query!.Trim()));
    if (unread) q.Append("&unseen=1");
    var path = IsOwn(mailbox)
      ? $"/messages?mailbox={Enc(folder)}&{q}"
      : $"/hub/box/{Enc(mailbox)}/messages?folder={Enc(folder)}&{q}";
    var o = await JsonAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
    var items = J.Objs(J.Arr(o, "messages")).Select(x => SummaryItem(x, mailbox, mailboxName, folder)).ToList();
    var total = J.Int(o, "total", -1);
    // When a total is known, more = page*limit < total: total 120, limit 50 gives true on page 2
    // (100 < 120) and false on page 3 (150 < 120). Without a total, a full page is taken to mean
    // more.
    var more = total >= 0 ? page * limit < total : items.Count >= limit;
    return new MailPage(items, more && items.Count > 0, items.LastOrDefault()?.Date, page, total);
  }

  /// <summary>The server-computed preview snippets for a visible folder page of the owner's
  /// mailbox (at most 60 uids).</summary>
  public async Task<Dictionary<long, string>> PreviewsAsync(string folder, IReadOnlyList<long> uids,
                                                            CancellationToken ct = default) {
    var res = new Dictionary<long, string>();
    if (uids.Count == 0) return res;
    var arr = new JsonArray();
    // At most the first 60 uids are sent. Later ones simply get no preview.
    foreach (var u in uids.Take(60)) arr.Add(u);
    var body = await JsonAsync(HttpMethod.Post, "/previews",
      new JsonObject { ["mailbox"] = folder, ["uids"] = arr }, ct).ConfigureAwait(false);
    if (body is JsonObject o)
      foreach (var kv in o)
        if (long.TryParse(kv.Key, out var u) && kv.Value is JsonValue v
            && v.TryGetValue<string>(out var snip))
          res[u] = snip;
    return res;
  }

  /// <summary>The full message. <paramref name="markSeen"/> marks it READ on the server — open
  /// surfaces keep the default; background refreshes pass false.</summary>
  public async Task<FullMail> MessageAsync(MailItem m, bool remote = true, bool markSeen = true,
                                           CancellationToken ct = default) {
    // An empty value turns the option off, as in "remote=" and "markSeen=".
    var rq = remote ? "remote=1" : "remote=";
    var seen = markSeen ? "markSeen=1" : "markSeen=";
    var path = m.HubId != null
      ? $"/hub/items/{m.HubId}?{rq}&{seen}"
      : IsOwn(m.Mailbox)
        ? $"/message/{Enc(m.Folder)}/{m.Uid}?{rq}&{seen}"
        : $"/hub/box/{Enc(m.Mailbox)}/message?folder={Enc(m.Folder)}&uid={m.Uid}&{rq}&{seen}";
    var o = await JsonAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
    // An "error" field in a successful response is raised as a 404 carrying that code.
    if (J.StrN(o, "error") is {} err) throw new ApiException(404, err, o);
    var full = ParseFull(o as JsonObject ?? new JsonObject(), m);
    full.RemoteLoaded = remote;
    return full;
  }

  private static List<Address> Addrs(JsonArray? a)
    => J.Objs(a).Select(x => new Address(J.Str(x, "name"), J.Str(x, "address")))
       .Where(x => x.Email.Length > 0).ToList();

  internal static FullMail ParseFull(JsonObject o, MailItem from) {
    var m = from.Copy();
    // For hub items, empty or missing fields keep the values already in the list item.
    if (from.HubId != null) {
      var l = HubItem(o, null);
      m.FromName = l.FromName.Length > 0 ? l.FromName : m.FromName;
      m.FromAddr = l.FromAddr.Length > 0 ? l.FromAddr : m.FromAddr;
      m.Subject = J.StrN(o, "subject") ?? m.Subject;
      m.Seen = J.Bool(o, "seen", m.Seen);
      if (J.StrN(o, "toName") is {} tm) m.MailboxName = tm;
    } else {
      var f = J.Objs(J.Arr(o, "from")).FirstOrDefault();
      if (f != null) { m.FromName = J.Str(f, "name"); m.FromAddr = J.Str(f, "address", m.FromAddr); }
      m.Subject = J.StrN(o, "subject") ?? m.Subject;
      m.Seen = J.Bool(o, "seen", m.Seen);
      m.Flagged = J.Bool(o, "flagged", m.Flagged);
      m.Answered = J.Bool(o, "answered", m.Answered);
      if (J.DateMs(o, "date") is var d && d > 0) m.Date = d;
    }
    var h = J.Obj(o, "headers");
    // Inline parts are left out, so HasAttachments is only raised by real attachments.
    var atts = J.Objs(J.Arr(o, "attachments")).Where(a => !J.Bool(a, "inline"))
      .Select(a => new Attachment(J.Str(a, "id"), J.Str(a, "filename", "attachment"),
                                  J.Str(a, "contentType", "application/octet-stream"),
                                  J.Long(a, "size"), false))
      .ToList();
    if (atts.Count > 0) m.HasAttachments = true;
    // Values under "headers" win, and top-level fields are the fallback.
    var refs = J.Strings(J.Arr(h, "references"));
    if (refs.Count == 0) refs = J.Strings(J.Arr(o, "references"));
    var replyTo = Addrs(J.Arr(h, "replyTo"));
    if (replyTo.Count == 0) replyTo = Addrs(J.Arr(o, "replyTo"));
    var sender = Addrs(J.Arr(o, "from"));
    // Without a "from" array, the sender is rebuilt from the list item's known address.
    if (sender.Count == 0 && m.FromAddr.Length > 0) sender.Add(new Address(m.FromName, m.FromAddr));
    return new FullMail {
      Mail = m,
      Html = J.Str(o, "html"),
      Text = J.Str(o, "text"),
      From = sender,
      To = Addrs(J.Arr(o, "to")),
      Cc = Addrs(J.Arr(o, "cc")),
      ReplyTo = replyTo,
      MessageId = J.StrN(h, "messageId") ?? J.StrN(o, "messageId"),
      References = refs,
      Attachments = atts,
      HasRemoteImages = J.Bool(o, "hasRemoteImages"),
      Trackers = J.Strings(J.Arr(o, "trackers")),
      TooLarge = J.Bool(o, "tooLarge"),
      Warnings = J.Objs(J.Arr(J.Obj(o, "security"), "warnings"))
        .Select(w => J.Str(w, "text")).Where(t => t.Length > 0).ToList(),
      Newsletter = J.Bool(o, "newsletter"),
    };
  }

  public string AttachmentPath(MailItem m, Attachment a) =>
    m.HubId != null
      ? $"/hub/items/{m.HubId}/attachment/{Enc(a.Id)}?download=1"
      : IsOwn(m.Mailbox)
        ? $"/attachment/{Enc(m.Folder)}/{m.Uid}/{Enc(a.Id)}?download=1"
        : $"/hub/box/{Enc(m.Mailbox)}/attachment?folder={Enc(m.Folder)}&uid={m.Uid}&aid={Enc(a.Id)}&download=1";

  /// <summary>Fetch bytes for an absolute or API path; returns the bytes, the media type and
  /// the name from Content-Disposition (null when none).</summary>
  public async Task<(byte[] data, string mime, string? name)> DownloadAsync(string apiPathOrUrl,
                                                                            long maxBytes = 60L * 1024 * 1024,
                                                                            CancellationToken ct = default) {
    // A rejected path fails with 400 before any request is sent.
    var path = ToApiPath(apiPathOrUrl) ?? throw new ApiException(400, "download_failed");
    if (_session.Cookie == null) throw new ApiException(401, "unauthenticated");
    HttpResponseMessage r;
    try {
      // ResponseHeadersRead lets the size checks run before the whole body is buffered.
      r = await _http.SendAsync(Build(HttpMethod.Get, path, null, true),
                                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) {
      throw new ApiException(0, "network", inner: e);
    }
    using (r) {
      if (!r.IsSuccessStatusCode) {
        // Only a 401 ends the session here. The error body is not parsed, and AccessHeld is never
        // raised for downloads.
        if (r.StatusCode == HttpStatusCode.Unauthorized) SessionEnded?.Invoke();
        throw new ApiException((int)r.StatusCode, "download_failed");
      }
      // The declared length is checked first. The loop below still enforces the limit when the
      // length is missing or understated.
      if (r.Content.Headers.ContentLength is { } len && len > maxBytes)
        throw new ApiException(413, "too_large");
      using var stream = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
      using var ms = new MemoryStream();
      var buf = new byte[81920];
      int n;
      while ((n = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0) {
        ms.Write(buf, 0, n);
        // The limit is checked after each chunk, so memory peaks at about maxBytes plus one
        // 81920-byte buffer.
        if (ms.Length > maxBytes) throw new ApiException(413, "too_large");
      }
      var name = DispositionName(r.Content.Headers.ContentDisposition?.ToString());
      return (ms.ToArray(), r.Content.Headers.ContentType?.MediaType ?? "application/octet-stream", name);
    }
  }

  /// <summary>Normalise an absolute webmail URL or API path to the /app/api-relative form the
  /// client calls; null when it is not the webmail's API.</summary>
  public string? ToApiPath(string? pathOrUrl) {
    var p = pathOrUrl ?? "";
    if (p.StartsWith(Host + "/", StringComparison.OrdinalIgnoreCase)) p = p[Host.Length..];
    else if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
          || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
          || p.StartsWith("//")) return null;
    if (p.StartsWith("/app/api/", StringComparison.Ordinal)) p = p["/app/api".Length..];
    // The result must be rooted and contain no ".." or backslash, so a path cannot leave the API
    // base.
    if (!p.StartsWith("/", StringComparison.Ordinal) || p.Contains("..") || p.Contains('\\')) return null;
    return p;
  }

  /// <summary>filename=, including RFC 5987 filename*={charset}'{lang}'{value}.</summary>
  internal static string? DispositionName(string? h) {
    if (string.IsNullOrWhiteSpace(h)) return null;
    // The RFC 5987 form wins over a plain filename. For example, filename*=UTF-8''a%20b.pdf gives
    // "a b.pdf". If unescaping throws or the result is blank, the plain form is tried next.
    var star = Regex.Match(h, @"filename\*\s*=\s*([^']*)'[^']*'([^;]+)", RegexOptions.IgnoreCase);
    if (star.Success) {
      try {
        var v = Uri.UnescapeDataString(star.Groups[2].Value.Trim().Trim('"'));
        if (!string.IsNullOrWhiteSpace(v)) return v;
      } catch { /* fall through to plain */ }
    }
    var m = Regex.Match(h, @"filename\s*=\s*(""([^""]*)""|[^;]+)", RegexOptions.IgnoreCase);
    if (!m.Success) return null;
    // The quoted value is preferred. A value that is empty after trimming gives null.
    var raw = (m.Groups[2].Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : m.Groups[1].Value).Trim().Trim('"').Trim();
    return raw.Length > 0 ? raw : null;
  }

  // -- Actions ------------------------------------------------------------------

  internal static readonly HashSet<string> ActActions = new() { "seen", "unseen", "archive", "delete", "move" };

  /// <summary>
  /// These actions go to a per-message act endpoint for hub items and for helped mailboxes.
  /// Everything else is batched by mailbox and folder below.
  /// </summary>
  internal bool UsesAct(MailItem m, string action) =>
    ActActions.Contains(action) && m.Uid != null && (m.HubId != null || !IsOwn(m.Mailbox));

  public async Task ActAsync(IReadOnlyList<MailItem> list, string action, string? target = null,
                             CancellationToken ct = default) {
    // Items without a uid are skipped silently, in both the per-item and the batched path.
    var usable = list.Where(m => m.Uid != null).ToList();
    foreach (var m in usable.Where(m => UsesAct(m, action))) {
      var body = new JsonObject();
      if (m.HubId == null) { body["folder"] = m.Folder; body["uid"] = m.Uid; }
      body["action"] = action;
      if (target != null) body["target"] = target;
      var path = m.HubId != null ? $"/hub/items/{m.HubId}/act" : "/hub/box/" + Enc(m.Mailbox) + "/act";
      await CallAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
    }
    foreach (var group in usable.Where(m => !UsesAct(m, action))
      .GroupBy(m => (mailbox: m.Mailbox.ToLowerInvariant(), m.Folder, own: IsOwn(m.Mailbox) && m.HubId == null))) {
      var uids = new JsonArray();
      foreach (var m in group) uids.Add(m.Uid);
      var body = group.Key.own
        ? new JsonObject { ["mailbox"] = group.Key.Folder }
        : new JsonObject { ["folder"] = group.Key.Folder };
      body["uids"] = uids;
      body["action"] = action;
      if (target != null) body["target"] = target;
      var path = group.Key.own ? "/messages/action" : "/hub/box/" + Enc(group.Key.mailbox) + "/action";
      await CallAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
    }
  }

  public async Task SnoozeAsync(IReadOnlyList<MailItem> list, DateTimeOffset until, CancellationToken ct = default) {
    long ms = until.ToUnixTimeMilliseconds();
    foreach (var group in list.Where(m => m.Uid != null)
      .GroupBy(m => (mailbox: m.Mailbox.ToLowerInvariant(), m.Folder, own: IsOwn(m.Mailbox) && m.HubId == null))) {
      var uids = new JsonArray();
      foreach (var m in group) uids.Add(m.Uid);
      if (group.Key.own) {
        // Both wake times are Unix milliseconds. The owner endpoint names the field "wakeAt" and
        // the hub endpoint names it "until".
        await CallAsync(HttpMethod.Post, "/snooze",
          new JsonObject { ["mailbox"] = group.Key.Folder, ["uids"] = uids, ["wakeAt"] = ms }, ct)
          .ConfigureAwait(false);
      } else {
        await CallAsync(HttpMethod.Post, "/hub/box/" + Enc(group.Key.mailbox) + "/snooze",
          new JsonObject { ["folder"] = group.Key.Folder, ["uids"] = uids, ["until"] = ms }, ct)
          .ConfigureAwait(false);
      }
    }
  }

  // -- Send -----------------------------------------------------------------------

  private static JsonArray Arr(IEnumerable<string> l) { var a = new JsonArray(); foreach (var s in l) a.Add(s); return a; }

  private static JsonArray Files(IEnumerable<OutFile> files) {
    var a = new JsonArray();
    foreach (var f in files)
      a.Add(new JsonObject {
        ["filename"] = f.Name, ["contentType"] = f.ContentType,
        ["contentBase64"] = Convert.ToBase64String(f.Data),
      });
    return a;
  }

  internal static SendResult ParseSend(JsonNode? o, string from) =>
    new(J.Str(o, "status", "sent"), J.LongN(o, "id"), J.LongN(o, "sendAt"), J.Str(o, "from", from));

  private async Task<SendResult> SendOwnAsync(JsonObject body, bool dlpAck, CancellationToken ct) {
    body["undoSeconds"] = 0;                     // the app does its own undo countdown
    if (dlpAck) body["dlpAck"] = true;
    var result = ParseSend(await JsonAsync(HttpMethod.Post, "/send", body, ct).ConfigureAwait(false), Account ?? "");
    // A queued send is pushed out at once with /send/now and reported as "sent". If that call
    // fails, its exception propagates even though the message is queued.
    if (result.Status == "queued" && result.Id != null) {
      await CallAsync(HttpMethod.Post, "/send/now", new JsonObject { ["id"] = result.Id }, ct).ConfigureAwait(false);
      return result with { Status = "sent" };
    }
    return result;
  }

  public async Task<SendResult> SendNewAsync(string from, IReadOnlyList<string> to, IReadOnlyList<string> cc,
                                             IReadOnlyList<string> bcc, string subject, string html,
                                             IReadOnlyList<OutFile> files,
                                             bool dlpAck = false, CancellationToken ct = default) {
    var body = new JsonObject {
      ["to"] = Arr(to), ["cc"] = Arr(cc), ["bcc"] = Arr(bcc), ["subject"] = subject, ["html"] = html,
      ["attachments"] = Files(files),
    };
    // Only the own account goes through SendOwnAsync and its /send/now step. A helped mailbox
    // returns the server's status as given.
    if (IsOwn(from)) return await SendOwnAsync(body, dlpAck, ct).ConfigureAwait(false);
    body["undoSeconds"] = 0;
    if (dlpAck) body["dlpAck"] = true;
    return ParseSend(await JsonAsync(HttpMethod.Post, "/hub/box/" + Enc(from) + "/send", body, ct).ConfigureAwait(false), from);
  }

  public async Task<SendResult> ReplyAsync(FullMail m, bool all, IReadOnlyList<string> to, IReadOnlyList<string> cc,
                                           IReadOnlyList<string> bcc, string subject, string html,
                                           IReadOnlyList<OutFile> files,
                                           bool dlpAck = false, CancellationToken ct = default) {
    var mail = m.Mail;
    if (mail.HubId != null || !IsOwn(mail.Mailbox)) {
      var body = new JsonObject {
        ["html"] = html, ["replyAll"] = all,
        ["to"] = Arr(to), ["cc"] = Arr(cc), ["subject"] = subject, ["attachments"] = Files(files),
        ["undoSeconds"] = 0,
      };
      if (dlpAck) body["dlpAck"] = true;
      string path;
      if (mail.HubId != null) {
        path = $"/hub/items/{mail.HubId}/reply";
      } else {
        path = "/hub/box/" + Enc(mail.Mailbox) + "/reply";
        body["folder"] = mail.Folder; body["uid"] = mail.Uid;
      }
      return ParseSend(await JsonAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false), mail.Mailbox);
    }
    // The references chain is the original's references followed by its own Message-ID.
    var refs = new JsonArray(); foreach (var r in m.References) refs.Add(r);
    if (m.MessageId != null) refs.Add(m.MessageId);
    var own = new JsonObject {
      ["to"] = Arr(to), ["cc"] = Arr(cc), ["bcc"] = Arr(bcc), ["subject"] = subject,
      ["html"] = html + MailText.QuoteBlock(m, Host),
      ["replyMailbox"] = mail.Folder, ["replyUid"] = mail.Uid, ["replyMode"] = "reply",
      ["references"] = refs, ["attachments"] = Files(files),
    };
    if (m.MessageId != null) own["inReplyTo"] = m.MessageId;
    return await SendOwnAsync(own, dlpAck, ct).ConfigureAwait(false);
  }

  public async Task<SendResult> ForwardAsync(FullMail m, IReadOnlyList<string> to, IReadOnlyList<string> cc,
                                             IReadOnlyList<string> bcc, string subject, string html,
                                             IReadOnlyList<OutFile> files,
                                             bool dlpAck = false, CancellationToken ct = default) {
    var mail = m.Mail;
    if (IsOwn(mail.Mailbox) && mail.HubId == null) {
      var body = new JsonObject {
        ["to"] = Arr(to), ["cc"] = Arr(cc), ["bcc"] = Arr(bcc), ["subject"] = subject,
        ["html"] = html + MailText.ForwardBlock(m, Host),
        ["forwardAttachmentsFrom"] = new JsonObject { ["mailbox"] = mail.Folder, ["uid"] = mail.Uid },
        ["replyMailbox"] = mail.Folder, ["replyUid"] = mail.Uid, ["replyMode"] = "forward",
        ["attachments"] = Files(files),
      };
      return await SendOwnAsync(body, dlpAck, ct).ConfigureAwait(false);
    }
    var h = new JsonObject {
      ["folder"] = mail.Folder, ["uid"] = mail.Uid,
      ["to"] = Arr(to), ["cc"] = Arr(cc), ["subject"] = subject, ["html"] = html, ["attachments"] = Files(files),
      ["undoSeconds"] = 0,
    };
    if (dlpAck) h["dlpAck"] = true;
    return ParseSend(await JsonAsync(HttpMethod.Post, "/hub/box/" + Enc(mail.Mailbox) + "/forward", h, ct).ConfigureAwait(false), mail.Mailbox);
  }

  public async Task<List<Contact>> SuggestAsync(string q, CancellationToken ct = default) {
    var a = J.Parse(await CallAsync(HttpMethod.Get, "/contacts/suggest?q=" + Enc(q), null, ct).ConfigureAwait(false)) as JsonArray;
    return J.Objs(a).Select(x => new Contact(J.Str(x, "address"), J.Str(x, "name")))
      .Where(c => c.Email.Length > 0).ToList();
  }

  public async Task<Dictionary<string, Signature>> SignaturesAsync(CancellationToken ct = default) {
    var o = await JsonAsync(HttpMethod.Get, "/x/signatures", null, ct).ConfigureAwait(false);
    // Lookups ignore case, and a repeated mailbox keeps the last entry.
    var res = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
    foreach (var x in J.Objs(J.Arr(o, "items")))
      res[J.Str(x, "mailbox").ToLowerInvariant()] = new Signature(J.Str(x, "text"), J.Bool(x, "onReply"));
    return res;
  }

  public async Task<List<Delegation>> HelpingAsync(CancellationToken ct = default) {
    var o = await JsonAsync(HttpMethod.Get, "/delegates", null, ct).ConfigureAwait(false);
    return J.Objs(J.Arr(o, "helping"))
      .Select(x => new Delegation(J.Str(x, "email").ToLowerInvariant(), J.Str(x, "name"), J.Bool(x, "canSend", true)))
      .ToList();
  }
}
