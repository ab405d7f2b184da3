using System.Text.Json;

namespace GalroDex.App;

/// <summary>
/// Preferences that this Windows client wants to remember about itself. Every property that needs one
/// has a default, so a missing or older settings file simply falls back to the defaults.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // --- startup & tray ------------------------------------------------------

    /// <summary>Launch at Windows sign-in.</summary>
    public bool StartWithWindows { get; set; } = true;

    /// <summary>Whether a sign-in launch stays in the tray.</summary>
    public bool StartMinimized { get; set; } = true;

    /// <summary>Desktop notifications when mail arrives.</summary>
    public bool Notifications { get; set; } = true;

    /// <summary>True keeps mail alive in the tray when the window is closed.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>Whether we have already told the user the first time they close the window.</summary>
    public bool ToldAboutTray { get; set; }

    // --- window --------------------------------------------------------------

    public int WindowW { get; set; }
    public int WindowH { get; set; }
    public bool WindowMax { get; set; }
    /// <summary>
    /// Defaults to int.MinValue, not 0, so a position never saved stays distinct from the screen
    /// origin.
    /// </summary>
    public int WindowX { get; set; } = int.MinValue;
    public int WindowY { get; set; } = int.MinValue;

    // --- mailbox layout ------------------------------------------------------

    /// <summary>Scope restored when the window returns.</summary>
    public string LastScope { get; set; }

    public int SidebarWidth { get; set; } = 250;
    public int ListWidth { get; set; } = 400;

    public static Settings Load()
    {
        try
        {
            // A file holding just null deserializes to null, which also falls back to the
            // defaults.
            if (File.Exists(AppInfo.SettingsFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(AppInfo.SettingsFile), J) ?? new Settings();
        }
        catch { /* corrupt or incompatible settings — start with the defaults */ }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            // Creating the directory first lets a save succeed when the data directory does not
            // exist yet.
            Directory.CreateDirectory(AppInfo.DataDir);
            string tmp = AppInfo.SettingsFile + ".new";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, J));
            // Writing to a side file and then moving it over means an interrupted write leaves the
            // previous settings intact.
            File.Move(tmp, AppInfo.SettingsFile, overwrite: true);
        }
        catch { /* never lose the app over an unwritable settings file */ }
    }
}
