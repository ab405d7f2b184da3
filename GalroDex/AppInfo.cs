using System.Reflection;

namespace GalroDex.App;

/// <summary>
/// Runtime identity and well-known locations. Data paths live under
/// %LOCALAPPDATA%\GalroDex, where we keep session.dat, settings.json, logs, the cache and the
/// WebView2 user data folder.
///
/// "Version" is read from the assembly metadata (major.minor.build).
/// </summary>
internal static class AppInfo
{
    public const string Name = "GalroDex";
    public const string Publisher = "MelvaFen Inc";
    public const string ExeName = "GalroDex.exe";

    /// <summary>Mail host.</summary>
    public const string Host = GalroDex.Core.Api.MailApi.DefaultHost;
    /// <summary>
    /// Constant concatenation, so these always follow DefaultHost; GALRODEX_HOST does not change
    /// them.
    /// </summary>
    public const string WebMail = Host + "/app/";
    public const string TermsUrl = Host + "/app/terms";

    /// <summary>The webmail every MailApi talks to: GALRODEX_HOST when it is set, else MailApi's own default.</summary>
    public static string ApiHost => Environment.GetEnvironmentVariable("GALRODEX_HOST") is { Length: > 0 } h ? h : Host;

    public static string Version
    {
        get
        {
            Version? v = Assembly.GetExecutingAssembly().GetName().Version;
            // Only major, minor and build are shown. "1.0.0" is used when the assembly carries no
            // version.
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Identifies this client to the server.</summary>
    public static string UserAgent =>
        GalroDex.Core.Api.MailApi.WindowsUserAgent(Version,
            Environment.OSVersion.Version,
            Environment.Is64BitOperatingSystem);

    // --- paths ---------------------------------------------------------------

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
    /// <summary>
    /// All of these sit under DataDir, per user and per machine.
    /// </summary>
    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string CacheDir => Path.Combine(DataDir, "cache");
    public static string WebViewDir => Path.Combine(DataDir, "webview");
    public static string SessionFile => Path.Combine(DataDir, "session.dat");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>
    /// Where the app lives once it has been installed.
    /// </summary>
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);
    public static string InstalledExe => Path.Combine(InstallDir, ExeName);

    /// <summary>
    /// This is the per-user Start Menu programs folder.
    /// </summary>
    public static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{Name}.lnk");

    // --- single-instance protocol -------------------------------------------

    /// <summary>Names of the mutex and events used to keep a single running instance.</summary>
    public static string MutexName => $@"Local\MelvaFen.{Name}.Instance";
    /// <summary>
    /// The "Local\" prefix scopes these names to the current session, so other sessions can run
    /// their own instance.
    /// </summary>
    public static string ShowEventName => $@"Local\MelvaFen.{Name}.Show";
    public static string QuitEventName => $@"Local\MelvaFen.{Name}.Quit";
}
