/*
 * Tests FeriumService.PrepareCoreAsync with a fake tool runner given to its constructor, which
 * edits the config named in the arguments as a scan would and runs a given action for any other
 * command. Each test builds a temp instance with a mods folder of jars and then checks the written
 * config, the mods folder and the folders beside it. A short scan, an unknown file in the tool
 * output, a wrong own-mod hash, an empty instance or an upgrade that leaves no jars must leave the
 * instance as it was, while a good upgrade swaps in the new jars, puts the own mod back and keeps
 * the old folder and state.json as a backup.
 */
using System.Text.Json.Nodes;

namespace WeldeLor.Tests;

public class FeriumServiceTests
{
    /// <summary>
    /// own.jar is written with these bytes, and by default their SHA-256 is the expected hash in
    /// the own-mod table.
    /// </summary>
    private static readonly byte[] OwnMod = TestEnvironment.Zip(("own", "eigene Mod"));

    /// <summary>
    /// Makes a fresh temp instance whose mods folder holds one jar per name; with no names the mods
    /// folder is empty.
    /// </summary>
    private static string Instance(params string[] jars)
    {
        var instance = TestEnvironment.Temp();
        Directory.CreateDirectory(Path.Combine(instance, "mods"));
        foreach (var jar in jars) TestEnvironment.Jar(Path.Combine(instance, "mods", jar), jar);
        return instance;
    }

    /// <summary>
    /// The first profile of the config, the one every assertion reads.
    /// </summary>
    private static JsonNode Profile(string config) => JsonNode.Parse(File.ReadAllText(config))!["profiles"]![0]!;

    /// <summary>
    /// Stands in for the tool: scan adds a profile mod per jar it sees (or as many as given), upgrade
    /// runs the given change on the output folder.
    /// </summary>
    private static FeriumService Ferium(int? scanned = null, string output = "", Action<string>? upgrade = null, string? ownHash = null) => new(
        (_, arguments, _) =>
        {
            var config = JsonNode.Parse(File.ReadAllText(arguments[1]))!;
            var folder = config["profiles"]![0]!["output_dir"]!.GetValue<string>();
            if (arguments[2] == "scan")
            {
                // A given count adds that many mods named mod1 and up, whatever lies in the
                // folder; null adds one per jar. With scanned 1 and two foreign jars the service
                // sees one mod of two.
                for (var i = scanned ?? Directory.GetFiles(folder, "*.jar").Length; i > 0; i--) config["profiles"]![0]!["mods"]!.AsArray().Add(new JsonObject { ["name"] = "mod" + i });
                File.WriteAllText(arguments[1], config.ToJsonString());
            }
            else upgrade?.Invoke(folder);
            // Returned as the tool's console text, so a test can inject a line such as "Unknown
            // file: b.jar".
            return Task.FromResult(output);
        },
        new Dictionary<string, string> { ["own.jar"] = ownHash ?? TestEnvironment.Sha256(OwnMod) }, () => { });

    [Fact]
    public async Task AScanThatMapsEveryJarWritesTheConfigForTheModsFolder()
    {
        var instance = Instance("a.jar", "b.jar");

        // With false only a scan runs: the config is written, and no backup folder appears.
        await Ferium().PrepareCoreAsync("ferium.exe", instance, "1.21.4", false, CancellationToken.None);

        var profile = Profile(FeriumService.ConfigPath(instance));
        // Two jars give two profile mods, and the loader is written as NeoForge.
        Assert.Equal((Path.Combine(instance, "mods"), "1.21.4", "NeoForge", 2), (profile["output_dir"]!.GetValue<string>(), profile["game_version"]!.GetValue<string>(), profile["mod_loader"]!.GetValue<string>(), profile["mods"]!.AsArray().Count));
        // Only mods exists in the instance, so a scan alone makes no backup.
        Assert.Equal(new[] { Path.Combine(instance, "mods") }, Directory.GetDirectories(instance));
    }

