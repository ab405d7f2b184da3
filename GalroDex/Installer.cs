using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using GalroDex.Core.Util;

namespace GalroDex.App;

/// <summary>
/// Install / registration / uninstall. Installing is copying this exe into the install folder, putting a Start menu
/// entry, an Apps entry and (optionally) autostart where Windows looks, and starting the installed copy. Everything
/// lands under HKCU.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// Autostart value under HKCU; Windows reads it at sign-in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// This key is what lists the app under installed apps for the current user.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalroDex";

    /// <summary>
    /// Copy ourselves into place and start that copy. False when the copy could not be written.
    /// </summary>
    public static bool InstallAndStart(ILog log)
    {
        var source = Application.ExecutablePath ?? throw new InvalidOperationException("no exe path");
        Directory.CreateDirectory(AppInfo.InstallDir);
        // A running copy holds the installed exe; ask it to quit first.
        AskRunningCopyToQuit(log);
        // The destination may still be locked by a copy that is exiting. Retry briefly.
        Exception? last = null;
        // After the quit wait, there are up to 10 copy attempts one second apart.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // Clearing last marks success for the check below.
            try { File.Copy(source, AppInfo.InstalledExe, overwrite: true); last = null; break; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { last = e; Thread.Sleep(1000); }
        }
        if (last is not null) { log.Error("install copy failed", last); return false; }

        // Autostart follows the saved setting. SetAutostart only writes it when running installed,
        // so it may not be set by this call.
        Register(log, Settings.Load().StartWithWindows);
        log.Info($"installed {AppInfo.Version}");
        // The installed copy starts with "--installed".
        Process.Start(new ProcessStartInfo(AppInfo.InstalledExe, "--installed") { UseShellExecute = false, WorkingDirectory = AppInfo.InstallDir });
        return true;
    }

    /// <summary>
    /// The Start menu entry, the Apps & features entry, and autostart, all pointing at the installed exe. Safe to
    /// repeat.
    /// </summary>
    public static void Register(ILog log, bool startWithWindows)
    {
        var exe = AppInfo.InstalledExe;
        SetAutostart(startWithWindows, log);
        try
        {
            // An existing shortcut is left as it is.
            if (!File.Exists(AppInfo.StartMenuShortcut))
            {
                Native.CreateShortcut(AppInfo.StartMenuShortcut, exe, "", "Your GalroDex email", exe);
            }
        }
        catch (Exception e) { log.Error("start menu shortcut", e); }

        try
        {
            // CreateSubKey also opens the key if it already exists, so registering again
            // overwrites the values.
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            k.SetValue("DisplayName", "GalroDex");
            k.SetValue("Publisher", AppInfo.Publisher);
            k.SetValue("DisplayVersion", AppInfo.Version);
            k.SetValue("DisplayIcon", $"\"{exe}\",0");
            k.SetValue("InstallLocation", AppInfo.InstallDir);
            k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            k.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
            k.SetValue("URLInfoAbout", AppInfo.WebMail);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is in KB: a 10,485,760-byte exe gives 10240. Failure to read it is ignored.
            try { k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); } catch { }
        }
        catch (Exception e) { log.Error("apps entry", e); }
    }

    public static void SetAutostart(bool on, ILog log)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // Turning autostart on has effect only from the installed copy; from anywhere else any
            // existing value is left alone.
            if (on && IsRunningInstalled)
            {
                k.SetValue("GalroDex", $"\"{AppInfo.InstalledExe}\" --autostart");
            }
            else if (!on)
            {
                // Turning it off when it is already off does not throw.
                k.DeleteValue("GalroDex", throwOnMissingValue: false);
            }
        }
        catch (Exception e) { log.Error("autostart", e); }
    }

    /// <summary>Remove autostart, the Start menu shortcut and the Apps & features entry.</summary>
    public static void Uninstall(ILog log)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue("GalroDex", throwOnMissingValue: false);
        }
        catch (Exception e) { log.Error("autostart off", e); }
        // A missing shortcut or a failed delete is ignored.
        try { File.Delete(AppInfo.StartMenuShortcut); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        log.Info("uninstalled");
    }

    /// <summary>Delete the files in the install folder, skipping this process's own exe, then try to remove the
    /// folder itself. Errors are ignored.
    /// </summary>
    public static void RemoveProgramFolderAfterExit()
    {
        try
        {
            var dir = AppInfo.InstallDir;
            if (!Directory.Exists(dir)) return;
            // A running exe can't be deleted, so this process's own file is skipped.
            var currentExe = Path.GetFullPath(Application.ExecutablePath ?? "");
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (!string.Equals(Path.GetFullPath(file), currentExe, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            // The folder removal fails while the skipped exe remains; that failure is ignored.
            try { Directory.Delete(dir, true); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Signal a running copy to quit through its quit event, then wait up to about 15 seconds for its
    /// single-instance mutex to go away.
    /// </summary>
    public static void AskRunningCopyToQuit(ILog log)
    {
        try
        {
            // No quit event means no copy is running.
            if (!EventWaitHandle.TryOpenExisting(AppInfo.QuitEventName, out var quit)) return;
            using (quit) quit.Set();
            // 30 checks 500 ms apart make about 15 seconds.
            for (var i = 0; i < 30; i++)
            {
                // The mutex disappearing means the other copy has exited.
                if (!Mutex.TryOpenExisting(AppInfo.MutexName, out var held)) return;
                held.Dispose();
                Thread.Sleep(500);
            }
            log.Warn("running copy did not quit in time");
        }
        catch (Exception e) { log.Error("asking running copy to quit", e); }
    }

    /// <summary>True when this process is already running out of the install folder.</summary>
    public static bool IsRunningInstalled
    {
        get
        {
            // Both paths are made full and compared case-insensitively.
            var cur = Path.GetFullPath(Application.ExecutablePath ?? "");
            var inst = Path.GetFullPath(AppInfo.InstalledExe);
            return string.Equals(cur, inst, StringComparison.OrdinalIgnoreCase);
        }
    }
}
