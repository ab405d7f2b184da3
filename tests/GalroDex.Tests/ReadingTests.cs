using GalroDex.App;
using GalroDex.App.Ui;
using GalroDex.Core.Api;
using GalroDex.Core.Store;

namespace GalroDex.Tests;

[Collection("windows")]
public class ReadingTests
{
    [Fact]
    public async Task AFolderIsListedAndChosenAgainAtTheNextStart()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        // Waits for the folder tree to load before clicking a subfolder.
        await Ui.Until(() => Desk.Find<Sidebar>(main).Scopes.Any(s => s.Title == "2026"));
        await Ui.Run(() => Desk.ClickRow(main, "2026"));
        await Ui.Until(() => Desk.List(main).Items.Select(m => m.Subject).SequenceEqual(["Kickoff"]));
        // The window title is the scope's name followed by " - GalroDex".
        Assert.Equal("2026 - GalroDex", await Ui.Get(() => main.Text));
        Assert.True(await Ui.Get(() => Desk.All<Label>(main).Any(l => l.Text == "1 unread  ·  ana@galrodex.test")));

        // After a restart the same scope is chosen again. Its key has the form "box|mailbox|folder
        // path".
        main = await desk.RestartAsync();
        await Ui.Until(() => Desk.List(main).Items.FirstOrDefault()?.Subject == "Kickoff");
        Assert.Equal("box|ana@galrodex.test|Projects/2026", await Ui.Get(() => Desk.Find<Sidebar>(main).SelectedKey));
    }

    [Fact]
    public async Task AllInboxesListsEveryMailboxAndHelpedOnesAreReadOnly()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Ui.Run(() => Desk.ClickRow(main, "All inboxes"));
        // All inboxes mixes mail from three mailboxes.
        await Ui.Until(() => Desk.List(main).Items.Select(m => m.MailboxName).Distinct().Count() == 3);

        // Marks the mail unread on the server so the test can see that opening it through Sales
        // writes Seen back.
        lock (desk.Stand.Store.Lock) desk.Stand.Store.Messages.Single(m => m.Subject == "Order 900").Seen = false;
        await Ui.Run(() => Desk.ClickRow(main, "Sales"));
        await Ui.Until(() => Desk.Find<Sidebar>(main).Scopes.Any(s => s is FolderScope { Mailbox: "sales@galrodex.test" }));
        await Ui.Run(() => Desk.ClickRow(main, "Archive", s => s is FolderScope { Mailbox: "sales@galrodex.test" }));
        await Ui.Until(() => Desk.List(main).Items.Select(m => m.Subject).SequenceEqual(["Order 900"]));
        await Desk.Choose(main, "Order 900");
        await Ui.Until(() => { lock (desk.Stand.Store.Lock) return desk.Stand.Store.Messages.Single(m => m.Subject == "Order 900").Seen; });

        await Ui.Run(() => Desk.ClickRow(main, "All inboxes"));
        await Ui.Until(() => Desk.List(main).Items.Any(m => m.Subject == "Board meeting"));
        await Desk.Choose(main, "Board meeting");
        await Ui.Run(() =>
        {
            var reader = Desk.Find<ReaderPane>(main);
            // A helped mailbox seen through All inboxes is read-only: only "Mark unread" stays
            // visible.
            Assert.All(new[] { "Reply", "Archive", "Delete", "Move", "Flag" }, t => Assert.False(Desk.Button(reader, t).Visible));
            Assert.True(Desk.Button(reader, "Mark unread").Visible);
        });
    }

    [Fact]
    public async Task TheListPagesSearchesAndShowsWhatWasSavedWhenOffline()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        // Scrolling to the end loads further pages until all 58 mails are listed with previews.
        await Ui.Run(() => Desk.List(main).ScrollTo(int.MaxValue));
        await Ui.Until(() => Desk.List(main).Items.Count == 58 && Desk.List(main).Items.All(m => m.Preview.Length > 0));
        // The list version is taken before the search, so the FillPreviewsAsync call further down
        // carries a stale version.
        var ver = await Ui.Get(() => Desk.Field<int>(main, "_listVersion"));

        await Ui.Run(() =>
        {
            var search = Desk.Box(main, "Search mail");
            search.Text = "warehouse";
            Desk.Key(search.Box, Keys.Enter);
        });
        // The search shows only its first page of 50 rows.
        await Ui.Until(() => Desk.List(main).Items.Count == 50 && Desk.List(main).Items.All(m => m.Subject.StartsWith("Weekly")));
        Assert.Equal("Search - GalroDex", await Ui.Get(() => main.Text));
        // Previews for the plain list that come back while the search is shown are not saved as the search's rows.
        var cache = await Ui.Get(() => Desk.Field<MailCache>(main, "_cache"));
        var scope = await Ui.Get(() => Desk.Field<MailScope>(main, "_scope"));
        // An empty query gives the cache key of the plain list.
        var key = await Ui.Get(() => (string)Desk.Call(main, "ListKey", scope, "")!);
        var plain = cache.List(key)!;
        plain.ForEach(m => m.Preview = "");
        await Ui.Run(() => Desk.CallAsync(main, "FillPreviewsAsync", scope, key, plain, ver));
        Assert.Contains(cache.List(key)!, m => m.Subject == "Quarterly plan");
        await Ui.Run(() => Desk.Key(Desk.Box(main, "Search mail").Box, Keys.Escape));
        await Ui.Until(() => Desk.List(main).Items.FirstOrDefault()?.Subject == "Quarterly plan"      // the first page again, loaded
                             && Desk.List(main).Items.Count == 50 && Desk.List(main).Items.All(m => m.Preview.Length > 0));

        // Disposing the server takes the app offline. The restart then shows the saved list.
        desk.Stand.Server.Dispose();
        main = await desk.RestartAsync();
        await Ui.Until(() => Desk.Shown(main, "You're offline") is not null);
        Assert.Equal("Quarterly plan", await Ui.Get(() => Desk.List(main).Items[0].Subject));
    }

    [Fact]
    public async Task ReadingShowsTheMailMarksItReadAndKeepsItForOffline()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        var reader = await Ui.Get(() => Desk.Find<ReaderPane>(main));
        await Ui.Until(() => Desk.All<Label>(main).Any(l => l.Text.StartsWith("3 unread")));

        await Desk.Choose(main, "Spring offers");
        await Ui.Until(() => Desk.Shown(reader, "Pictures from the internet") is not null);
        await Ui.Until(() => Desk.List(main).Items.Single(m => m.Subject == "Spring offers").Seen
                             && Desk.All<Label>(main).Any(l => l.Text.StartsWith("2 unread")));
        // Remote pictures load only on request, and the notice about them goes away once they do.
        await Ui.Run(() => Desk.Click(Desk.All<MoButton>(reader).First(b => b.Text == "Show images")));
        await Ui.Until(() => reader.Shown?.RemoteLoaded == true && Desk.Shown(reader, "Pictures") is null);

        await Desk.Choose(main, "Verify your account");
        // A mail claiming to be from a bank gets a warning. Its body shows as text, so the link is
        // not live.
        await Ui.Until(() => Desk.Shown(reader, "This email says it's from your bank") is not null);
        Assert.Contains("Sign in at the link", await Ui.Get(() => Desk.Find<HtmlView>(reader).Controls[0].Text));

        await Ui.Run(() => Desk.List(main).SelectAll());
        // Select all reaches the 50 loaded rows, and the reader shows them as a multi-selection.
        await Ui.Until(() => reader.Many.Count == 50);

        await Ui.Run(() => Desk.ClickRow(main, "Drafts"));
        await Ui.Until(() => Desk.List(main).Items.Count == 1);
        // Pressing Enter on a draft shows a note instead of opening it.
        await Ui.Run(() => { Desk.List(main).Select(Desk.List(main).Items[0].Key); Desk.Key(Desk.List(main), Keys.Enter); });
        await Ui.Until(() => Desk.Shown(main, "Drafts are shown here") is not null);

        // The body read earlier was saved, so it still opens when offline.
        desk.Stand.Server.Dispose();
        main = await desk.RestartAsync();
        await Ui.Run(() => Desk.ClickRow(main, "Inbox"));
        await Ui.Until(() => Desk.List(main).Items.Any(m => m.Subject == "Verify your account"));
        await Desk.Choose(main, "Verify your account");
    }

    [Fact]
    public async Task AttachmentsOpenFromATempFolderAndRiskyOnesAskFirst()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        var shown = await Task.Run(async () =>
        {
            await Ui.Until(() => Desk.Find<ReaderPane>(main).Shown?.Attachments.Count == 2);
            return await Ui.Get(() => Desk.Find<ReaderPane>(main).Shown!);
        });
        var temp = Path.Combine(Path.GetTempPath(), "GalroDex");
        // Files already in the temp folder are set aside, so the new file can be found as the
        // difference.
        var before = Directory.Exists(temp) ? Directory.GetFiles(temp, "*", SearchOption.AllDirectories) : [];

        await Ui.Run(() => Desk.CallAsync(main, "SaveAttachmentAsync", shown, shown.Attachments[0], true));
        var opened = Directory.GetFiles(temp, "plan.txt", SearchOption.AllDirectories).Except(before).Single();
        Assert.Equal("Q3 plan: ship the reader, then the tray.", File.ReadAllText(opened));

        // The risky type asks first; saying no leaves nothing behind.
        await Ui.Run(async () =>
        {
            // Cancel is queued before the call, so the risky-type prompt is declined.
            Dialogs.Answer(DialogResult.Cancel);
            await Desk.CallAsync(main, "SaveAttachmentAsync", shown, shown.Attachments[1], true);
        });
        Assert.Empty(Directory.GetFiles(temp, "setup.exe", SearchOption.AllDirectories).Except(before));
        Assert.Contains("is a program or script", Dialogs.LastText);

        // The chip shows name and size: the plan text is 40 characters, hence "40 B".
        var chip = await Ui.Get(() => Desk.Button(main, "plan.txt  (40 B)"));
        await Desk.Choose(main, "Spring offers");
        // A chip is disposed as soon as another mail is chosen.
        Assert.True(await Ui.Get(() => chip.IsDisposed));

        desk.Stand.Server.Dispose();
        // With the server gone, the save reports the lost connection instead of failing silently.
        await Ui.Run(() => Desk.CallAsync(main, "SaveAttachmentAsync", shown, shown.Attachments[0], true));
        Assert.NotNull(await Ui.Get(() => Desk.Shown(main, "No connection to GalroDex")));
    }
}
