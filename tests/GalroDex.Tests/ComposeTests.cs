using GalroDex.App;
using GalroDex.App.Ui;
using GalroDex.Stubs.MailServer;

namespace GalroDex.Tests;

/// <summary>
/// The "windows" collection turns off parallel runs, because every window test shares one UI thread
/// and Application.OpenForms.
/// </summary>
[Collection("windows")]
public class ComposeTests
{
    static List<Msg> Sent(Desk desk, string mailbox)
    {
        // The Where runs and ToList copies while the store's Lock is held, so the list returned is
        // a snapshot taken under that lock.
        lock (desk.Stand.Store.Lock) return desk.Stand.Store.Messages.Where(m => m.Mailbox == mailbox && m.Folder == "Sent").ToList();
    }

    /// <summary>
    /// The body editor is the first child of the form's HtmlView, cast to TextBox.
    /// </summary>
    static TextBox Editor(ComposeForm f) => (TextBox)Desk.Find<HtmlView>(f).Controls[0];
    /// <summary>
    /// Desk.All walks the control tree depth first, so the last Label found is the one this test
    /// treats as the status line.
    /// </summary>
    static string Status(ComposeForm f) => Desk.All<Label>(f).Last().Text;

    /// <summary>Opens a compose window and waits for its body (with the signature, where the mailbox has one).</summary>
    static async Task<ComposeForm> OpenAsync(Action open)
    {
        await Ui.Run(open);
        // The body fills in after the window opens, so this polls on the UI thread every 50 ms, up
        // to 15 seconds, until a compose window's editor has text.
        await Ui.Until(() => Application.OpenForms.OfType<ComposeForm>().Any(f => Editor(f).Text.Length > 0));
        return await Ui.Get(Desk.Open<ComposeForm>);
    }

    /// <summary>
    /// Goes through ProcessCmdKey, so Ctrl+Enter reaches the window's own shortcuts as a real key
    /// press would.
    /// </summary>
    static Task SendAsync(ComposeForm f) => Ui.Run(() => Desk.Press(f, Keys.Control | Keys.Enter));

