using System.Diagnostics;
using System.Reflection;
using GalroDex.App;
using GalroDex.App.Ui;
using GalroDex.Core.Api;
using GalroDex.Core.Util;
using GalroDex.Stubs.MailServer;
using Microsoft.Win32;

namespace GalroDex.Tests;

[Collection("windows")]
public class AroundTests
{
    /// <summary>
    /// Reads the app's private _tray field by name, so renaming that field breaks these tests at
    /// run time rather than at compile time.
    /// </summary>
    static NotifyIcon Tray(Desk desk) => Desk.Field<NotifyIcon>(desk.App!, "_tray");

    static Msg Deliver(Desk desk, string mailbox, string subject)
    {
        lock (desk.Stand.Store.Lock)
            return desk.Stand.Store.Add(new Msg { Mailbox = mailbox, Subject = subject, Text = "Hi", From = new Addr("Kim Lee", "kim@contoso.test"),
                                           Date = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    [Fact]
    public async Task NewMailIsMergedAnnouncedOnceAndOpensFromTheNotification()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        var told = new List<MailItem>();
        await Ui.Run(() => main.NewMail += told.AddRange);
        // Waits for the unread count to settle first, so the later count of 6 comes from the one
        // delivered message alone.
        await Ui.Until(() => Tray(desk).Text == "GalroDex - 5 unread");

        Deliver(desk, StandIn.Owner, "Fresh news");
        await Ui.Run(() => Desk.Press(main, Keys.F5));
        // The new mail must be reported once through NewMail, land at the top of the list and
        // raise the tray count by one.
        await Ui.Until(() => told.Count == 1 && Desk.List(main).Items[0].Subject == "Fresh news" && Tray(desk).Text == "GalroDex - 6 unread");

        // A muted mailbox stays quiet, and nothing is told twice.
        lock (desk.Stand.Store.Lock) desk.Stand.Store.AccountOf(StandIn.Owner)!.Hub.Single(l => l.Name == "Sales").Notify = false;
        // The Sales link now has Notify false. Waiting until the order's Id is checked shows the
        // refresh has reached it, so Assert.Single then proves that neither the muted order nor
        // the earlier mail was reported.
        var order = Deliver(desk, "sales@galrodex.test", "Order 1043");
        await Ui.Run(() => Desk.Press(main, Keys.F5));
        await Ui.Until(() => Desk.Checked(main) == order.Id);
        Assert.Single(told);
        // The balloon click must open the last announced mail, not the muted order that arrived
        // after it.
        await Ui.Run(() => Desk.Call(Tray(desk), "OnBalloonTipClicked", EventArgs.Empty));
        await Ui.Until(() => Desk.Find<ReaderPane>(main).Shown?.Mail.Subject == "Fresh news");

        // With notifications off the mail still arrives, without a notification.
        await Ui.Run(() => Desk.Field<Settings>(desk.App!, "_settings").Notifications = false);
        Deliver(desk, StandIn.Owner, "Quiet news");
        await Ui.Run(() => Desk.Press(main, Keys.F5));
        // NewMail is still raised, so told grows to 2. The next check shows that _notified still
        // holds the earlier mail, so no notification was recorded for this one.
        await Ui.Until(() => told.Count == 2 && Desk.List(main).Items[0].Subject == "Quiet news");
        Assert.Equal("Fresh news", (await Ui.Get(() => Desk.Field<MailItem?>(desk.App!, "_notified")))?.Subject);
    }

    [Fact]
    public async Task TheWindowGoesToTheTrayAndComesBackWhereItWas()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Ui.Run(() =>
        {
            // Fixed bounds and splitter position are set before closing, so the restart below can
            // compare against exact numbers.
            main.Bounds = new Rectangle(50, 40, 1000, 700);
            Desk.Find<SplitContainer>(main).SplitterDistance = 230;
            main.Close();
        });
        // Closing only hides the window. ToldAboutTray being saved shows the tray hint was
        // recorded.
        Assert.False(await Ui.Get(() => main.Visible || main.IsDisposed));
        Assert.True(Settings.Load().ToldAboutTray);

        // Tray menu entries are found by index: 0 shows the window, 2 opens settings and 4 quits.
        // Reordering the menu breaks these tests.
        await Ui.Run(() => Tray(desk).ContextMenuStrip.Items[0].PerformClick());
        Assert.True(await Ui.Get(() => main.Visible));

        await Ui.Run(() => Tray(desk).ContextMenuStrip.Items[4].PerformClick());
        Assert.True(await Ui.Get(() => main.IsDisposed && !Tray(desk).Visible));

        // After the restart, the bounds and splitter distance must come back from the saved
        // settings.
        main = await desk.RestartAsync();
        await Ui.Run(() =>
        {
            Assert.Equal(new Rectangle(50, 40, 1000, 700), main.Bounds);
            Assert.Equal(230, Desk.Find<SplitContainer>(main).SplitterDistance);
        });
    }

    [Fact]
    public async Task SettingsAreSavedTheRunEntryFollowsAndSignOutLeavesNothing()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The Run entry is created first, so unchecking the start option has to delete an existing
        // value.
        using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue("GalroDex", "\"GalroDex.exe\" --autostart");
        await Ui.Run(() =>
        {
            // The handler is registered before Settings is clicked, so it acts on the form once
            // that form opens.
            Dialogs.When(f => f is SettingsForm, f =>
            {
                Desk.All<CheckBox>(f).First(c => c.Text.StartsWith("Start GalroDex")).Checked = false;
                Desk.All<CheckBox>(f).First(c => c.Text.StartsWith("Show a notification")).Checked = false;
                Desk.Click(Desk.Button(f, "Done"));
            });
            Desk.Click(Desk.Button(main, "Settings"));
        });
        var saved = Settings.Load();
        Assert.False(saved.StartWithWindows);
        Assert.False(saved.Notifications);
        // The key itself may be absent, hence k?; either way the GalroDex value must be gone.
        using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k?.GetValue("GalroDex"));

