using Microsoft.Win32;

namespace WeldeLor.Tests;

public class SevenDaysTests
{
    private static string Game(string steam, string branch)
    {
        var exe = TestEnvironment.Copy(TestEnvironment.StandIn, Path.Combine(steam, "steamapps", "common", "7 Days To Die", "7DaysToDie.exe"));
        // The app manifest in steamapps carries the branch as UserConfig/BetaKey; each call
        // overwrites it, so a test can switch branches for the same game.
        File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_251570.acf"), "\"AppState\"\n{\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"" + branch + "\"\n\t}\n}\n");
        return exe;
    }

    private static string[] Log(string exe) => File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe)!, "7DaysToDie-stand-in.log"));

    [Fact]
    public void WindowShowsTheGameFoundThroughSteamWithItsBranchAndTheSavedSettings()
    {
        // The registry names a Steam root without the game; libraryfolders.vdf leads to the library
        // that has it. Mono keeps the registry under HOME, which test.runsettings points into /tmp.
        Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/");
        var steam = TestEnvironment.Temp();
        var library = TestEnvironment.Temp();
        var exe = Game(library, "latest_experimental");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) key.SetValue("SteamPath", steam);
        // SeparateProfile is saved so the window has to show the stored mode rather than its
        // default.
        SettingsStore.Save(new LauncherSettings { ManifestUrl = "http://127.0.0.1:1/manifest.json", InstallationMode = ModInstallationMode.SeparateProfile });

        using var form = Ui.Show(new MainForm());

        // The text boxes, in order, hold the found executable and the saved manifest URL.
        Assert.Equal(new[] { exe, "http://127.0.0.1:1/manifest.json" }, Ui.All<TextBox>(form).Select(box => box.Text));
        Assert.Equal("Steam-Zweig: latest_experimental", Ui.Status(form, "Steam-Zweig"));
        // The combo's index equals the enum's value, which the update test relies on when it sets
        // the index from ModInstallationMode.
        Assert.Equal(1, Ui.All<ComboBox>(form).Single().SelectedIndex);
    }

    [Fact]
    public void SelectedBranchComesFromTheAppManifest()
    {
        var library = TestEnvironment.Temp();
        var exe = Game(library, "alpha21");
        Assert.Equal("alpha21", SteamLocator.GetSelectedBranch(exe));
        // An empty BetaKey is reported as public, and a missing app manifest as the fixed text
        // nicht prüfbar.
        Game(library, "");
        Assert.Equal("public", SteamLocator.GetSelectedBranch(exe));
        File.Delete(Path.Combine(library, "steamapps", "appmanifest_251570.acf"));
        Assert.Equal("nicht prüfbar", SteamLocator.GetSelectedBranch(exe));
    }

    [Fact]
    public void UpdateAndStartInstallsThePackIntoTheChosenModsFolderAndStartsTheGame()
    {
        var exe = Game(TestEnvironment.Temp(), "public");
        var mods = Path.Combine(Path.GetDirectoryName(exe)!, "Mods");
        Directory.CreateDirectory(Path.Combine(mods, "OldMod"));
        File.WriteAllText(Path.Combine(mods, "OldMod", "ModInfo.xml"), "<xml/>");
        var pack = TestEnvironment.Zip(("Mods/ModA/ModInfo.xml", "<xml/>"), ("Mods/ModB/ModInfo.xml", "<xml/>"));
        using var server = new LocalServer();
        server.Files["/Zalmemex-Modpack.zip"] = pack;
        server.Add("/manifest.json", TestEnvironment.Manifest("7dtd", "V2.0", pack, modpackVersion: "2.0.1"));
        // No installation mode is saved, so the first run installs into the Mods folder beside the
        // game.
        SettingsStore.Save(new LauncherSettings { GameExecutable = exe, ManifestUrl = server.Url("/manifest.json") });
        using var form = Ui.Show(new MainForm());

        Ui.Click(form, "Aktualisieren und Spiel starten");
        // Click returns once the buttons are unlocked, but the game's log may appear later, so
        // this waits for it separately.
        Ui.WaitFor(() => File.Exists(Path.Combine(mods, "..", "7DaysToDie-stand-in.log")));
        Assert.Equal(new[] { "ModA", "ModB" }, Directory.GetDirectories(mods).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Contains(Directory.GetDirectories(LauncherPaths.BackupDirectory), backup => Directory.Exists(Path.Combine(backup, "OldMod")));
        // With Eac false in the manifest the game is started with -noeac, and the second log line
        // lists the mods it sees.
        Assert.EndsWith("arguments: -noeac", Log(exe)[0]);
        Assert.EndsWith(": ModA, ModB", Log(exe)[1]);
        Assert.Equal("Modpack 2.0.1 ist installiert. 7 Days to Die wurde gestartet.", Ui.Status(form, "Modpack"));

        // Switching to a separate profile installs the pack into LauncherPaths.ModsDirectory and
        // starts the game with -UserDataFolder set to the profile root; the choice is saved.
        Ui.All<ComboBox>(form).Single().SelectedIndex = (int)ModInstallationMode.SeparateProfile;
        Ui.Click(form, "Aktualisieren und Spiel starten");
        Ui.WaitFor(() => Log(exe).Length == 4);
        Assert.Equal(new[] { "ModA", "ModB" }, Directory.GetDirectories(LauncherPaths.ModsDirectory).Select(Path.GetFileName).OrderBy(name => name));
        Assert.EndsWith("arguments: -UserDataFolder=" + LauncherPaths.ProfileRoot + " -noeac", Log(exe)[2]);
        Assert.Equal(ModInstallationMode.SeparateProfile, SettingsStore.Load().InstallationMode);

        // The pack is current now: the game starts without another download.
        Ui.Click(form, "Aktualisieren und Spiel starten");
        Ui.WaitFor(() => Log(exe).Length == 6);
        // The third click downloads nothing: two pack requests in all, one for each installation
        // target.
        Assert.Equal(2, server.Requests.Count(path => path == "/Zalmemex-Modpack.zip"));
    }

    [Fact]
    public void AnEmptyManifestUrlIsRefusedAndNothingChanges()
    {
        var exe = Game(TestEnvironment.Temp(), "public");
        SettingsStore.Save(new LauncherSettings { GameExecutable = exe, ManifestUrl = "" });
        using var form = Ui.Show(new MainForm());

        Ui.Click(form, "Aktualisieren und Spiel starten");

        Assert.StartsWith("Manifest-URL ist ungültig", Ui.Status(form, "Manifest-URL ist"));
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "Mods")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "7DaysToDie-stand-in.log")));
    }

    [Fact]
    public void SteamPageButtonHandsTheGamePageToSteam()
    {
        // Mono shell-executes a link through a program of that name on PATH: Steam's stand-in here.
        var bin = TestEnvironment.Temp();
        var opened = Path.Combine(bin, "opened");
        var steam = Path.Combine(bin, "steam:", "nav", "games", "details", "251570");
        Directory.CreateDirectory(Path.GetDirectoryName(steam)!);
        // The script writes its own invocation path into opened, which the test then searches for
        // the Steam URL.
        File.WriteAllText(steam, "#!/bin/sh\necho \"$0\" > \"" + opened + "\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + steam + "\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var form = Ui.Show(new MainForm());

        Ui.Click(form, "Steam-Seite öffnen");

        Ui.WaitFor(() => File.Exists(opened));
        Assert.Contains("steam://nav/games/details/251570", File.ReadAllText(opened));
    }
}
