/*
 * Starts the Windows Forms app by setting up configuration and logging, then running the game
 * selection form until it closes. SettingsStore loads LauncherSettings from JSON, falling back to
 * defaults when the file is missing, null or unreadable. It saves files by writing a temp file and
 * renaming it over the target, a helper ModSyncService also uses for its state file.
 */
using System.Text.Json;

namespace WeldeLor;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded COM apartment on the UI thread, for dialogs and the
    /// clipboard.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        LauncherLogger.Initialize();
        LauncherLogger.Info("Launcher gestartet.");
        Application.Run(new GameSelectionForm());
    }
}

internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static LauncherSettings Load()
    {
        LauncherPaths.EnsureDirectories();
        try
        {
            if (File.Exists(LauncherPaths.SettingsFile))
            {
                // A file containing JSON null deserializes to null, which also falls back to
                // defaults.
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(LauncherPaths.SettingsFile), Options) ?? new();
            }
        }
        catch (Exception exception)
        {
            LauncherLogger.Error("Einstellungen konnten nicht geladen werden; Standardwerte werden verwendet.", exception);
        }

        return new();
    }

    public static void Save(LauncherSettings settings)
    {
        LauncherPaths.EnsureDirectories();
        WriteAtomically(LauncherPaths.SettingsFile, JsonSerializer.Serialize(settings, Options));
    }

    /// <summary>
    /// The temp file sits beside the target, so the overwriting move replaces it in one step and
    /// readers see old or new content, never a partial write. finally removes the temp file if
    /// writing or moving failed.
    /// </summary>
    public static void WriteAtomically(string targetPath, string content)
    {
        var temporary = targetPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, content);
            File.Move(temporary, targetPath, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