        await Ui.Run(() =>
        {
            // The queued OK answers the confirmation that Sign out raises.
            Dialogs.When(f => f is SettingsForm, f => { Dialogs.Answer(DialogResult.OK); Desk.Click(Desk.Button(f, "Sign out")); });
            Tray(desk).ContextMenuStrip.Items[2].PerformClick();
        });
        await Ui.Until(() => Application.OpenForms.OfType<SignInForm>().Any() && !Application.OpenForms.OfType<MainForm>().Any());
        // Signing out must end the server session and delete both the cache folder and the session
        // file.
        lock (desk.Stand.Store.Lock) Assert.Empty(desk.Stand.Store.Sessions);
        Assert.False(Directory.Exists(AppInfo.CacheDir));
        Assert.False(File.Exists(AppInfo.SessionFile));
    }

    [Fact]
    public async Task AnEndedSessionSignsOutAndHeldAccessShowsWhy()
    {
        using var desk = new Desk();
        await desk.StartAsync();
        var main = await desk.SignInAsync("fay@galrodex.test", "fay-pass-2026");
        // This sign-in succeeds, but the main window has to show the approval notice.
        await Ui.Until(() => Desk.Shown(main, "Your admin has to approve this computer first.") is not null);

        // Clearing every server session makes the next refresh fail. The client must then return
        // to sign-in with the email kept and delete its session file.
        lock (desk.Stand.Store.Lock) desk.Stand.Store.Sessions.Clear();
        await Ui.Run(() => Desk.Press(main, Keys.F5));
        await Ui.Until(() => Application.OpenForms.OfType<SignInForm>().Any(f => Desk.Box(f, "Email").Text == "fay@galrodex.test"));
        Assert.False(File.Exists(AppInfo.SessionFile));

        main = await desk.SignInAsync("eli@galrodex.test", "eli-pass-2026");
        // This account must show the new-password notice with a visible button that opens the
        // website.
        await Ui.Until(() => Desk.Shown(main, "Choose a new password for this account") is { } b && b.Controls.Cast<Control>().Any(c => c.Visible && c.Text == "Open galrodex.com"));
    }

    [Fact]
    public async Task ASecondStartWakesTheRunningOneAndTheQuitEventEndsIt()
    {
        var (desk, main) = await Desk.SignedInAsync();
        using var _ = desk;
        await Ui.Run(main.Close);
        // Main is static and non-public, so it is reached through reflection.
        var started = typeof(TrayApp).Assembly.GetType("GalroDex.App.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Holding the named mutex makes this Main behave as a second start. It must return 0 and
        // make the hidden window of the running app visible.
        using (new Mutex(true, AppInfo.MutexName))
            Assert.Equal(0, await Task.Run(() => (int)started.Invoke(null, [new[] { "--portable" }])!));
        await Ui.Until(() => main.Visible);

        // Setting the named quit event must close the window and hide the tray icon.
        using (var quit = EventWaitHandle.OpenExisting(AppInfo.QuitEventName)) quit.Set();
        await Ui.Until(() => main.IsDisposed && !Tray(desk).Visible);
    }

    [Fact]
    public async Task StartedByWindowsItStaysInTheTrayButLoads()
    {
        var (desk, _) = await Desk.SignedInAsync();
        using var __ = desk;
        // An autostart run must load the mail list while keeping the window hidden.
        var main = await desk.RestartAsync(autostart: true);
        await Ui.Until(() => Desk.List(main).Items.Count > 0);
        Assert.False(await Ui.Get(() => main.Visible));
    }

    static int Run(string exe, string home, string server, params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", [$"\"{exe}\"", .. args])) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.EnvironmentVariables["GALRODEX_HOST"] = server;
        using var p = Process.Start(start)!;
        p.WaitForExit(60_000);
        return p.ExitCode;
    }

    [Fact]
    public void InstallRegistersAndStartsTheInstalledCopyAndUninstallRemovesAll()
    {
        using var stand = new StandIn();
        var home = Path.Combine(Path.GetTempPath(), "gdx-home-" + Guid.NewGuid().ToString("N"));
        var installed = Path.Combine(home, "data", "Programs", "GalroDex", "GalroDex.exe");
        // Mono keeps the CurrentUser registry as lowercase folders, each holding a values.xml
        // file; the assertions read these files directly.
        var keys = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion");
        try
        {
            // Started with no arguments, the built client installs itself into the data folder and
            // writes an uninstall entry.
            Assert.Equal(0, Run(typeof(TrayApp).Assembly.Location, home, stand.Server.Url));
            Assert.True(File.Exists(installed));
            Assert.Contains("--uninstall --quiet", File.ReadAllText(Path.Combine(keys, "uninstall", "galrodex", "values.xml")));
            // The installed copy, started with --installed, registers the Run entry itself.
            var end = DateTime.UtcNow.AddSeconds(20);
            // Polls for up to 20 seconds, because the installed copy writes the Run entry after
            // the installer has exited.
            var runs = Path.Combine(keys, "run", "values.xml");
            while (!(File.Exists(runs) && File.ReadAllText(runs).Contains("--autostart")) && DateTime.UtcNow < end) Thread.Sleep(200);
            // values.xml stores quotes XML-escaped, hence &quot; around the path.
            Assert.Contains($"&quot;{installed}&quot; --autostart", File.ReadAllText(runs));
            // Finds the running installed copy by its /proc command line and kills it, so it does
            // not keep running after the test.
            foreach (var p in Directory.GetDirectories("/proc").Where(d => File.Exists(d + "/cmdline") && File.ReadAllText(d + "/cmdline").Contains(installed)))
                Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill();

            // A quiet uninstall must remove the data folder, the program folder, the uninstall key
            // and the Run value.
            Assert.Equal(0, Run(installed, home, stand.Server.Url, "--uninstall", "--quiet"));
            Assert.False(Directory.Exists(Path.Combine(home, "data", "GalroDex")));
            Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
            Assert.False(Directory.Exists(Path.Combine(keys, "uninstall", "galrodex")));
            Assert.DoesNotContain("GalroDex", File.ReadAllText(Path.Combine(keys, "run", "values.xml")));
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public async Task UninstallAsksThenSignsOutAndRemovesTheData()
    {
        var (desk, _) = await Desk.SignedInAsync();
        using var __ = desk;
        // Uninstall(log, quiet) is non-public and called through reflection with quiet false, so
        // it asks before acting.
        var uninstall = typeof(TrayApp).Assembly.GetType("GalroDex.App.Program")!.GetMethod("Uninstall", BindingFlags.Static | BindingFlags.NonPublic)!;
        var log = new FileLog(AppInfo.LogDir);
        // Cancelling the question must return 1 and leave the session file in place.
        Assert.Equal(1, await Ui.Run(() => { Dialogs.Answer(DialogResult.Cancel); return Task.FromResult((int)uninstall.Invoke(null, [log, false])!); }));
        Assert.True(File.Exists(AppInfo.SessionFile));

        // With both dialogs accepted it returns 0, ends the server session and deletes the data
        // folder.
        Assert.Equal(0, await Ui.Run(() =>
        {
            Dialogs.Answer(DialogResult.OK, DialogResult.OK);     // remove it; then "GalroDex was removed from this PC."
            return Task.FromResult((int)uninstall.Invoke(null, [log, false])!);
        }));
        lock (desk.Stand.Store.Lock) Assert.Empty(desk.Stand.Store.Sessions);
        Assert.False(Directory.Exists(AppInfo.DataDir));
    }
}
