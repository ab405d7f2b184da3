using System.Collections;
using System.Reflection;
using GalroDex.App;
using GalroDex.App.Ui;
using GalroDex.Core.Api;
using GalroDex.Core.Store;
using GalroDex.Core.Util;

namespace GalroDex.Tests;

/// <summary>
/// The window tests share one UI thread, Application.OpenForms, the static Dialogs state and the
/// process-wide environment variables a Desk sets, so they must never run side by side.
/// </summary>
[CollectionDefinition("windows", DisableParallelization = true)]
public class WindowsCollection;

/// <summary>The one WinForms thread the window tests share, with its message loop running.</summary>
static class Ui
{
    /// <summary>
    /// Every call the tests make into the program is posted through this control, so it all runs on
    /// the one thread that owns the windows.
    /// </summary>
    static readonly Control Host;

    static Ui()
    {
        using var ready = new ManualResetEventSlim();
        Control? host = null;
        var thread = new Thread(() =>
        {
            host = new Control();
            // Reading Handle creates the window handle. BeginInvoke throws on a control without
            // one, and the Run helpers below would fail.
            _ = host.Handle;
            // The handle exists before the loop starts. Calls posted in that gap wait in the queue
            // until Application.Run pumps them.
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs an STA thread for things like drag and drop and the clipboard.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Host = host!;
    }

    public static Task<T> Run<T>(Func<Task<T>> f)
    {
        var done = new TaskCompletionSource<T>();
        // The task finishes when f's own task finishes, not when the call is posted. Any awaits
        // inside f resume on the UI thread, and an exception reaches the caller through the task.
        Host.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await f()); }
            catch (Exception e) { done.SetException(e); }
        }));
        return done.Task;
    }

    public static Task Run(Func<Task> f) => Run(async () => { await f(); return 0; });
    public static Task Run(Action a) => Run(() => { a(); return Task.CompletedTask; });
    public static Task<T> Get<T>(Func<T> f) => Run(() => Task.FromResult(f()));

    /// <summary>Waits, checking on the UI thread, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is read on the UI thread each time, every 50 ms. A condition that is
        // already true returns at once, even with a timeout of zero.
        while (!await Run(() => Task.FromResult(condition())))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the window never got there");
            await Task.Delay(50);
        }
    }
}

/// <summary>The program as Program starts it (TrayApp), on an empty data folder, against a fresh stand-in server.</summary>
sealed class Desk : IDisposable
{
    public StandIn Stand { get; } = new();
    public string Data { get; } = Path.Combine(Path.GetTempPath(), "gdx-" + Guid.NewGuid().ToString("N"));
    public TrayApp? App { get; private set; }

    public Desk()
    {
        // These variables are process-wide. A second Desk would redirect the first one's data
        // folder and server, which is one reason the collection runs alone.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("GALRODEX_HOST", Stand.Server.Url);
    }

    public Task StartAsync(bool autostart = false) =>
        Ui.Run(() => App = new TrayApp(new FileLog(AppInfo.LogDir), autostart, installed: false));

    /// <summary>
    /// Throws unless exactly one form of that type is open.
    /// </summary>
    public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().Single();

    /// <summary>
    /// Depth first, with a parent before its own children. Controls nested at any depth are found,
    /// and so is a match that sits inside another match.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(All<T>(c)));

    public static T Find<T>(Control root) where T : Control => All<T>(root).First();

    /// <summary>
    /// Matched on the inner box's AccessibleName, not on any label text.
    /// </summary>
    public static InputBox Box(Control root, string name) => All<InputBox>(root).First(b => b.Box.AccessibleName == name);

    public static MessageList List(MainForm main) => Find<MessageList>(main);
    public static MoButton Button(Control root, string text) => All<MoButton>(root).First(b => b.Text == text);
    /// <summary>
    /// Only visible banners count, and the text is compared by its start. A hidden banner with the
    /// same text gives null.
    /// </summary>
    public static Banner? Shown(Control root, string start) => All<Banner>(root).FirstOrDefault(b => b.Visible && b.Text.StartsWith(start));

    /// <summary>Calls a method of the program's own, public or not: what a click, a key or a menu line reaches.</summary>
    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(target, args);

    public static Task CallAsync(object target, string method, params object?[] args) => (Task)Call(target, method, args)!;

