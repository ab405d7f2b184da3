/*
 * Main chooses one of three paths: uninstall, install this copy and hand off to the installed one,
 * or run the tray app. Only the run path takes a named mutex. A copy that doesn't get the mutex
 * signals the running copy's named event and exits. Failures anywhere in Main are logged and
 * reported in a message box, with exit code 1. Uninstall signs out on the server with a bounded
 * wait, then deletes local data step by step, and each delete ignores its own failure.
 */
using System.Net;
using GalroDex.Core.Api;
using GalroDex.Core.Util;

namespace GalroDex.App;

/// <summary>
/// Three ways to start: no arguments (the normal case: make sure it's installed, start there, and let this copy go), --installed
/// (Windows starting it: it IS the installed one, it registers itself too, so updating the files is all an update needs), --uninstall.
/// Then a mutex keeps one copy running and a named event wakes the running copy.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The match ignores case and position, so "--Quiet" anywhere among the arguments counts.
        bool ArgumentIs(string a) => args.Any(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase));

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var log = new FileLog(AppInfo.LogDir);

        try
        {
            // This check comes before the install branch, so running --uninstall from a copy that
            // isn't installed never installs it first.
            if (ArgumentIs("--uninstall")) return Uninstall(log, ArgumentIs("--quiet"));

            // With --portable, this copy skips installing and runs where it is.
            if (!Installer.IsRunningInstalled && !ArgumentIs("--portable"))
            {
                log.Info("installing " + AppInfo.Version + " from " + Path.GetFileName(Application.ExecutablePath));
                if (!Installer.InstallAndStart(log))
                {
                    MessageBox.Show("GalroDex couldn't be installed. Close any open GalroDex window and try again.\n\nDetails are in " + AppInfo.LogDir,
                        "GalroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                // The installed copy has been started, so this one exits successfully.
                return 0;
            }

            // The mutex is requested as initially owned, and mine is false when another process
            // already holds it.
            using var mutex = new Mutex(true, AppInfo.MutexName, out bool mine);
            if (!mine)
            {
                try
                {
                    // If the running copy hasn't created the event yet, nothing is signalled, and
                    // any error is swallowed so this copy still exits quietly.
                    if (EventWaitHandle.TryOpenExisting(AppInfo.ShowEventName, out var e))
                        using (e) e.Set();
                }
                catch { }
                return 0;
            }

            log.Info($"start {AppInfo.Version} on {Environment.OSVersion.VersionString}{(ArgumentIs("--autostart") ? " (autostart)" : "")}");
            // Registration runs on every installed start, with StartWithWindows taken from the
            // saved settings.
            if (Installer.IsRunningInstalled) Installer.Register(log, Settings.Load().StartWithWindows);

            Application.ThreadException += (_, e) => log.Error("ui error", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("unhandled", e.ExceptionObject as Exception);
            // SetObserved marks the exception as handled after it is logged.
            TaskScheduler.UnobservedTaskException += (_, e) => { log.Error("task error", e.Exception); e.SetObserved(); };

            using var app = new TrayApp(log, autostart: ArgumentIs("--autostart"), installed: ArgumentIs("--installed"));
            Application.Run(app);
            // This is reached only when the message loop ends normally.
            mutex.ReleaseMutex();
            return 0;
        }
        catch (Exception ex)
        {
            log.Error("fatal", ex);
            MessageBox.Show("GalroDex stopped because of an error. Details are in " + AppInfo.LogDir, "GalroDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>Remove everything here. After sign-out, the server state, other devices and your mail are untouched.</summary>
    static int Uninstall(FileLog log, bool quiet)
    {
        // --quiet skips both the confirmation and the final message, and Cancel returns 1 with
        // nothing removed.
        if (!quiet && MessageBox.Show("Remove GalroDex from this PC?\n\nYour email stays on the server: it's still in GalroDex on the web and your phone.",
            "GalroDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 1;

        Installer.AskRunningCopyToQuit(log);
        var session = DpapiSession.Load();
        if (session.Cookie is not null)
            try
            {
                // Each request is capped at 10 seconds and the whole logout wait at 12, and a
                // timeout or failure is ignored so local removal still goes ahead.
                var http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(10) };
                using (http) new MailApi(http, session, AppInfo.UserAgent, log, AppInfo.ApiHost).LogoutAsync().Wait(TimeSpan.FromSeconds(12));
            }
            catch { }
        // The local session is cleared whether or not the server logout succeeded.
        session.Clear();
        Installer.Uninstall(log);
        foreach (var dir in new[] { AppInfo.CacheDir, AppInfo.WebViewDir }) try { Directory.Delete(dir, true); } catch { }
        try { File.Delete(AppInfo.SettingsFile); } catch { }
        Installer.RemoveProgramFolderAfterExit();
        // This line is written before the log folder itself is deleted.
        log.Info("removed");
        try { Directory.Delete(AppInfo.LogDir, true); } catch { }
        // The delete is not recursive, so it succeeds only if the data folder is already empty.
        try { Directory.Delete(AppInfo.DataDir, false); } catch { }
        if (!quiet) MessageBox.Show("GalroDex was removed from this PC.", "GalroDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
