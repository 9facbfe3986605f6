namespace WeldeLor;

/// <summary>
/// All per-user launcher data lives under %LOCALAPPDATA%\WeldeLor, so nothing needs write access to
/// the game or install folders.
/// </summary>
internal static class LauncherPaths
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WeldeLor");
    /// <summary>
    /// ProfileRoot is nested under Root. Creating it also creates Profiles and Zalmemex, but not
    /// Mods.
    /// </summary>
    public static readonly string ProfileRoot = Path.Combine(Root, "Profiles", "Zalmemex", "UserData");
    public static readonly string ModsDirectory = Path.Combine(ProfileRoot, "Mods");
    public static readonly string SettingsFile = Path.Combine(Root, "settings.json");
    public static readonly string StateFile = Path.Combine(Root, "state.json");
    public static readonly string LogDirectory = Path.Combine(Root, "Logs");
    public static readonly string BackupDirectory = Path.Combine(Root, "Backups");

    /// <summary>
    /// CreateDirectory does nothing if a folder already exists, so this is safe to call on every
    /// log write.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ProfileRoot);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(BackupDirectory);
    }
}