    /// <summary>
    /// Only non-public instance fields. If the name is wrong, this throws NullReferenceException
    /// rather than returning a default.
    /// </summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// OnClick raises Click directly, with no mouse event behind it.
    /// </summary>
    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);
    public static void Key(Control c, Keys key) => Call(c, "OnKeyDown", new KeyEventArgs(key));
    /// <summary>A key as the window's own shortcuts see it.</summary>
    public static void Press(Form f, Keys keys) => Call(f, "ProcessCmdKey", new Message(), keys);

    /// <summary>The menu the program has open (Mono's ToolStripManager knows every ToolStrip).</summary>
    public static ContextMenuStrip Menu() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!)
        .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    public static void Pick(string start)
    {
        var menu = Menu();
        var item = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.Trim().StartsWith(start));
        menu.Close();
        item.PerformClick();
    }

    /// <summary>A click on the first sidebar row whose text and scope match.</summary>
    public static void ClickRow(MainForm main, string text, Func<MailScope?, bool>? scope = null)
    {
        var side = Find<Sidebar>(main);
        var rows = ((IList)typeof(Sidebar).GetField("_rows", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(side)!).Cast<object>().ToList();
        string Text(object r) => (string)r.GetType().GetProperty("Text")!.GetValue(r)!;
        MailScope? Scope(object r) => (MailScope?)r.GetType().GetProperty("Scope")!.GetValue(r);
        // FindIndex gives -1 when nothing matches.
        var i = rows.FindIndex(r => Text(r) == text && (scope is null || scope(Scope(r))));
        Call(side, "RowMouseUp", i, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
    }

    /// <summary>Signs in through the sign-in window and waits for the mail window.</summary>
    public async Task<MainForm> SignInAsync(string email = StandIn.Owner, string password = StandIn.Password)
    {
        await Ui.Run(async () =>
        {
            var form = Open<SignInForm>();
            Box(form, "Email").Text = email;
            Box(form, "Password").Text = password;
            // GoAsync is awaited on the UI thread. The mail window can open after it returns, so
            // the wait below is still needed.
            await form.GoAsync();
        });
        await Ui.Until(() => Application.OpenForms.OfType<MainForm>().Any());
        return await Ui.Run(() => Task.FromResult(Open<MainForm>()));
    }

    /// <summary>The newest All inboxes mail the window's background check has gone through: the last thing a check sets.</summary>
    public static long? Checked(MainForm main) =>
        Field<long?>(Field<NewMailTracker>(Field<MailWatcher>(main, "_watcher"), "_tracker"), "_hubMax");

    /// <summary>A fresh program, signed in, with its Inbox listed, its sidebar filled and its first background check done.</summary>
    public static async Task<(Desk, MainForm)> SignedInAsync()
    {
        var desk = new Desk();
        await desk.StartAsync();
        var main = await desk.SignInAsync();
        // The first background check must have set its mark before a test continues. Otherwise a
        // test that delivers mail and presses F5 could race that first check.
        await Ui.Until(() => List(main).Items.Count > 0 && Find<Sidebar>(main).Scopes.Any(s => s is AllInboxesScope) && Checked(main) is not null);
        return (desk, main);
    }

    /// <summary>Selects the mail with this subject, as a click does, and waits for the reader to show it.</summary>
    public static async Task Choose(MainForm main, string subject)
    {
        await Ui.Until(() => List(main).Items.Any(m => m.Subject == subject));
        await Ui.Run(() =>
        {
            var list = List(main);
            list.Select(list.Items.First(m => m.Subject == subject).Key);
            // A click also moves focus to the list, so the window's shortcuts act on this
            // selection.
            main.ActiveControl = list;
        });
        await Ui.Until(() => Find<ReaderPane>(main).Shown?.Mail.Subject == subject);
    }

    /// <summary>Quits the program and starts it again on the same data folder.</summary>
    public async Task<MainForm> RestartAsync(bool autostart = false)
    {
        await StopAsync();
        await StartAsync(autostart);
        await Ui.Until(() => Application.OpenForms.OfType<MainForm>().Any());
        return await Ui.Run(() => Task.FromResult(Open<MainForm>()));
    }

    Task StopAsync() => Ui.Run(() =>
    {
        // The snapshot is needed because closing and disposing forms changes OpenForms while it is
        // walked.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f is MainForm m)
            {
                // Without Quitting, Close only hides the mail window to the tray, as
                // TheWindowGoesToTheTrayAndComesBackWhereItWas shows.
                m.Quitting = true;
                m.Close();
            }
            f.Dispose();
        }
        App?.Dispose();
    });

    public void Dispose()
    {
        // Wait blocks the test thread only, since StopAsync runs on the UI thread. The program
        // stops before the server and its data folder go away.
        StopAsync().Wait();
        Stand.Dispose();
        // A folder that can't be deleted must not fail the test.
        try { Directory.Delete(Data, true); } catch { }
    }
}

/// <summary>Answers the dialogs the program shows, the way a person would.</summary>
static class Dialogs
{
    public static string LastText { get; private set; } = "";

    static Form? _answered;

    /// <summary>Answers the next message boxes, one answer each, in order.</summary>
    public static void Answer(params DialogResult[] answers) => When(f => f.GetType().Name == "MessageBoxForm" && f != _answered, box =>
    {
        // A box stays in OpenForms until it closes. Remembering it keeps the next answer from
        // landing on the same box.
        _answered = box;
        // msgbox_text is the private text field of Mono's message box form.
        LastText = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!;
        // The next answer is set up before this box closes, so a box that opens as soon as this
        // one is answered is caught too.
        if (answers.Length > 1) Answer(answers.Skip(1).ToArray());
        box.DialogResult = answers[0];
    });

    /// <summary>Acts on the next window that matches, once it is up.</summary>
    public static void When(Func<Form, bool> match, Action<Form> act)
    {
        // The WinForms timer ticks on the thread that made it. When must be called on the UI
        // thread, as the tests do inside Ui.Run.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Only visible forms count. A form that has been created but not shown yet is passed
            // over until a later tick.
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
            if (form is null) return;
            // The timer is disposed before act runs. act may open a modal window whose loop would
            // keep ticking, and it must run only once.
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }
}
