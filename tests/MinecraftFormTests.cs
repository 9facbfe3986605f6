using System.Text.Json.Nodes;

namespace WeldeLor.Tests;

public class MinecraftFormTests
{
    private static readonly string MinecraftRoot = Path.Combine(TestEnvironment.Home, "config", ".minecraft");
    private static string Instance(string version) => Path.Combine(LauncherPaths.Root, "Minecraft", version);

    private static MinecraftForm World(int index)
    {
        var form = Ui.Show(new MinecraftForm());
        // Setting the index makes the form load that world's URL, mods and status.
        Ui.All<ComboBox>(form).Single().SelectedIndex = index;
        return form;
    }

    [Fact]
    public void WorldChoiceShowsItsManifestUrlModsAndFeriumState()
    {
        var settings = SettingsStore.Load();
        settings.MinecraftManifestUrls["1.21.4"] = "http://127.0.0.1:1/alt.json";
        // With no saved URL, switching to 26.3 must show the built-in default.
        settings.MinecraftManifestUrls.Remove("26.3");
        SettingsStore.Save(settings);
        Directory.CreateDirectory(Path.Combine(Instance("1.21.4"), "mods"));
        // Written as b then a, but listed sorted.
        foreach (var jar in new[] { "b.jar", "a.jar" }) TestEnvironment.Jar(Path.Combine(Instance("1.21.4"), "mods", jar));

        using var form = World(1);
        Assert.Equal("http://127.0.0.1:1/alt.json", Ui.All<TextBox>(form).Single().Text);
        Assert.Equal(new[] { "a.jar", "b.jar" }, Ui.All<ListBox>(form).Single().Items.Cast<string>());
        Assert.StartsWith("1.21.4 · Ferium-Profil: nicht eingerichtet · Auto-Update: AUS", Ui.Status(form, "1.21.4 ·"));

        Ui.All<ComboBox>(form).Single().SelectedIndex = 0;
        Assert.Equal("https://mods.game-server.example/minecraft/26.3/manifest.json", Ui.All<TextBox>(form).Single().Text);
    }

    [Fact]
    public void UpdateCheckReportsTheReleaseAndOnlyA404AsNotYetOnline()
    {
        var pack = TestEnvironment.Zip(("mods/a.jar", "a"));
        using var server = new LocalServer();
        server.Add("/minecraft/1.21.4/manifest.json", TestEnvironment.Manifest("minecraft", "1.21.4", pack, "neoforge-21.4.156", "3.0.0"));
        server.Status["/broken/manifest.json"] = 500;
        using var form = World(1);
        var manifest = Ui.All<TextBox>(form).Single();

        manifest.Text = server.Url("/minecraft/1.21.4/manifest.json");
        Ui.Click(form, "Update prüfen");
        // Nothing is installed, so the pack counts as an update and the loader as needing
        // installation.
        Assert.StartsWith("Modpack 3.0.0: Update verfügbar · NeoForge neoforge-21.4.156: Installation/Wechsel erforderlich.", Ui.Status(form, "Modpack 3.0.0"));

        manifest.Text = server.Url("/minecraft/1.21.4/missing.json");
        Ui.Click(form, "Update prüfen");
        // The missing path gives a 404, the only status reported as "not yet online".
        Assert.Equal(MinecraftForm.GetMissingReleaseMessage("1.21.4"), Ui.Status(form, "Das Minecraft-Modpack für"));

        manifest.Text = server.Url("/broken/manifest.json");
        Ui.Click(form, "Update prüfen");
        // A 500 shows the HTTP error instead of the missing-release text.
        Assert.Contains("500", Ui.Status(form, "Response status code"));
        Assert.Equal("", Ui.Status(form, "Das Minecraft-Modpack für"));
        // The URL is saved even though the check failed, so it is stored before the fetch.
        Assert.Equal(server.Url("/broken/manifest.json"), SettingsStore.Load().MinecraftManifestUrls["1.21.4"]);
    }

    [Fact]
    public void LauncherProfileIsSetUpForTheInstanceWithItsServer()
    {
        var instance = Instance("26.3");
        Directory.CreateDirectory(Path.Combine(instance, "mods"));
        // The loader named here must appear as lastVersionId in the new launcher profile.
        File.WriteAllText(Path.Combine(instance, "loader-profile.txt"), "neoforge-26.3.2\n");
        TestEnvironment.Loader(MinecraftRoot, "neoforge-26.3.2", "26.3");
        // The file already holds a settings block, next to an empty profiles object.
        File.WriteAllText(Path.Combine(MinecraftRoot, "launcher_profiles.json"), "{\"profiles\":{},\"settings\":{\"locale\":\"de-de\"}}");
        using var form = World(0);

        Ui.Click(form, "Launcher-Profil einrichten");

        var profile = JsonNode.Parse(File.ReadAllText(Path.Combine(MinecraftRoot, "launcher_profiles.json")))!["profiles"]!["zalmemex-26.3"]!;
        Assert.Equal(("Selvotia – Aktuelle Welt (26.3)", "neoforge-26.3.2", instance), (profile["name"]!.GetValue<string>(), profile["lastVersionId"]!.GetValue<string>(), profile["gameDir"]!.GetValue<string>()));
        // servers.dat in the instance must equal what AddServer returns from these starting bytes
        // for 26.3.
        Assert.Equal(MinecraftServers.AddServer(new byte[] { 10, 0, 0, 0 }, "26.3"), File.ReadAllBytes(Path.Combine(instance, "servers.dat")));
    }

    [Fact]
    public void LauncherButtonStartsTheOfficialLauncher()
    {
        var launcher = TestEnvironment.Copy(TestEnvironment.StandIn, Path.Combine(TestEnvironment.Home, "local", "Programs", "Minecraft Launcher", "MinecraftLauncher.exe"));
        // The launcher is found under local/Programs/Minecraft Launcher in the test home.
        Assert.Equal(launcher, MinecraftLauncher.FindLaunchCommand().FileName);
        using var form = World(1);

        Ui.Click(form, "Minecraft-Launcher öffnen");

        Ui.WaitFor(() => File.Exists(Path.Combine(MinecraftRoot, "launcher-stand-in.log")));
        Assert.StartsWith("Start des Minecraft-Launchers angefordert.", Ui.Status(form, "Start des"));
    }

    [Fact]
    public void AutoUpdateIsSwitchedOffAndTheFeriumSetupRemoved()
    {
        var settings = SettingsStore.Load();
        settings.MinecraftAutoUpdates["1.21.4"] = true;
        SettingsStore.Save(settings);
        Directory.CreateDirectory(Instance("1.21.4"));
        File.WriteAllText(FeriumService.ConfigPath(Instance("1.21.4")), "{}");
        using var form = World(1);

        Ui.Click(form, "Auto-Update ausschalten");
        Assert.False(SettingsStore.Load().IsMinecraftAutoUpdateEnabled("1.21.4"));
        // Once off, the button offers to set up and switch on again.
        Assert.Single(Ui.All<Button>(form), button => button.Text == "Auto-Update einrichten & einschalten");

        Ui.Click(form, "Ferium-Einrichtung entfernen");
        Assert.False(File.Exists(FeriumService.ConfigPath(Instance("1.21.4"))));
        // With the config gone, the remove button is disabled.
        Assert.False(Ui.All<Button>(form).Single(button => button.Text == "Ferium-Einrichtung entfernen").Enabled);
    }
}
