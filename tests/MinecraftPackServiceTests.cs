using System.Text.Json.Nodes;

namespace WeldeLor.Tests;

public class MinecraftPackServiceTests
{
    private static string Mods(string folder) => Path.Combine(folder, "mods");
    private static string[] Jars(string folder) => Directory.GetFiles(Mods(folder), "*.jar").Select(Path.GetFileName).OrderBy(name => name).ToArray();

    /// <summary>A player instance with two mods and the tools folder holding the Ferium stand-in.</summary>
    private static (string Source, MinecraftSetupService Setup) Source()
    {
        var source = TestEnvironment.Temp();
        Directory.CreateDirectory(Mods(source));
        TestEnvironment.Jar(Path.Combine(Mods(source), "a.jar"));
        TestEnvironment.Jar(Path.Combine(Mods(source), "b.jar"));
        File.WriteAllText(Path.Combine(source, "loader-profile.txt"), "neoforge-21.4.156");
        var tools = TestEnvironment.Temp();
        TestEnvironment.Copy(TestEnvironment.StandIn, Path.Combine(tools, "ferium-4.7.1", "ferium.exe"));
        return (source, new MinecraftSetupService(tools));
    }

    /// <summary>
    /// The output_dir of the first profile in a draft's ferium.json.
    /// </summary>
    private static string Output(string draft) => JsonNode.Parse(File.ReadAllText(Path.Combine(draft, "ferium.json")))!["profiles"]![0]!["output_dir"]!.GetValue<string>();

    [Fact]
    public void IdentifiersRefuseOptionsUrlsAndParentFolders()
    {
        // Commas, semicolons, newlines and spaces all separate ids, ends are trimmed, and
        // owner/repo and numeric ids are kept.
        Assert.Equal(new[] { "sodium", "jei", "gorilla-devs/ferium", "238222" }, MinecraftPackService.ParseIdentifiers(" sodium, jei;gorilla-devs/ferium\n238222 "));
        // Option-like text, URLs, a path with .., or nothing but blanks must all be refused.
        foreach (var text in new[] { "--config-file x", "https://modrinth.com/mod/sodium", "owner/../repo", " " })
            Assert.Throws<InvalidDataException>(() => MinecraftPackService.ParseIdentifiers(text));
    }

    [Fact]
    public void LoaderVersionsAreFilteredByWorldAndOrderedByNumber()
    {
        // The list is unordered, holds 21.4.156 twice and mixes plain, beta and rc versions.
        var xml = "<metadata><versioning><versions>" + string.Concat(new[] { "21.4.9", "21.4.10-beta", "21.4.156", "21.1.77", "21.0.167", "26.3.1", "21.4.2-rc", "21.4.156" }.Select(version => $"<version>{version}</version>")) + "</versions></versioning></metadata>";

        // For 1.21.4 the leading "1." is dropped, so 21.4.* is kept, once each and sorted by
        // number: 156 before 10 before 9. 21.4.2-rc is not in the expected list.
        Assert.Equal(new[] { "neoforge-21.4.156", "neoforge-21.4.10-beta", "neoforge-21.4.9" }, MinecraftPackService.ParseLoaderVersions(xml, "1.21.4"));
        // A world such as 26.3 has no leading "1." and maps to 26.3.* as it is; 1.21 maps to
        // 21.0.*.
        Assert.Equal(new[] { "neoforge-26.3.1" }, MinecraftPackService.ParseLoaderVersions(xml, "26.3"));
        Assert.Equal(new[] { "neoforge-21.0.167" }, MinecraftPackService.ParseLoaderVersions(xml, "1.21"));
        // A pre-release game version is refused.
        Assert.Throws<InvalidDataException>(() => MinecraftPackService.ParseLoaderVersions(xml, "1.21.4-pre1"));
    }

    [Fact]
    public async Task DraftIsScannedByFeriumAndNeverOverwritten()
    {
        var (source, setup) = Source();
        var draft = Path.Combine(TestEnvironment.Temp(), "1.21.4");

        await MinecraftPackService.CreateDraftAsync(source, draft, "1.21.4", "Test", setup, new Progress<string>(), CancellationToken.None);

        Assert.Equal(new[] { "a.jar", "b.jar" }, Jars(draft));
        Assert.Equal(Mods(draft), Output(draft));
        Assert.Equal(2, JsonNode.Parse(File.ReadAllText(Path.Combine(draft, "ferium.json")))!["profiles"]![0]!["mods"]!.AsArray().Count);
        Assert.Equal("neoforge-21.4.156", File.ReadAllText(Path.Combine(draft, "loader-profile.txt")));
        // A second run on the same draft must fail with IOException and create no second folder.
        var again = await Assert.ThrowsAsync<IOException>(() => MinecraftPackService.CreateDraftAsync(source, draft, "1.21.4", "Test", setup, new Progress<string>(), CancellationToken.None));
        Assert.Equal("Ein Entwurf existiert bereits. Er wird nicht überschrieben.", again.Message);
        Assert.Equal(new[] { draft }, Directory.GetDirectories(Path.GetDirectoryName(draft)!));
    }

