using GalroDex.Core.Api;
using GalroDex.Core.Store;
using GalroDex.Core.Util;

namespace GalroDex.Tests;

public class MailApiTests
{
    const string Owner = StandIn.Owner;

    static async Task<MailItem> InboxItem(MailApi api, string subject) =>
        (await api.FolderPageAsync(Owner, Owner, "INBOX", subject)).Items.Single(x => x.Subject == subject);

    [Fact]
    public async Task FoldersComeInOrderWithNestingAndCounts()
    {
        using var s = new StandIn();
        var folders = await (await s.SignedInAsync()).FoldersAsync(Owner);
        Assert.Equal(["INBOX", "Drafts", "Sent", "Archive", "Junk", "Trash", "Projects", "Projects/2026"], folders.Select(f => f.Path));
        Assert.Equal(1, folders.Last().Depth);
        Assert.Equal(3, folders[0].Unseen);
        Assert.Equal("Spam", folders[4].Label);
    }

    [Fact]
    public async Task FolderPagesRunOutAndPreviewsFillIn()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var first = await api.FolderPageAsync(Owner, "Ana", "INBOX");
        Assert.Equal(50, first.Items.Count);
        Assert.True(first.More);
        var second = await api.FolderPageAsync(Owner, "Ana", "INBOX", page: 2);
        Assert.Equal(first.Total - 50, second.Items.Count);
        Assert.False(second.More);
        Assert.Empty(first.Items.Select(x => x.Key).Intersect(second.Items.Select(x => x.Key)));
        var previews = await api.PreviewsAsync("INBOX", [first.Items[0].Uid!.Value]);
        Assert.StartsWith("Hi Ana,", previews[first.Items[0].Uid!.Value]);
        var found = await api.FolderPageAsync(Owner, "Ana", "INBOX", "warehouse");
        Assert.Equal(55, found.Total);
    }

    [Fact]
    public async Task HubPagesFollowTheCursor()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var hub = await api.HubSummaryAsync();
        Assert.True(hub.Enabled);
        Assert.Equal(5, hub.UnreadTotal);
        var names = hub.Links.ToDictionary(l => l.Mailbox, l => l.Name);
        var first = await api.HubPageAsync([], names);
        Assert.True(first.More);
        var second = await api.HubPageAsync([], names, before: first.Next);
        Assert.False(second.More);
        Assert.All(second.Items, x => Assert.True(x.Date < first.Items.Min(y => y.Date)));
        Assert.Contains(first.Items, x => x.Mailbox == "sales@galrodex.test" && x.MailboxName == "Sales");
        var sales = await api.HubPageAsync(["sales@galrodex.test"], names);
        Assert.All(sales.Items, x => Assert.Equal("sales@galrodex.test", x.Mailbox));
    }

    [Fact]
    public async Task AFullMessageCarriesItsPartsAndItsWarnings()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = await api.MessageAsync(await InboxItem(api, "Quarterly plan"), remote: false);
        Assert.Equal(["plan.txt", "setup.exe"], plan.Attachments.Select(a => a.Name));
        Assert.Equal("omar@northwind.test", plan.Cc.Single().Email);
        Assert.True(plan.Mail.Seen);
        var offers = await InboxItem(api, "Spring offers");
        var blocked = await api.MessageAsync(offers, remote: false, markSeen: false);
        Assert.True(blocked.HasRemoteImages);
        Assert.False(blocked.RemoteLoaded);
        Assert.Equal(["track.northwind.test"], blocked.Trackers);
        Assert.DoesNotContain("<img src=\"http://images", blocked.Html);
        Assert.False((await InboxItem(api, "Spring offers")).Seen);
        Assert.Contains("<img src=\"http://images", (await api.MessageAsync(offers)).Html);
        var bank = await api.MessageAsync(await InboxItem(api, "Verify your account"), remote: false);
        Assert.Contains("your bank didn't send it", bank.Warnings.Single());
    }

    [Fact]
    public async Task ActionsChangeTheMailbox()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = await InboxItem(api, "Quarterly plan");
        await api.ActAsync([plan], "archive");
        Assert.Equal(2, (await api.FolderPageAsync(Owner, "Ana", "Archive")).Total);
        var junk = (await api.FolderPageAsync(Owner, "Ana", "Junk")).Items.Single();
        await api.ActAsync([junk], "notjunk");
        Assert.Contains((await api.FolderPageAsync(Owner, "Ana", "INBOX", "cruise")).Items, x => x.Subject == "You won a cruise");
        var trash = (await api.FolderPageAsync(Owner, "Ana", "Trash")).Items.Single();
        await api.ActAsync([trash], "delete");
        Assert.Equal(0, (await api.FolderPageAsync(Owner, "Ana", "Trash")).Total);
        Assert.DoesNotContain(s.Store.Messages, m => m.Subject == "Lunch?");

        // A helped mailbox that can't send is read only: read state still changes, the rest is refused.
        var names = new Dictionary<string, string>();
        var dana = (await api.HubPageAsync(["dana@galrodex.test"], names)).Items.Single();
        await api.ActAsync([dana], "seen");
        Assert.True(s.Store.Messages.Single(m => m.Subject == "Board meeting").Seen);
        var e = await Assert.ThrowsAsync<ApiException>(() => api.ActAsync([dana], "archive"));
        Assert.Equal("You can only read this mailbox.", Friendly.Message(e));
    }

    [Fact]
    public async Task SnoozeTakesMailAwayUntilItsTime()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = await InboxItem(api, "Quarterly plan");
        var past = await Assert.ThrowsAsync<ApiException>(() => api.SnoozeAsync([plan], DateTimeOffset.Now.AddMinutes(-5)));
        Assert.Equal("Pick a time in the future.", Friendly.Message(past));
        await api.SnoozeAsync([plan], DateTimeOffset.Now.AddDays(1));
        Assert.Equal(0, (await api.FolderPageAsync(Owner, "Ana", "INBOX", "Quarterly plan")).Total);
        s.Store.Messages.Single(m => m.Subject == "Quarterly plan").WakeAt = 1;
        Assert.False((await InboxItem(api, "Quarterly plan")).Seen);
    }

    [Fact]
    public async Task ASendWithASensitiveNumberGoesOnlyWhenAcknowledged()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        Task<SendResult> Send(bool ack) => api.SendNewAsync(Owner, ["lena@northwind.test"], [], [], "Payroll",
            "<p>My SSN is 123-45-6789</p>", [new OutFile("a.txt", "text/plain", [65])], ack);
        var e = await Assert.ThrowsAsync<ApiException>(() => Send(false));
        Assert.True(e.IsDlp);
        Assert.Equal("This has sensitive information (a Social Security number).", Friendly.Message(e));
        Assert.Equal("sent", (await Send(true)).Status);
        var sent = (await api.FolderPageAsync(Owner, "Ana", "Sent", "Payroll")).Items.Single();
        Assert.True(sent.HasAttachments);
    }

    [Fact]
    public async Task RepliesAndForwardsCarryTheOriginal()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = await api.MessageAsync(await InboxItem(api, "Quarterly plan"), remote: false);
        await api.ReplyAsync(plan, false, ["lena@northwind.test"], [], [], "Re: Quarterly plan", "<p>Thanks</p>", []);
        Assert.True((await InboxItem(api, "Quarterly plan")).Answered);
        Assert.Contains("gmail_quote", s.Store.Messages.Single(m => m.Subject == "Re: Quarterly plan").Html);
        await api.ForwardAsync(plan, ["omar@northwind.test"], [], [], "Fwd: Quarterly plan", "<p>FYI</p>", []);
        Assert.Equal(2, s.Store.Messages.Single(m => m.Subject == "Fwd: Quarterly plan").Atts.Count);

        // A linked mailbox's reply goes through the hub, which adds the quote itself.
        var hub = await api.HubSummaryAsync();
        var order = (await api.HubPageAsync(["sales@galrodex.test"], hub.Links.ToDictionary(l => l.Mailbox, l => l.Name), "1042")).Items.Single();
        var full = await api.MessageAsync(order, remote: false);
        var r = await api.ReplyAsync(full, false, ["kim@contoso.test"], [], [], "Re: Order 1042", "<p>Attached.</p>", []);
        Assert.Equal("sales@galrodex.test", r.From);
        var reply = s.Store.Messages.Single(m => m.Subject == "Re: Order 1042");
        Assert.Equal("Sent", reply.Folder);
        Assert.Contains("Please send the invoice", reply.Html);
    }

    [Fact]
    public async Task AttachmentsDownloadWithTheirNameAndType()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = await api.MessageAsync(await InboxItem(api, "Quarterly plan"), remote: false);
        var (data, mime, name) = await api.DownloadAsync(api.AttachmentPath(plan.Mail, plan.Attachments[1]));
        Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(data, 0, 2));
        Assert.Equal("application/x-msdownload", mime);
        Assert.Equal("setup.exe", name);
        var gone = await Assert.ThrowsAsync<ApiException>(() => api.DownloadAsync(api.AttachmentPath(plan.Mail, plan.Attachments[1] with { Id = "9" })));
        Assert.Equal("Couldn't download that file. Try again.", Friendly.Message(gone));
    }

    [Fact]
    public async Task TheWatcherAnnouncesNewMailOnce()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var watcher = new MailWatcher(api, new NullLog());
        var told = new List<MailItem>();
        watcher.NewMail += told.AddRange;
        await watcher.CheckOnceAsync();
        Assert.Empty(told);
        await api.SendNewAsync(Owner, [Owner], [], [], "Note to self", "<p>Milk</p>", []);
        await watcher.CheckOnceAsync();
        await watcher.CheckOnceAsync();
        Assert.Equal("Note to self", told.Single().Subject);
    }
}
