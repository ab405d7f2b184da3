/*
 * Unit tests for the rules the program keeps outside any window. They cover reply recipients and
 * subjects, address splitting, HTML and text conversion, list dates, file names, log scrubbing and
 * rolling, the mail cache on disk, error wording, API path checks and folder parsing. Tests that
 * touch disk work in a fresh temp folder and delete it in finally.
 */
using System.Text.Json.Nodes;
using GalroDex.Core.Api;
using GalroDex.Core.Mail;
using GalroDex.Core.Store;
using GalroDex.Core.Util;

namespace GalroDex.Tests;

public class RuleTests
{
    /// <summary>
    /// Builds a FullMail with empty display names, so only the addresses matter to the asserts.
    /// </summary>
    static FullMail Mail(string from, string[] to, string[] cc, string[]? replyTo = null) => new()
    {
        Mail = new MailItem { FromAddr = from },
        To = to.Select(a => new Address("", a)).ToList(),
        Cc = cc.Select(a => new Address("", a)).ToList(),
        ReplyTo = (replyTo ?? []).Select(a => new Address("", a)).ToList(),
    };

    [Fact]
    public void ReplyRecipients()
    {
        var other = Mail("lena@x.test", ["me@x.test", "omar@x.test"], ["Me@X.test", "kim@x.test"], ["list@x.test"]);
        Assert.Equal(("list@x.test", ""), Pair(MailText.ReplyRecipients(other, "me@x.test", false)));
        Assert.Equal(("list@x.test", "omar@x.test,kim@x.test"), Pair(MailText.ReplyRecipients(other, "me@x.test", true)));
        var mine = Mail("me@x.test", ["omar@x.test"], ["kim@x.test"]);
        // Replying to one's own mail goes back to its To addresses, not to oneself.
        Assert.Equal(("omar@x.test", ""), Pair(MailText.ReplyRecipients(mine, "me@x.test", false)));
        var noTo = Mail("me@x.test", [], ["kim@x.test", "raj@x.test"]);
        // With no To, the first Cc becomes To and the rest stay in Cc.
        Assert.Equal(("kim@x.test", "raj@x.test"), Pair(MailText.ReplyRecipients(noTo, "me@x.test", true)));
    }

    static (string, string) Pair((List<string> To, List<string> Cc) r) => (string.Join(",", r.To), string.Join(",", r.Cc));

    [Fact]
    public void Subjects()
    {
        // The subject is trimmed and "Re: " is put in front. An existing "RE:" is left as written,
        // and so is "Fw:" on a forward, but a reply subject still gets "Fwd: ".
        Assert.Equal("Re: Plan", MailText.ReplySubject(" Plan "));
        Assert.Equal("RE: Plan", MailText.ReplySubject("RE: Plan"));
        Assert.Equal("Fw: Plan", MailText.ForwardSubject("Fw: Plan"));
        Assert.Equal("Fwd: Re: Plan", MailText.ForwardSubject("Re: Plan"));
    }

    [Fact]
    public void AddressSplitting()
    {
        // Commas, semicolons and spaces all separate addresses, but a quoted name with a comma
        // stays whole with its angle-bracket address.
        Assert.Equal(["\"Park, Lena\" <lena@x.test>", "omar@x.test", "kim@x.test", "raj@x.test"],
            MailText.SplitAddresses("\"Park, Lena\" <lena@x.test>, omar@x.test; kim@x.test raj@x.test"));
        // A bare name with no address stays one entry.
        Assert.Equal(["Lena Park"], MailText.SplitAddresses("Lena Park"));
        Assert.True(MailText.IsAddress("Lena <lena@x.test>"));
        // "lena@x" is rejected, while a display name with an address in angle brackets is
        // accepted.
        Assert.False(MailText.IsAddress("lena@x"));
    }

