using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using GalroDex.Core.Api;

namespace GalroDex.Core.Mail;

/// <summary>
/// Pure text handling for mail: the bodies, subjects and recipients of replies and forwards, quotes and signatures,
/// HTML as plain text, dates, sizes and file names. Kept apart from any dialog so each rule lives in one place.
/// </summary>
public static class MailText
{
    static readonly Regex AddrRe = new(@"^[^@\s<>,;""]+@[^@\s<>,;""]+\.[^@\s<>,;""]+$", RegexOptions.Compiled);

    /// <summary>
    /// "&amp;" is replaced first, so the ampersands that the later replacements add are not escaped
    /// again: "&lt;" becomes "&amp;lt;", not "&amp;amp;lt;". Single quotes pass through, so the
    /// result fits text and double-quoted attributes.
    /// </summary>
    public static string Esc(string s) => s
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// A plain-text body as the HTML it is sent as: blank lines are new paragraphs,
    /// single newlines are breaks, so a reply does not read as one long line.
    /// </summary>
    public static string ToHtml(string? text)
    {
        // CRLF is normalised before the split so "\r\n\r\n" counts as a blank line. The trim keeps
        // leading and trailing blank lines from producing empty paragraphs.
        var t = (text ?? "").Replace("\r\n", "\n").Trim();
        if (t.Length == 0) return "";
        var sb = new StringBuilder();
        // A run of two or more newlines is one break, so three newlines give no empty paragraph.
        // Example: "a\n\nb\nc" becomes "<p>a</p><p>b<br>c</p>".
        foreach (var p in Regex.Split(t, @"\n{2,}"))
            sb.Append("<p>").Append(Esc(p).Replace("\n", "<br>")).Append("</p>");
        return sb.ToString();
    }

    /// <remarks>
    /// Adds "Re: " unless the subject already starts with it.
    /// </remarks>
    public static string ReplySubject(string? subject) =>
        Regex.IsMatch((subject ?? "").Trim(), "^re:", RegexOptions.IgnoreCase) ? (subject ?? "").Trim() : "Re: " + (subject ?? "").Trim();

    /// <summary>
    /// "Fw:" and "Fwd:" in any case both count as already forwarded. The result is trimmed either
    /// way.
    /// </summary>
    public static string ForwardSubject(string? subject) =>
        Regex.IsMatch((subject ?? "").Trim(), @"^fwd?:", RegexOptions.IgnoreCase) ? (subject ?? "").Trim() : "Fwd: " + (subject ?? "").Trim();

    /// <remarks>
    /// A reply to one's own mail goes to its To; any other goes to its Reply-To, or to the sender when there is none.
    /// Reply-all adds the remaining To and Cc addresses, net of this mailbox.
    /// </remarks>
    public static (List<string> To, List<string> Cc) ReplyRecipients(FullMail m, string me, bool all)
    {
        var from = m.Mail.FromAddr;
        // Case-insensitive, so a sender address that differs from this mailbox only in case is
        // still one's own mail.
        var mine = Eq(from, me);
        var inTo = m.To.Select(a => a.Email).Where(a => a.Length > 0).ToList();
        var inRt = m.ReplyTo.Select(a => a.Email).Where(a => a.Length > 0).ToList();
        // The sender can be empty here; the next line drops empty entries and case-insensitive
        // duplicates.
        var lead = mine ? inTo : inRt.Count > 0 ? inRt : [from];
        var leadSet = lead.Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var cc = new List<string>();
        if (all)
        {
            // To comes first, then Cc, in their original order. Lead recipients are skipped, so on
            // one's own mail the To addresses are not repeated in Cc.
            foreach (var c in inTo.Concat(m.Cc.Select(x => x.Email)))
                if (c.Length > 0 && !Eq(c, me) && !leadSet.Any(t => Eq(t, c)) && !cc.Any(x => Eq(x, c))) cc.Add(c);
        }
        // An empty To is a send the server refuses, so promote the first Cc recipient instead.
        if (leadSet.Count == 0 && cc.Count > 0) { leadSet.Add(cc[0]); cc.RemoveAt(0); }
        return (leadSet, cc);
    }