    [Fact]
    public async Task DraftGainsAddedModsAndManualChangesAreRescanned()
    {
        var (source, setup) = Source();
        var draft = Path.Combine(TestEnvironment.Temp(), "26.3");
        await MinecraftPackService.CreateDraftAsync(source, draft, "26.3", "Test", setup, new Progress<string>(), CancellationToken.None);

        await MinecraftPackService.UpdateDraftAsync(draft, MinecraftPackService.ParseIdentifiers("fabric-api gorilla-devs/example"), setup, new Progress<string>(), CancellationToken.None);

        Assert.Equal(new[] { "a.jar", "b.jar", "fabric-api.jar", "gorilla-devs-example.jar" }, Jars(draft));
        Assert.Equal(Mods(draft), Output(draft));
        // The update first keeps the draft as it was in a 26.3.backup-* folder beside it.
        Assert.Equal(new[] { "a.jar", "b.jar" }, Jars(Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(draft)!, "26.3.backup-*"))));

        File.Delete(Path.Combine(Mods(draft), "a.jar"));
        await setup.ConfigureFeriumAsync(await setup.EnsureFeriumAsync(new Progress<string>(), CancellationToken.None), draft, "26.3", "Test", new Progress<string>(), CancellationToken.None);
        // The count drops from four mods after the update to three, matching the jars now in mods,
        // so reconfiguring starts from a fresh mod list instead of adding to the old one.
        Assert.Equal(3, JsonNode.Parse(File.ReadAllText(Path.Combine(draft, "ferium.json")))!["profiles"]![0]!["mods"]!.AsArray().Count);
    }

    [Fact]
    public async Task ExportedReleaseIsWhatTheModServerThenServes()
    {
        var (draft, _) = Source();
        var output = TestEnvironment.Temp();

        var release = MinecraftPackService.ExportRelease(draft, output, "1.21.4", "neoforge-21.4.156", "1.0.1");

        // The release lands in <output>/minecraft/<version>.
        Assert.Equal(Path.Combine(output, "minecraft", "1.21.4"), release);
        var inventory = JsonNode.Parse(File.ReadAllText(Path.Combine(release, "inventory.json")))!.AsArray();
        Assert.Equal(new[] { "a.jar", "b.jar" }, inventory.Select(item => item!["file"]!.GetValue<string>()));
        // Each inventory entry carries the SHA-256 of its jar.
        Assert.Equal(TestEnvironment.Sha256(File.ReadAllBytes(Path.Combine(Mods(draft), "a.jar"))), inventory[0]!["sha256"]!.GetValue<string>());
        // An existing release folder for the world is never overwritten, even for a different pack
        // version.
        Assert.Throws<IOException>(() => MinecraftPackService.ExportRelease(draft, output, "1.21.4", "neoforge-21.4.156", "1.0.2"));
        // A pack version such as ../1 is refused.
        Assert.Throws<InvalidDataException>(() => MinecraftPackService.ExportRelease(draft, TestEnvironment.Temp(), "1.21.4", "neoforge-21.4.156", "../1"));

        using var server = new LocalServer();
        // Every file of the release is served under the path the manifest URL uses.
        foreach (var file in Directory.GetFiles(release)) server.Files["/minecraft/1.21.4/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
        using var sync = new ModSyncService("minecraft", Path.Combine(TestEnvironment.Temp(), "state.json"));
        var manifest = await sync.GetManifestAsync(server.Url("/minecraft/1.21.4/manifest.json"), CancellationToken.None);
        Assert.Equal(("1.0.1", "neoforge-21.4.156"), (manifest.ModpackVersion, manifest.LoaderVersion));
        var player = TestEnvironment.Temp();
        // The exported release must install into an empty player mods folder with the same two
        // jars.
        await sync.SynchronizeAsync(new Uri(server.Url("/minecraft/1.21.4/manifest.json")), manifest, Mods(player), true, new Progress<int>(), CancellationToken.None);
        Assert.Equal(new[] { "a.jar", "b.jar" }, Jars(player));
    }
}