    [Fact]
    public async Task ANewEmailGoesOutWithItsSignatureAndAttachment()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        var f = await OpenAsync(() => main.Compose(ComposeKind.New));
        // The From list offers the signed-in mailbox and the Sales mailbox, in that order.
        Assert.Equal(["Ana Ruiz <ana@galrodex.test>", "Sales <sales@galrodex.test>"],
            await Ui.Get(() => Desk.Find<ComboBox>(f).Items.Cast<string>().ToList()));
        var file = Path.Combine(desk.Data, "notes.txt");
        Directory.CreateDirectory(desk.Data);
        File.WriteAllText(file, "notes");
        await Ui.Run(() =>
        {
            f.Activate();
            Desk.Box(f, "To").Box.Focus();
            Desk.Box(f, "To").Text = "le";
        });
        // Typing "le" opens the suggestion list, and the wait holds until it shows and includes
        // the Sales entry.
        await Ui.Until(() => Desk.Find<ListBox>(f) is { Visible: true } l && l.Items.Contains("Sales <sales@galrodex.test>"));
        // Lena Park is the first suggestion, above the Sales mailbox.
        Assert.Equal("Lena Park <lena@northwind.test>", await Ui.Get(() => Desk.Find<ListBox>(f).Items[0]));
        await Ui.Run(() => Desk.Key(Desk.Box(f, "To").Box, Keys.Enter));
        // Enter takes the first suggestion and appends ", " so the next address can be typed
        // straight after it.
        Assert.Equal("Lena Park <lena@northwind.test>, ", await Ui.Get(() => Desk.Box(f, "To").Text));
        await Ui.Run(() =>
        {
            Desk.Box(f, "Subject").Text = "Lunch";
            // The text goes in front of the existing body, so the signature stays after it.
            Editor(f).Text = "Friday?" + Editor(f).Text;
            // The cast to object makes the string array one argument; without it, params would
            // take the array as the argument list itself.
            Desk.Call(f, "AddFiles", (object)new[] { file });
        });
        await SendAsync(f);
        // Sending closes the window and shows a "Sent." banner in the mail window.
        await Ui.Until(() => Desk.Shown(main, "Sent.") is not null && f.IsDisposed);
        var sent = Sent(desk, "ana@galrodex.test").Single(m => m.Subject == "Lunch");
        // The typed line becomes its own paragraph, followed by the "-- " signature separator and
        // the sender's name.
        Assert.StartsWith("<p>Friday?</p><p>-- <br>Ana Ruiz", sent.Html);
        Assert.Equal("notes.txt", sent.Atts.Single().Name);
        Assert.Equal("lena@northwind.test", sent.To.Single().Address);
    }

    [Fact]
    public async Task RecipientsAreCheckedSensitiveMailAsksAndWrittenMailIsNotDroppedQuietly()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        var f = await OpenAsync(() => main.Compose(ComposeKind.New));
        await SendAsync(f);
        // With no recipient, Send stays in the window and explains in the status line.
        Assert.Equal("Add someone to send this to.", await Ui.Get(() => Status(f)));
        await Ui.Run(() => Desk.Box(f, "To").Text = "lena at northwind");
        await SendAsync(f);
        // Text that isn't an address is quoted back in the message.
        Assert.Equal("\"lena at northwind\" isn't an email address.", await Ui.Get(() => Status(f)));

        // The Cancel answer is set up before Close, so it waits for the discard question and the
        // window stays open.
        await Ui.Run(() => { Dialogs.Answer(DialogResult.Cancel); f.Close(); });
        await Ui.Until(() => Dialogs.LastText == "Discard this email?");
        Assert.False(await Ui.Get(() => f.IsDisposed));

        await Ui.Run(() =>
        {
            Desk.Box(f, "To").Text = "omar@northwind.test";
            Editor(f).Text = "My SSN is 123-45-6789";
            // OK is set up before sending, so it answers the sensitive-information question and
            // the mail goes out.
            Dialogs.Answer(DialogResult.OK);
        });
        await SendAsync(f);
        await Ui.Until(() => f.IsDisposed);
        // The body holds a number shaped like a Social Security number, which the question names.
        Assert.StartsWith("This has sensitive information (a Social Security number).", Dialogs.LastText);
        Assert.Contains(Sent(desk, "ana@galrodex.test"), m => m.Html.Contains("123-45-6789"));

        // Nothing written but the signature: it closes without a question.
        var empty = await OpenAsync(() => main.Compose(ComposeKind.New));
        await Ui.Run(empty.Close);
        await Ui.Until(() => empty.IsDisposed);
    }

    [Fact]
    public async Task AttachmentsArePickedOrDroppedRemovedAndKeptUnder25MB()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        var f = await OpenAsync(() => main.Compose(ComposeKind.New));
        Directory.CreateDirectory(desk.Data);
        var small = Path.Combine(desk.Data, "a.pdf");
        File.WriteAllBytes(small, [1, 2, 3]);
        var big = Path.Combine(desk.Data, "big.zip");
        using (var s = File.Create(big)) s.SetLength(26L * 1024 * 1024);
        // Calls the drop handler directly with a FileDrop payload, just as a drag from the file
        // manager would.
        await Ui.Run(() => Desk.Call(f, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { small }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        // Attachment chips are the buttons whose text has "(", shown as name, two spaces and size.
        Assert.Equal(["a.pdf  (3 B)"], await Ui.Get(() => Desk.All<MoButton>(f).Where(b => b.Text.Contains("(")).Select(b => b.Text).ToList()));
        await Ui.Run(() => Desk.Call(f, "AddFiles", (object)new[] { big }));
        // A 26 MB file goes over the 25 MB total, so it is refused with a status message.
        Assert.Equal("That's too big. Keep attachments under 25 MB in total.", await Ui.Get(() => Status(f)));
        var chip = await Ui.Get(() => Desk.Button(f, "a.pdf  (3 B)"));
        await Ui.Run(() => Desk.Click(chip));
        Assert.Empty(await Ui.Get(() => Desk.All<MoButton>(f).Where(b => b.Text.Contains("(")).ToList()));
        // Clicking a chip removes it and also disposes the button.
        Assert.True(await Ui.Get(() => chip.IsDisposed));
    }

    [Fact]
    public async Task RepliesGoToTheRightPeopleAndThroughTheRightMailbox()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        // Reply all is clicked on the open mail's reader pane.
        var f = await OpenAsync(() => Desk.Click(Desk.Button(Desk.Find<ReaderPane>(main), "Reply all")));
        Assert.Equal(("lena@northwind.test", "omar@northwind.test", "Re: Quarterly plan"),
            await Ui.Get(() => (Desk.Box(f, "To").Text, Desk.Box(f, "Cc").Text, Desk.Box(f, "Subject").Text)));
        await SendAsync(f);
        // After sending, the original is marked Answered in the list and in the server's store.
        await Ui.Until(() => f.IsDisposed && Desk.List(main).Items.Single(m => m.Subject == "Quarterly plan").Answered);
        lock (desk.Stand.Store.Lock) Assert.True(desk.Stand.Store.Messages.Single(m => m.Subject == "Quarterly plan").Answered);
        // The sent reply quotes the original in a gmail_quote block.
        Assert.Contains("gmail_quote", Sent(desk, "ana@galrodex.test").Single(m => m.Subject == "Re: Quarterly plan").Html);

        await Ui.Run(() => Desk.ClickRow(main, "All inboxes"));
        await Desk.Choose(main, "Order 1042");
        // A mail from All inboxes that reached the Sales mailbox is answered from that mailbox.
        f = await OpenAsync(() => Desk.Press(main, Keys.Control | Keys.R));
        Assert.Equal("From: sales@galrodex.test", await Ui.Get(() => Desk.All<Label>(f).First(l => l.Text.StartsWith("From:")).Text));
        await SendAsync(f);
        await Ui.Until(() => f.IsDisposed);
        Assert.Single(Sent(desk, "sales@galrodex.test"));

        await Desk.Choose(main, "Board meeting");
        await Ui.Run(() => Desk.Press(main, Keys.Control | Keys.R));
        // A mail in a read-only mailbox can't be answered: a banner says so and no compose window
        // opens.
        await Ui.Until(() => Desk.Shown(main, "You can only read this mailbox.") is not null);
        Assert.Empty(await Ui.Get(() => Application.OpenForms.OfType<ComposeForm>().ToList()));
    }

    [Fact]
    public async Task AForwardCarriesTheOriginalAndItsAttachments()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Desk.Choose(main, "Quarterly plan");
        // Ctrl+Shift+F forwards the selected mail.
        var f = await OpenAsync(() => Desk.Press(main, Keys.Control | Keys.Shift | Keys.F));
        Assert.Equal("Fwd: Quarterly plan", await Ui.Get(() => Desk.Box(f, "Subject").Text));
        await Ui.Run(() => Desk.Box(f, "To").Text = "raj@fabrikam.test");
        await SendAsync(f);
        await Ui.Until(() => f.IsDisposed);
        var sent = Sent(desk, "ana@galrodex.test").Single(m => m.Subject == "Fwd: Quarterly plan");
        // The original's attachments go with it, in their order.
        Assert.Equal(["plan.txt", "setup.exe"], sent.Atts.Select(a => a.Name));
        Assert.Contains("Forwarded message", sent.Html);

        await Ui.Run(() => Desk.ClickRow(main, "All inboxes"));
        await Desk.Choose(main, "Order 1042");
        f = await OpenAsync(() => Desk.Press(main, Keys.Control | Keys.Shift | Keys.F));
        // The subject can be changed before a forward goes out.
        await Ui.Run(() => { Desk.Box(f, "To").Text = "raj@fabrikam.test"; Desk.Box(f, "Subject").Text = "Order 1042 for Raj"; });
        await SendAsync(f);
        await Ui.Until(() => f.IsDisposed);
        // A forward of a Sales mail is sent through the Sales mailbox.
        Assert.Equal("Order 1042 for Raj", Sent(desk, "sales@galrodex.test").Single().Subject);
    }

    [Fact]
    public async Task AMailtoFillsTheNewEmail()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        // Here %20 stands for a space, and the "+" in the cc address must stay as it is.
        var f = await OpenAsync(() => main.Compose(ComposeKind.New, mailto: "mailto:kim@contoso.test?subject=Order%201042&cc=raj+orders@fabrikam.test&body=Hello%20Kim"));
        // The asserts run on the UI thread, and any failure comes back through the task Ui.Run
        // returns.
        await Ui.Run(() =>
        {
            Assert.Equal("kim@contoso.test", Desk.Box(f, "To").Text);
            Assert.Equal("raj+orders@fabrikam.test", Desk.Box(f, "Cc").Text);
            // The Cc box is shown because the link filled it.
            Assert.True(Desk.Box(f, "Cc").Visible);
            Assert.Equal("Order 1042", Desk.Box(f, "Subject").Text);
            // The link's body goes in front of the signature, followed by a line break.
            Assert.StartsWith("Hello Kim\r\n", Editor(f).Text);
        });
    }
}