    /// <summary>
    /// Links the app wrapped as <c>https://{host}/app/l?...&amp;u=...</c> back to their target, so a quote does not carry the wrapper.
    /// Only an http or https target is unwrapped; anything else keeps its wrapped link.
    /// </summary>
    public static string UnwrapSafeLinks(string html, string host)
    {
        // Only the host part of the URI is used, so any scheme, port or path in the host is
        // ignored and the wrapper always matches https. Escaped so its dots match literally.
        var h = Regex.Escape(new Uri(host).Host);
        // \1 makes the closing quote match the opening one.
        var re = new Regex(@"href\s*=\s*([""'])(https://" + h + @"/app/l\?[^""']*)\1", RegexOptions.IgnoreCase);
        return re.Replace(html, m =>
        {
            // Inside an attribute the query separators are written "&amp;", so they are decoded
            // before splitting on "&".
            var url = m.Groups[2].Value.Replace("&amp;", "&");
            var start = url.IndexOf('?') + 1;
            foreach (var kv in url[start..].Split('&'))
            {
                var eq = kv.IndexOf('=');
                // Only a parameter named exactly "u" (case-sensitive) counts. The first one with
                // an http or https target wins.
                if (eq <= 0 || kv[..eq] != "u") continue;
                // "+" is a form-encoded space, and UnescapeDataString leaves it alone, so it
                // becomes %20 first.
                var target = Uri.UnescapeDataString(kv[(eq + 1)..].Replace("+", "%20"));
                // The scheme is checked after unescaping, so the check sees the target as it will
                // be followed.
                if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return "href=\"" + target.Replace("&", "&amp;").Replace("\"", "&quot;") + "\"";
            }
            // With no usable target the whole attribute stays as it was.
            return m.Value;
        });
    }

