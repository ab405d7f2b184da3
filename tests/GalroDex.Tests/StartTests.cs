/*
 * Signs in through Desk and checks that the sign-in window closes and the MainForm inbox fills;
 * the windows collection keeps these UI tests from running in parallel.
 */
using GalroDex.App;
using GalroDex.App.Ui;

namespace GalroDex.Tests;

[Collection("windows")]
public class StartTests
{
    [Fact]
    public async Task SigningInOpensTheInbox()
    {
        using var desk = new Desk();
        await desk.StartAsync();
        await Ui.Run(() => Assert.False(Application.OpenForms.OfType<MainForm>().Any()));
        var main = await desk.SignInAsync();
        // Polls until the sidebar and the message list have loaded.
        await Ui.Until(() => Desk.Find<Sidebar>(main).Scopes.Any(s => s.Title == "2026") && Desk.List(main).Items.Count > 0);
        await Ui.Run(() =>
        {
            Assert.Empty(Application.OpenForms.OfType<SignInForm>());
            Assert.Equal("Quarterly plan", Desk.Find<MessageList>(main).Items[0].Subject);
        });
    }
}
