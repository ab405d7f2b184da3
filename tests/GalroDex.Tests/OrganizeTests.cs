using GalroDex.App;
using GalroDex.App.Ui;
using GalroDex.Stubs.MailServer;

namespace GalroDex.Tests;

[Collection("windows")]
public class OrganizeTests
{
    static Msg Server(Desk desk, string subject)
    {
        lock (desk.Stand.Store.Lock) return desk.Stand.Store.Messages.Single(m => m.Subject == subject);
    }

    /// <summary>
    /// Clicks a reader-pane button found by its caption, on the UI thread.
    /// </summary>
    static Task Tool(MainForm main, string text) => Ui.Run(() => Desk.Click(Desk.Button(Desk.Find<ReaderPane>(main), text)));

    [Fact]
    public async Task ReadAndUnreadReachTheRowTheCountAndTheServer()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        // Opening the message marks it seen on the server, and the unread count drops from 3 to 2.
        await Ui.Until(() => Server(desk, "Quarterly plan").Seen && Desk.All<Label>(main).Any(l => l.Text.StartsWith("2 unread")));
        // Ctrl+U marks it unread again. The server, the count and the row's own state must all
        // follow.
        await Ui.Run(() => Desk.Press(main, Keys.Control | Keys.U));
        await Ui.Until(() => !Server(desk, "Quarterly plan").Seen && Desk.All<Label>(main).Any(l => l.Text.StartsWith("3 unread"))
                             && !Desk.List(main).Current!.Seen);
        await Tool(main, "Mark read");
        await Ui.Until(() => Server(desk, "Quarterly plan").Seen && Desk.List(main).Current!.Seen);
    }

    [Fact]
    public async Task FlagsReachTheServer()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Spring offers");
        await Ui.Run(() => Desk.Press(main, Keys.Insert));
        await Ui.Until(() => Server(desk, "Spring offers").Flagged && Desk.List(main).Current!.Flagged);
        await Tool(main, "Unflag");
        await Ui.Until(() => !Server(desk, "Spring offers").Flagged);
    }

    [Fact]
    public async Task ArchiveTakesTheMailAwayAndNotTwice()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        await Tool(main, "Archive");
        // After the archive, selection moves to the next row ("Spring offers") and the archived
        // row leaves the list.
        await Ui.Until(() => Server(desk, "Quarterly plan").Folder == "Archive" && Desk.Shown(main, "Archived.") is not null);
        Assert.Equal("Spring offers", await Ui.Get(() => Desk.List(main).Current?.Subject));
        Assert.DoesNotContain("Quarterly plan", await Ui.Get(() => Desk.List(main).Items.Select(m => m.Subject).ToList()));

        // Archiving from inside Archive is refused with a notice, and the row stays.
        await Ui.Run(() => Desk.ClickRow(main, "Archive"));
        await Desk.Choose(main, "Quarterly plan");
        await Tool(main, "Archive");
        await Ui.Until(() => Desk.Shown(main, "Already in Archive.") is not null);
        Assert.Contains("Quarterly plan", await Ui.Get(() => Desk.List(main).Items.Select(m => m.Subject).ToList()));
    }

    [Fact]
    public async Task DeleteGoesToTrashThenForGoodAndNotFromAHelpedMailbox()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        await Ui.Run(() => Desk.Press(main, Keys.Delete));
        await Ui.Until(() => Server(desk, "Quarterly plan").Folder == "Trash" && Desk.Shown(main, "Moved to Trash.") is not null);

        await Ui.Run(() => Desk.ClickRow(main, "Trash"));
        await Desk.Choose(main, "Quarterly plan");
        // The answer is queued before Delete so the confirm dialog gets OK. A delete from Trash is
        // for good.
        await Ui.Run(() => { Dialogs.Answer(DialogResult.OK); Desk.Press(main, Keys.Delete); });
        await Ui.Until(() => Desk.Shown(main, "Deleted.") is not null);
        Assert.Equal("Delete this email for good? It can't be brought back.", Dialogs.LastText);
        lock (desk.Stand.Store.Lock) Assert.DoesNotContain(desk.Stand.Store.Messages, m => m.Subject == "Quarterly plan");

        await Ui.Run(() => Desk.ClickRow(main, "All inboxes"));
        await Desk.Choose(main, "Board meeting");
        // In a helped mailbox, marking unread is allowed but Delete is refused, and the mail stays
        // in INBOX on the server.
        await Tool(main, "Mark unread");
        await Ui.Run(() => Desk.Press(main, Keys.Delete));
        await Ui.Until(() => Desk.Shown(main, "You can only read this mailbox.") is not null);
        Assert.Equal("INBOX", Server(desk, "Board meeting").Folder);
    }

    [Fact]
    public async Task MoveListsTheFoldersAndSpamGoesBothWays()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        await Tool(main, "Move");
        var lines = await Ui.Get(() => Desk.Menu().Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList());
        // The list leaves out INBOX, the folder the mail is in. A subfolder follows its parent,
        // indented four spaces; picking "2026" moves the mail to "Projects/2026".
        Assert.Equal(["Sent", "Archive", "Spam", "Trash", "Projects", "    2026"], lines);
        await Ui.Run(() => Desk.Pick("2026"));
        await Ui.Until(() => Server(desk, "Quarterly plan").Folder == "Projects/2026");

        await Desk.Choose(main, "Spring offers");
        await Ui.Run(() => { Desk.Call(main, "ListMenu", Point.Empty); Desk.Pick("Move to Spam"); });
        // The "Spam" folder is "Junk" on the server, and "Not spam" moves the mail back to INBOX.
        await Ui.Until(() => Server(desk, "Spring offers").Folder == "Junk");
        await Ui.Run(() => Desk.ClickRow(main, "Spam"));
        await Desk.Choose(main, "Spring offers");
        await Ui.Run(() => { Desk.Call(main, "ListMenu", Point.Empty); Desk.Pick("Not spam"); });
        await Ui.Until(() => Server(desk, "Spring offers").Folder == "INBOX");
    }

    [Fact]
    public async Task SnoozeSendsItsTimeRefusesThePastAndTheMailComesBack()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        await Tool(main, "Snooze");
        await Ui.Run(() => Desk.Pick("Tomorrow"));
        // "Tomorrow" means 08:00 local time on the next day, sent in Unix milliseconds.
        var tomorrow = new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(8)).ToUnixTimeMilliseconds();
        await Ui.Until(() => Server(desk, "Quarterly plan").WakeAt == tomorrow && Desk.Shown(main, "Snoozed until") is not null);
        Assert.DoesNotContain("Quarterly plan", await Ui.Get(() => Desk.List(main).Items.Select(m => m.Subject).ToList()));

        await Desk.Choose(main, "Spring offers");
        await Tool(main, "Snooze");
        await Ui.Run(() =>
        {
            // The handler is registered before the menu pick opens the dialog.
            Dialogs.When(f => f.Text == "Snooze until", f =>
            {
                var pickers = Desk.All<DateTimePicker>(f).ToList();
                pickers[0].Value = DateTime.Today;
                // Today's date with the current time is already past when it is checked, so the
                // snooze is refused and the mail stays put.
                pickers[1].Value = DateTime.Now;
                Desk.Click(Desk.Button(f, "Snooze"));
            });
            Desk.Pick("Pick a date and time");
        });
        await Ui.Until(() => Desk.Shown(main, "Pick a time in the future.") is not null);
        Assert.Equal("INBOX", Server(desk, "Spring offers").Folder);

        // A wake time of 1 ms after the epoch is in the past, so the next check brings the mail
        // back.
        Server(desk, "Quarterly plan").WakeAt = 1;
        await Ui.Run(() => main.CheckNow());
        await Ui.Until(() => Desk.List(main).Items.Any(m => m.Subject == "Quarterly plan"));
    }

    [Fact]
    public async Task AFailedActionSaysWhyAndTheListShowsTheServer()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        // The server moves the mail behind the client's back, so the flag fails. The list is then
        // reloaded from the server and drops the row.
        Server(desk, "Quarterly plan").Folder = "Archive";      // moved elsewhere meanwhile
        await Tool(main, "Flag");
        await Ui.Until(() => Desk.Shown(main, "That message was moved or deleted.") is not null
                             && Desk.List(main).Items.All(m => m.Subject != "Quarterly plan"));
    }

    [Fact]
    public Task AfterMailLeavesTheRowBelowIsChosenElseTheOneAbove() => Ui.Run(() =>
    {
        using var list = new MessageList();
        var items = "abcde".Select(c => new GalroDex.Core.Api.MailItem { Key = c.ToString() }).ToList();
        list.SetItems(items);
        // Removing b and c selects d, the row below the removed block.
        Assert.Equal("d", list.NextAfter([items[1], items[2]]));
        // Removing the last two rows leaves nothing below, so c above is chosen.
        Assert.Equal("c", list.NextAfter([items[3], items[4]]));
        // Removing every row leaves nothing to choose.
        Assert.Null(list.NextAfter(items));
    });
}
