/*
 * Checks start-up pieces: where logs go and how many are kept, the hub's buttons, the guide's
 * tabs, and saving and loading settings. All paths rest on TestEnvironment.Home, so LauncherPaths
 * must resolve below it.
 */
namespace WeldeLor.Tests;

public class HubTests
{
    [Fact]
    public void StartLogsUnderLocalApplicationDataAndOpensTheHub()
    {
        // Sets up the WinForms configuration before any form is created.
        ApplicationConfiguration.Initialize();
        LauncherLogger.Initialize();
        LauncherLogger.Info("Launcher gestartet.");

        Assert.Equal(Path.Combine(TestEnvironment.Home, "local", "WeldeLor", "Logs"), LauncherPaths.LogDirectory);
        Assert.Contains(Directory.GetFiles(LauncherPaths.LogDirectory, "launcher-*.log"), log => File.ReadAllText(log).Contains("[INFO] Launcher gestartet."));
        using var hub = Ui.Show(new GameSelectionForm());
        Assert.Equal("Selvotia • Game Hub", hub.Text);
        // Only the first line of each button text is compared, since the texts are split at '\n'.
        Assert.Equal(new[] { "7 DAYS TO DIE", "MINECRAFT", "Anleitung & Hilfe" }, Ui.All<Button>(hub).Select(button => button.Text.Split('\n')[0]));
    }

    [Fact]
    public void LoggerKeepsTheTenNewestLogs()
    {
        LauncherLogger.Info("aktuell");
        // Twelve old logs aged one to twelve days plus the current one make thirteen; keeping ten
        // leaves the current log and old-01 to old-09, so old-10 to old-12 are removed.
        for (var age = 1; age <= 12; age++)
        {
            var log = Path.Combine(LauncherPaths.LogDirectory, $"launcher-old-{age:00}.log");
            File.WriteAllText(log, "alt");
            File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddDays(-age));
        }

        // Pruning happens in Initialize, so the old files written above are trimmed here.
        LauncherLogger.Initialize();

        var logs = Directory.GetFiles(LauncherPaths.LogDirectory, "launcher-*.log").Select(Path.GetFileName).ToList();
        Assert.Equal(10, logs.Count);
        Assert.Contains("launcher-old-09.log", logs);
        Assert.DoesNotContain("launcher-old-10.log", logs);
    }

    [Fact]
    public void GuideShowsItsFourTabs()
    {
        using var guide = Ui.Show(new GuideForm());

        Assert.Equal(new[] { "Minecraft starten", "Knöpfe & eigene Daten", "Ferium & Server-Updates", "Probleme & 7 Days" },
            Ui.All<TabControl>(guide).Single().TabPages.Cast<TabPage>().Select(page => page.Text));
        Assert.StartsWith("Minecraft auf einem neuen PC\n\n1. Installiere", Ui.All<RichTextBox>(guide).First().Text);
    }

    [Fact]
    public void SettingsRoundTripAndFallBackToDefaults()
    {
        var settings = new LauncherSettings { ManifestUrl = "http://127.0.0.1:1/m.json", GameExecutable = "/spiel/7DaysToDie.exe", InstallationMode = ModInstallationMode.SeparateProfile };
        settings.MinecraftManifestUrls["1.21.4"] = "http://127.0.0.1:1/mc.json";
        settings.MinecraftAutoUpdates["26.3"] = true;
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal(("http://127.0.0.1:1/m.json", "/spiel/7DaysToDie.exe", ModInstallationMode.SeparateProfile), (loaded.ManifestUrl, loaded.GameExecutable, loaded.InstallationMode));
        Assert.Equal("http://127.0.0.1:1/mc.json", loaded.MinecraftManifestUrls["1.21.4"]);
        Assert.True(loaded.IsMinecraftAutoUpdateEnabled("26.3"));
        // A world without an entry reads as switched off.
        Assert.False(loaded.IsMinecraftAutoUpdateEnabled("1.21.4"));
        // Saving must leave no settings.json.tmp-* file in the root.
        Assert.Empty(Directory.GetFiles(LauncherPaths.Root, "settings.json.tmp-*"));

        // Both a JSON null and malformed text load as defaults rather than throwing.
        foreach (var broken in new[] { "null", "{ kaputt" })
        {
            File.WriteAllText(LauncherPaths.SettingsFile, broken);
            Assert.Equal("https://packs.example/manifest.json", SettingsStore.Load().ManifestUrl);
        }
    }
}