    [Fact]
    public void HtmlToText()
    {
        // Head, title, style and HTML comments are dropped and entities are decoded, with &nbsp;
        // turned into a space. Each list item becomes a "- " line, and blocks are separated by a
        // blank line.
        Assert.Equal("Hi & bye\n\n- one\n- two\n\nend",
            MailText.HtmlToText("<html><head><title>T</title><style>p{}</style></head><p>Hi &amp;&nbsp;bye</p><ul><li>one<li>two</ul><!-- x --><br>end"));
        // A single CRLF becomes <br>, a blank line starts a new paragraph, and < and > are
        // escaped.
        Assert.Equal("<p>a<br>b</p><p>c &lt;d&gt;</p>", MailText.ToHtml("a\r\nb\r\n\r\nc <d>"));
    }

    [Fact]
    public void ListDatesGoByLocalDay()
    {
        // With now at 12 Dec 10:00, 7 Dec is five calendar days back and shows a weekday. 6 Dec at
        // 20:00 is under six days by the clock but six calendar days back, so it shows a date. The
        // expected strings use the current culture.
        var now = new DateTimeOffset(new DateTime(2026, 12, 12, 10, 0, 0, DateTimeKind.Local));
        long At(int day, int hour) => new DateTimeOffset(new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Local)).ToUnixTimeMilliseconds();
        Assert.Equal(new DateTime(2026, 12, 6).ToString("d MMM"), MailText.ShortDate(At(6, 20), now));
        Assert.Equal(new DateTime(2026, 12, 7).ToString("dddd"), MailText.ShortDate(At(7, 8), now));
    }

    [Fact]
    public void SafeFileNames()
    {
        // Each character not allowed in a file name becomes "_". The reserved device name CON gets
        // a leading "_", a 200-character name is cut to 150, and a name of only dots and spaces
        // falls back to the given default.
        Assert.Equal("a_b_c_.txt", MailText.SafeFileName("a/b:c?.txt", "f"));
        Assert.Equal("_con.txt", MailText.SafeFileName("con.txt", "f"));
        Assert.Equal(150, MailText.SafeFileName(new string('x', 200), "f").Length);
        Assert.Equal("f", MailText.SafeFileName(" .. ", "f"));
    }

    [Fact]
    public void TheLogIsScrubbedPrunedAndRolled()
    {
        // The query string becomes "...", the session cookie's value becomes ***, and an email's
        // local part becomes ***.
        Assert.Equal("GET /messages?... officially_session=***; ***@galrodex.test",
            FileLog.Scrub("GET /messages?mailbox=INBOX&q=lena officially_session=abc123; ana.ruiz@galrodex.test"));
        var dir = Path.Combine(Path.GetTempPath(), "gdx-log-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            string Day(int ago) => Path.Combine(dir, DateTime.Now.AddDays(-ago).ToString("yyyy-MM-dd") + ".log");
            // Logs dated 15 and 13 days back, with matching write times, put the pruning cutoff
            // between the two.
            foreach (var ago in new[] { 15, 13 })
            {
                File.WriteAllText(Day(ago), "old");
                File.SetLastWriteTimeUtc(Day(ago), DateTime.UtcNow.AddDays(-ago));
            }
            // Today's log is already at MaxBytes, so the next line rolls into a new file, which
            // the assert finds as ".2.log".
            using (var full = File.Create(Day(0))) full.SetLength(FileLog.MaxBytes);
            new FileLog(dir).Warn("signed in as ana@galrodex.test");
            Assert.False(File.Exists(Day(15)));
            Assert.True(File.Exists(Day(13)));
            Assert.EndsWith("WARN  signed in as ***@galrodex.test", File.ReadAllText(Day(0).Replace(".log", ".2.log")).TrimEnd());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ASearchListNeverReachesDisk()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gdx-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            var cache = new MailCache(dir, new PlainProtector());
            // A list whose key holds a query is never written, so only the plain list has a file
            // and a new cache finds no search list.
            cache.SaveList("all|q=secret", [new MailItem { Key = "a" }]);
            cache.SaveList("all|", [new MailItem { Key = "b" }]);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "lists")));
            var next = new MailCache(dir, new PlainProtector());
            Assert.Null(next.List("all|q=secret"));
            Assert.Equal("b", next.List("all|")!.Single().Key);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ADeviceHoldSaysWhatTheServerSays()
    {
        // For a device_pending 403, the message the server sent is shown as it is.
        Assert.Equal("Your admin wants a word.", Friendly.Message(new ApiException(403, "device_pending", new JsonObject { ["message"] = "Your admin wants a word." })));
    }

    [Fact]
    public void OnlyTheWebmailsOwnPathsAreFetched()
    {
        var api = new MailApi(new HttpClient(), new MemorySession(), "t", host: "https://mail.test");
        // Paths on the configured host, or rooted at /app/api, come back with that prefix removed.
        // Another host, a protocol-relative URL or ".." return null.
        Assert.Equal("/attachment/INBOX/1/2", api.ToApiPath("https://mail.test/app/api/attachment/INBOX/1/2"));
        Assert.Equal("/x", api.ToApiPath("/app/api/x"));
        Assert.Null(api.ToApiPath("https://evil.test/app/api/x"));
        Assert.Null(api.ToApiPath("//evil.test/x"));
        Assert.Null(api.ToApiPath("/app/api/../../etc"));
        // The encoded filename* form wins over plain filename, and a disposition with no name
        // gives null.
        Assert.Equal("Ünïcode plan.pdf", MailApi.DispositionName("attachment; filename=\"plan.pdf\"; filename*=UTF-8''%C3%9Cn%C3%AFcode%20plan.pdf"));
        Assert.Equal("a b.txt", MailApi.DispositionName("attachment; filename=\"a b.txt\""));
        Assert.Null(MailApi.DispositionName("inline"));
    }

    [Fact]
    public void FoldersSkipHiddenOnesAndCountOnlyWhereUnreadMatters()
    {
        var folders = MailApi.ParseFolders(JsonNode.Parse("""
            [{"path":"Work/2026","unseen":2},{"path":"INBOX","specialUse":"\\Inbox","subscribed":false,"unseen":4},
             {"path":"Old","subscribed":false},{"path":"Snoozed"},{"path":"Trash","specialUse":"\\Trash","unseen":9}]
            """) as JsonArray);
        // Unsubscribed and hidden folders are left out, except INBOX, which is kept because of its
        // special use. Special folders come first, then the rest.
        Assert.Equal(["INBOX", "Trash", "Work/2026"], folders.Select(f => f.Path));
        // Trash doesn't show an unread count. Depth counts the "/" separators in the path.
        Assert.Equal([true, false, true], folders.Select(f => f.ShowsUnread));
        Assert.Equal(1, folders[2].Depth);
    }

    [Fact]
    public void TheCacheKeepsReadStateEverywhereAndNoRemoteBodies()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gdx-cache-" + Guid.NewGuid().ToString("N"));
        try
        {
            var cache = new MailCache(dir, new PlainProtector());
            var m = new MailItem { Key = "u1", Uid = 1, Mailbox = "a@x.test", Folder = "INBOX" };
            cache.SaveList("inbox|", [m, new MailItem { Key = "u2" }]);
            cache.SaveList("all|", [m.Copy()]);
            // UpdateEverywhere changes the item in every cached list that holds it and writes
            // those lists to disk.
            cache.UpdateEverywhere(m, x => { x.Seen = true; return x; });
            Assert.True(new MailCache(dir, new PlainProtector()).List("all|")!.Single().Seen);
            var later = new MailCache(dir, new PlainProtector());
            later.List("inbox|");
            // A cache that loaded only "inbox|" still updates the "all|" list on disk.
            later.UpdateEverywhere(m, x => { x.Flagged = true; return x; });
            Assert.True(new MailCache(dir, new PlainProtector()).List("all|")!.Single().Flagged);
            // Returning null from the update removes the item from its lists.
            cache.UpdateEverywhere(m, _ => null);
            Assert.Equal(["u2"], cache.List("inbox|")!.Select(x => x.Key));

            // A body loaded with remote content isn't kept on disk, and a plain one is.
            cache.SaveBody(new FullMail { Mail = m, RemoteLoaded = true });
            Assert.Null(new MailCache(dir, new PlainProtector()).Body(m));
            cache.SaveBody(new FullMail { Mail = m, Text = "kept" });
            Assert.Equal("kept", new MailCache(dir, new PlainProtector()).Body(m)!.Text);
        }
        finally { Directory.Delete(dir, true); }
    }
}