    /// <summary>
    /// The original body as it goes into a quote: wrapped links unwrapped, images served from the app's own
    /// <c>/app/api/</c> path dropped, and an image that wears a <c>data:image/gif;base64</c> placeholder with its
    /// real source in <c>data-src</c> given that source back.
    /// </summary>
    public static string OriginalForQuote(string html, string host)
    {
        // Links are unwrapped first, then images whose src is under /app/api/ are removed, then
        // placeholders are swapped. The removal matches on src alone.
        return Regex.Replace(
            Regex.Replace(UnwrapSafeLinks(html ?? "", host), @"<img\b[^>]*\bsrc\s*=\s*([""'])/app/api/[^""']*\1[^>]*>", "", RegexOptions.IgnoreCase),
            @"<img\b[^>]*>",
            m =>
            {
                var tag = m.Value;
                var alt = Regex.Match(tag, @"\bdata-src\s*=\s*([""'])([^""']*)\1", RegexOptions.IgnoreCase);
                // Both conditions are needed. A data-src without a gif placeholder, or a
                // placeholder without a data-src, leaves the tag untouched.
                if (!alt.Success || !Regex.IsMatch(tag, @"\bsrc\s*=\s*([""'])data:image/gif;base64,", RegexOptions.IgnoreCase)) return tag;
                // alt.Index refers to the unchanged tag, so this removal has to be the first edit
                // made to it.
                tag = tag.Remove(alt.Index, alt.Length);
                // The lookbehind keeps names such as "data-src" from matching as src.
                return Regex.Replace(tag, @"(?<![-\w])src\s*=\s*([""'])data:image/gif;base64,[^""']*\1",
                    "src=\"" + alt.Groups[2].Value + "\"", RegexOptions.IgnoreCase);
            },
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Invariant culture keeps the attribution line in English whatever the UI culture. The time is
    /// this machine's local time.
    /// </summary>
    public static string WhenText(long ms)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return d.ToString("ddd, d MMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);
    }

    public static string QuoteBlock(FullMail m, string host)
    {
        // The display name is used only when it is not blank; otherwise the bare address is shown.
        var from = string.IsNullOrWhiteSpace(m.Mail.FromName) ? m.Mail.FromAddr : $"{m.Mail.FromName} <{m.Mail.FromAddr}>";
        // An HTML body is preferred. A text-only body is converted through ToHtml.
        var orig = string.IsNullOrWhiteSpace(m.Html) ? ToHtml(m.Text) : OriginalForQuote(m.Html, host);
        // Styles inline, so the quote keeps its look wherever the body is rendered.
        return $"<br><div class=\"gmail_quote\">On {Esc(WhenText(m.Mail.Date))}, {Esc(from)} wrote:" +
               $"<blockquote style=\"margin:0 0 0 .8ex;border-left:1px solid #ccc;padding-left:1ex\">{orig}</blockquote></div>";
    }

    public static string ForwardBlock(FullMail m, string host)
    {
        // The angle brackets are written as entities so they show as text rather than as a tag.
        var from = Esc(m.Mail.FromName) + " &lt;" + Esc(m.Mail.FromAddr) + "&gt;";
        // Only the To addresses are listed, without names.
        var to = Esc(string.Join(", ", m.To.Select(a => a.Email)));
        var head = $"<br><div>---------- Forwarded message ----------<br>From: {from}<br>Date: {Esc(WhenText(m.Mail.Date))}" +
                   $"<br>Subject: {Esc(m.Mail.Subject)}<br>To: {to}<br><br></div>";
        var orig = string.IsNullOrWhiteSpace(m.Html) ? ToHtml(m.Text) : OriginalForQuote(m.Html, host);
        return head + orig;
    }

    // The signature under the usual "-- " delimiter. Empty stays empty rather than turning into
    // a bare delimiter with nothing under it.
    public static string SignatureBlock(string? text)
    {
        var t = (text ?? "").Trim();
        // "&nbsp;" keeps the delimiter's trailing space, which HTML would otherwise collapse.
        return t.Length == 0 ? "" : "<div class=\"mo-signature\"><p>--&nbsp;</p>" + ToHtml(t) + "</div>";
    }

    /// <summary>
    /// A plain-text compose body: the initial text, a blank line, then the signature under "-- " when there is one,
    /// with Windows line endings.
    /// </summary>
    public static string PlainComposeStart(string? initialText, string signature)
    {
        // Line endings are normalised first, so the final conversion does not turn an existing
        // "\r\n" into "\r\r\n".
        var head = (initialText ?? "").Replace("\r\n", "\n").TrimEnd();
        var sig = (signature ?? "").Replace("\r\n", "\n").Trim();
        var text = head + "\n\n";
        if (sig.Length > 0) text += "\n-- \n" + sig + "\n";
        // Example: ("Hi", "Bob") gives "Hi\r\n\r\n\r\n-- \r\nBob\r\n". An empty signature gives
        // just "Hi\r\n\r\n".
        return text.Replace("\n", "\r\n");
    }

    /// <summary>
    /// A comma-separated header value as its independent addresses, keeping <c>"Last, First" &lt;a@b&gt;</c> whole.
    /// A quoted comma stays in the field, and a comma inside <c>&lt;...&gt;</c> too: both are one address to RFC 5322.
    /// </summary>
    public static List<string> SplitAddresses(string? s)
    {
        var outList = new List<string>();
        if (string.IsNullOrWhiteSpace(s)) return outList;
        var sb = new StringBuilder();
        void Flush() { var t = sb.ToString().Trim(); if (t.Length > 0) outList.Add(t); sb.Clear(); }
        var q = false; var lt = false;
        foreach (var c in s)
        {
            // A quote toggles the state but is still kept in the field text.
            if (c == '"') q = !q;
            else if (c == '<') lt = true;
            else if (c == '>') lt = false;
            // Commas, semicolons and line breaks all separate addresses, but only outside quotes
            // and angle brackets.
            if ((c == ',' || c == ';' || c == '\n' || c == '\r') && !q && !lt) { Flush(); continue; }
            sb.Append(c);
        }
        Flush();
        // ...and space, for addresses separated by spaces alone: a space splits only between things that
        // each parse as an address on their own, and never inside a field with a display-name.
        var expanded = new List<string>();
        foreach (var a in outList)
            if (!a.Contains('<') && a.Contains(' ') && a.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(p => AddrRe.IsMatch(p)))
                expanded.AddRange(a.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            else expanded.Add(a);
        return expanded;
    }

    /// <summary>The address inside <c>"Name" &lt;a@b&gt;</c>, or the whole token when there is none.</summary>
    public static string BareAddress(string? s)
    {
        var m = Regex.Match(s ?? "", "<([^>]+)>");
        return (m.Success ? m.Groups[1].Value : s ?? "").Trim().Trim('"');
    }

    public static bool IsAddress(string? s) => AddrRe.IsMatch(BareAddress(s));

    /// <summary>
    /// An HTML body as plain text, by regex alone: head, style, script and comments dropped, block ends turned into
    /// line breaks, list items into dashes, entities decoded and whitespace folded.
    /// </summary>
    public static string HtmlToText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var t = html;
        // Head and its contents go WHOLE before anything else: a title element is text, so keeping its tags would
        // render its text between the subject and the body, and styles and scripts are code with no text at all.
        t = Regex.Replace(t, @"<(head|style|script|title)\b[\s\S]*?</\1\s*>", " ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<!--[\s\S]*?-->", " "); // comments can hold anything, code included, so after the above.
        // Block boundaries break lines too, else a newsletter with no <br> at all is one paragraph-dense line.
        t = Regex.Replace(t, @"<\s*br\s*/?>", "\n", RegexOptions.IgnoreCase);
        // Only closing block tags break lines. Opening tags are removed below without adding one.
        t = Regex.Replace(t, @"</\s*(p|div|tr|h[1-6]|blockquote|table|ul|ol)\s*>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<li\b[^>]*>", "\n- ", RegexOptions.IgnoreCase);
        // Runs after the replacements that produce line breaks, then removes every remaining tag.
        t = Regex.Replace(t, @"<[^>]+>", "");
        // Decoding comes after tag stripping, so an encoded "&lt;b&gt;" survives as literal text
        // rather than being taken as a tag.
        t = WebUtility.HtmlDecode(t);
        // Non-breaking spaces fold together with the plain ones.
        t = Regex.Replace(t, @"[ \t \u00A0]+", " ");
        // Drops spaces at the start and end of each line.
        t = Regex.Replace(t, @" *\n *", "\n");
        // At most one blank line in a row.
        t = Regex.Replace(t, @"\n{3,}", "\n\n");
        return t.Trim();
    }

    /// <summary>
    /// When a mail arrived, as a list shows it: the time today, "Yesterday", the weekday within the last six days,
    /// then day and month, with the year when it is not this one. Compared by local date, never by elapsed time.
    /// </summary>
    public static string ShortDate(long ms, DateTimeOffset? now = null)
    {
        // Zero or negative means no date, and shows as nothing.
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        var n = (now ?? DateTimeOffset.Now).ToLocalTime();
        var c = CultureInfo.CurrentCulture;
        if (d.Date == n.Date) return Time(d, c);
        if (d.Date == n.Date.AddDays(-1)) return "Yesterday";
        // If today is the 10th, the 9th is "Yesterday" and the 5th to the 8th show weekday names.
        // The 4th falls through to day and month.
        if (d.Date > n.Date.AddDays(-6)) return d.ToString("dddd", c); // strictly within six days
        if (d.Year == n.Year) return d.ToString("d MMM", c);
        return d.ToString("d MMM yyyy", c);
    }

    // Cultures that write narrow or ordinary no-break spaces in their times get plain spaces,
    // so the same time reads as the same text everywhere.
    /// <summary>
    /// An instant's time of day in the culture's short time pattern ("7:25 PM", or 24-hour where the culture is).
    /// </summary>
    public static string Time(DateTimeOffset d, CultureInfo? c = null) =>
        d.ToString("t", c ?? CultureInfo.CurrentCulture)
            .Replace('\u202F', ' ').Replace('\u00A0', ' ');

    /// <summary>
    /// An instant as weekday, day, month, year and local time -- <c>ddd d MMM yyyy, t</c>.
    /// </summary>
    public static string LongWhen(long ms, CultureInfo? c = null)
    {
        if (ms <= 0) return "";
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return d.ToString("ddd d MMM yyyy", c ?? CultureInfo.CurrentCulture) + ", " + Time(d, c);
    }

    /// <summary>A snooze time: the weekday with day and month when <paramref name="withDate"/>, else the weekday alone, then the time.</summary>
    public static string SnoozeWhen(DateTime local, bool withDate, CultureInfo? c = null) =>
        local.ToString(withDate ? "ddd d MMM" : "ddd", c ?? CultureInfo.CurrentCulture) + (withDate ? ", " : " ")
        + Time(new DateTimeOffset(local), c);

    /// <summary>
    /// 1023 gives "1023 B", 1600 gives "2 KB", and 1048576 gives "1.0 MB". The decimal separator
    /// follows the current culture.
    /// </summary>
    public static string Size(long bytes) =>
        bytes < 1024 ? $"{bytes} B" : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} KB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";

    // Every character a file system reserves is replaced here rather than discovered as a failed write,
    // and the name is capped at 150 characters.
    public static string SafeFileName(string? n, string fallback)
    {
        // "a/b:c.txt" becomes "a_b_c.txt". Dots are stripped from both ends after the whitespace
        // trim.
        var v = Regex.Replace(n ?? "", @"[\\/:*?""<>|\u0000-\u001f]", "_").Trim().Trim('.');
        // The cut can fall inside the extension or remove it.
        if (v.Length > 150) v = v[..150];
        // Windows refuses a bare device name whatever its extension, so such a name gets a prefix.
        var stem = Path.GetFileNameWithoutExtension(v).ToUpperInvariant();
        // "con.txt" becomes "_con.txt". The check looks at the stem only, in upper case.
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(stem, @"^(COM|LPT)[0-9]$")) v = "_" + v;
        // Used when nothing remains, for example for "..." or an empty name.
        return string.IsNullOrWhiteSpace(v) ? fallback : v;
    }

    internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
