using GalroDex.Core.Api;

namespace GalroDex.Tests;

public class MailApiTests
{
    [Fact]
    public async Task HubPagesFollowTheCursor()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var names = (await api.HubSummaryAsync()).Links.ToDictionary(l => l.Mailbox, l => l.Name);
        var first = await api.HubPageAsync([], names);
        Assert.True(first.More);
        // The second page starts from the first page's Next cursor, and it holds only mail older
        // than every item on the first page.
        var second = await api.HubPageAsync([], names, before: first.Next);
        Assert.False(second.More);
        Assert.All(second.Items, x => Assert.True(x.Date < first.Items.Min(y => y.Date)));
        var sales = await api.HubPageAsync(["sales@galrodex.test"], names);
        Assert.All(sales.Items, x => Assert.Equal("sales@galrodex.test", x.Mailbox));
    }

    [Fact]
    public async Task AMissingAttachmentIsWordedPlainly()
    {
        using var s = new StandIn();
        var api = await s.SignedInAsync();
        var plan = (await api.FolderPageAsync(StandIn.Owner, StandIn.Owner, "INBOX", "Quarterly plan")).Items.Single();
        var full = await api.MessageAsync(plan, remote: false);
        // Changing the attachment's Id to one the server doesn't have makes the download fail with
        // an ApiException.
        var gone = await Assert.ThrowsAsync<ApiException>(() => api.DownloadAsync(api.AttachmentPath(full.Mail, full.Attachments[1] with { Id = "9" })));
        Assert.Equal("Couldn't download that file. Try again.", Friendly.Message(gone));
    }
}