    [Fact]
    public async Task AnIncompleteScanAnUnknownFileOrAForeignOwnModChangesNothing()
    {
        var instance = Instance("a.jar", "b.jar");
        File.WriteAllBytes(Path.Combine(instance, "mods", "own.jar"), OwnMod);

        // Three jars lie in mods, but the message counts two, so own.jar, listed in the own-mod
        // table, is left out of the total; the scan's single mod gives 1/2.
        var missed = await Assert.ThrowsAsync<InvalidDataException>(() => Ferium(scanned: 1).PrepareCoreAsync("ferium.exe", instance, "1.21.4", false, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => Ferium(output: "Unknown file: b.jar").PrepareCoreAsync("ferium.exe", instance, "1.21.4", false, CancellationToken.None));
        // ownHash replaces the expected hash, so the real SHA-256 of own.jar no longer matches.
        var own = await Assert.ThrowsAsync<InvalidDataException>(() => Ferium(ownHash: new string('0', 64)).PrepareCoreAsync("ferium.exe", instance, "1.21.4", true, CancellationToken.None));
        // An instance without any jars fails with InvalidOperationException instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Ferium().PrepareCoreAsync("ferium.exe", Instance(), "1.21.4", false, CancellationToken.None));

        Assert.StartsWith("Ferium konnte nicht alle Mods eindeutig zuordnen (1/2).", missed.Message);
        Assert.Equal("Die eigene Mod hat eine unbekannte Prüfsumme: own.jar", own.Message);
        // None of the four failures left a config, a backup folder or a moved jar.
        Assert.False(File.Exists(FeriumService.ConfigPath(instance)));
        Assert.Equal(new[] { Path.Combine(instance, "mods") }, Directory.GetDirectories(instance));
        Assert.Equal(new[] { "a.jar", "b.jar", "own.jar" }, Directory.GetFiles(Path.Combine(instance, "mods")).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public async Task UpgradeSwapsInTheNewModsKeepingABackupWithItsState()
    {
        // state.json starts in the instance root to check where it goes after the upgrade.
        var instance = Instance("a.jar");
        File.WriteAllBytes(Path.Combine(instance, "mods", "own.jar"), OwnMod);
        File.WriteAllText(Path.Combine(instance, "state.json"), "{}");

        // The own mod is kept out of the tool's reach and back in place afterwards.
        await Ferium(scanned: 1, upgrade: folder => { Assert.False(File.Exists(Path.Combine(folder, "own.jar"))); File.Delete(Path.Combine(folder, "a.jar")); TestEnvironment.Jar(Path.Combine(folder, "b.jar")); })
            .PrepareCoreAsync("ferium.exe", instance, "26.3", true, CancellationToken.None);

        // b.jar came from the upgrade and own.jar was put back afterwards; a.jar is gone.
        Assert.Equal(new[] { "b.jar", "own.jar" }, Directory.GetFiles(Path.Combine(instance, "mods")).Select(Path.GetFileName).OrderBy(name => name));
        // Exactly one backup folder, holding the mods as they were before, own.jar included.
        var backup = Assert.Single(Directory.GetDirectories(instance, "mods.before-ferium-*"));
        Assert.Equal(new[] { "a.jar", "own.jar" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(name => name));
        // The state file travels with the backup as <backup>.state.json and leaves the instance
        // root.
        Assert.True(File.Exists(backup + ".state.json"));
        Assert.False(File.Exists(Path.Combine(instance, "state.json")));
        Assert.Equal(Path.Combine(instance, "mods"), Profile(FeriumService.ConfigPath(instance))["output_dir"]!.GetValue<string>());
    }

    [Fact]
    public async Task AnUpgradeThatLeavesNoJarsFails()
    {
        var instance = Instance("a.jar");

        // The upgrade deletes the only jar, so nothing would be left to install.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Ferium(upgrade: folder => File.Delete(Path.Combine(folder, "a.jar"))).PrepareCoreAsync("ferium.exe", instance, "26.3", true, CancellationToken.None));

        Assert.Equal("Ferium hat keine Mod-JARs bereitgestellt. Vorhandene Mods bleiben unverändert.", error.Message);
        // The failed upgrade still leaves a.jar in place and creates no backup folder.
        Assert.True(File.Exists(Path.Combine(instance, "mods", "a.jar")));
        Assert.Equal(new[] { Path.Combine(instance, "mods") }, Directory.GetDirectories(instance));
    }
}
