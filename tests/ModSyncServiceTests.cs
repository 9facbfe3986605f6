/*
 * Tests ModSyncService against a LocalServer: manifests are validated before any download, and a
 * pack is installed into a mods folder with the old content backed up and the install recorded in
 * a state file. Packs whose size, hash or archive layout do not fit the game are rejected without
 * changing anything. Install is the shared path for the sync tests: fetch and validate the
 * manifest, optionally alter it, then synchronize.
 */
using System.Text.Json.Nodes;

namespace WeldeLor.Tests;

public class ModSyncServiceTests
{
    private static readonly byte[] MinecraftPack = TestEnvironment.Zip(("mods/a.jar", "a"), ("mods/b.jar", "b"));

    /// <summary>Serves the pack with its manifest and installs it the way the windows do.</summary>
    private static async Task<string> Install(string game, byte[] pack, string mods, string? state = null, Action<ModManifest>? change = null)
    {
        using var server = new LocalServer();
        var version = game == "minecraft" ? "1.21.4" : "V2";
        var manifestJson = TestEnvironment.Manifest(game, version, pack, game == "minecraft" ? "neoforge-21.4.156" : "");
        // The pack is served at whatever downloadPath the generated manifest names, which differs
        // between minecraft and other games.
        server.Files[JsonNode.Parse(manifestJson)!["file"]!["downloadPath"]!.GetValue<string>()] = pack;
        server.Add("/manifest.json", manifestJson);
        // Without a given state file each call gets its own, so separate installs do not see each
        // other's state.
        state ??= Path.Combine(TestEnvironment.Temp(), "state.json");
        using var sync = new ModSyncService(game, state);
        var manifest = await sync.GetManifestAsync(server.Url("/manifest.json"), CancellationToken.None);
        // change runs between validation and synchronization, so a corrupted size or hash gets
        // past GetManifestAsync and must be caught while downloading.
        change?.Invoke(manifest);
        await sync.SynchronizeAsync(new Uri(server.Url("/manifest.json")), manifest, mods, true, new Progress<int>(), CancellationToken.None);
        return state;
    }

    [Fact]
    public async Task ManifestsAreCheckedBeforeAnythingIsDownloaded()
    {
        using var server = new LocalServer();
        // The base manifest is for 7dtd while the service is for minecraft; each case alters one
        // field, and all but the last fail on their own check, so each of those checks runs before
        // the game comparison.
        var valid = JsonNode.Parse(TestEnvironment.Manifest("7dtd", "V2", MinecraftPack))!;
        var cases = new (string Message, Action<JsonNode> Change)[]
        {
            ("Nicht unterstützte Manifest-Version: 2", manifest => manifest["schemaVersion"] = 2),
            ("gameVersion oder modpackVersion ist ungültig.", manifest => manifest["gameVersion"] = "../V2"),
            ("Unbekanntes Spiel.", manifest => manifest["game"] = "factorio"),
            ("Die Manifest-Dateiangaben sind ungültig.", manifest => manifest["file"]!["name"] = "Anderes.zip"),
            ("downloadPath ist ungültig.", manifest => manifest["file"]!["downloadPath"] = "//evil.example/Zalmemex-Modpack.zip"),
            ("sha256 ist ungültig.", manifest => manifest["file"]!["sha256"] = "abc"),
            ("Das Manifest gehört zu einem anderen Spiel.", manifest => manifest.AsObject().Remove("game"))
        };
        using var minecraft = new ModSyncService("minecraft", Path.Combine(TestEnvironment.Temp(), "state.json"));
        foreach (var (message, change) in cases)
        {
            var manifest = valid.DeepClone();
            change(manifest);
            server.Add("/manifest.json", manifest.ToJsonString());
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => minecraft.GetManifestAsync(server.Url("/manifest.json"), CancellationToken.None))).Message);
        }

        // A minecraft manifest that is otherwise correct but whose loader version is not of the
        // neoforge-<version> form.
        server.Add("/manifest.json", TestEnvironment.Manifest("minecraft", "1.21.4", MinecraftPack, "neoforge 21"));
        Assert.Equal("NeoForge-Version fehlt oder ist ungültig.", (await Assert.ThrowsAsync<InvalidDataException>(() => minecraft.GetManifestAsync(server.Url("/manifest.json"), CancellationToken.None))).Message);
        // A plain-http URL on a host other than the loopback address is refused with
        // InvalidOperationException, not a data error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => minecraft.GetManifestAsync("http://mods.example/manifest.json", CancellationToken.None));
        // None of the rejected manifests led to the pack itself being fetched.
        Assert.DoesNotContain("/Zalmemex-Modpack.zip", server.Requests);
    }

    [Fact]
    public async Task PackIsInstalledWithItsStateAndOldModsBackedUp()
    {
        var mods = Path.Combine(TestEnvironment.Temp(), "mods");
        Directory.CreateDirectory(mods);
        TestEnvironment.Jar(Path.Combine(mods, "old.jar"));

        var state = await Install("minecraft", MinecraftPack, mods);

        Assert.Equal(new[] { "a.jar", "b.jar" }, Directory.GetFiles(mods).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Contains(Directory.GetDirectories(LauncherPaths.BackupDirectory, "Mods-before-Zalmemex-*"), backup => File.Exists(Path.Combine(backup, "old.jar")));
        using var sync = new ModSyncService("minecraft", state);
        // IsCurrent matches on modpack version, on the hash compared without regard to case, and
        // on the mods folder the state was recorded for.
        var manifest = new ModManifest { ModpackVersion = "1.0.0", File = new ManifestFile { Sha256 = TestEnvironment.Sha256(MinecraftPack).ToUpperInvariant() } };
        Assert.True(sync.IsCurrent(manifest, mods));
        Assert.False(sync.IsCurrent(manifest, mods + "2"));
        // Only the mods folder remains in its parent, so no staging folder is left behind.
        Assert.Equal(new[] { mods }, Directory.GetDirectories(Path.GetDirectoryName(mods)!));
    }

    [Fact]
    public async Task ASizeOrHashMismatchLeavesTheOldModsAndState()
    {
        var mods = Path.Combine(TestEnvironment.Temp(), "mods");
        Directory.CreateDirectory(mods);
        TestEnvironment.Jar(Path.Combine(mods, "old.jar"));
        var state = Path.Combine(TestEnvironment.Temp(), "state.json");

        // A size one byte too large and a hash that cannot match both fail while sharing one state
        // path.
        var size = await Assert.ThrowsAsync<InvalidDataException>(() => Install("minecraft", MinecraftPack, mods, state, manifest => manifest.File.SizeBytes++));
        var hash = await Assert.ThrowsAsync<InvalidDataException>(() => Install("minecraft", MinecraftPack, mods, state, manifest => manifest.File.Sha256 = new string('0', 64)));

        Assert.StartsWith("Der Server meldet eine unerwartete Dateigröße", size.Message);
        Assert.Equal("Die SHA-256-Prüfsumme des Downloads stimmt nicht.", hash.Message);
        // The old jar is still in place and no state file exists, so a failed download changes
        // nothing.
        Assert.Equal(new[] { "old.jar" }, Directory.GetFiles(mods).Select(Path.GetFileName));
        Assert.False(File.Exists(state));
    }

    [Fact]
    public async Task PacksMustKeepToTheirGamesStructure()
    {
        var cases = new (string Message, string Game, byte[] Pack)[]
        {
            ("Unsicherer ZIP-Pfad wurde blockiert: ../evil.jar", "minecraft", TestEnvironment.Zip(("mods/a.jar", "a"), ("../evil.jar", "x"))),
            ("Minecraft-Pakete dürfen nur Mod-JARs im mods-Ordner enthalten.", "minecraft", TestEnvironment.Zip(("mods/a.jar", "a"), ("mods/liesmich.txt", "x"))),
            ("Unerwartete Dateien außerhalb des mods-Ordners.", "minecraft", TestEnvironment.Zip(("mods/a.jar", "a"), ("config/a.toml", "x"))),
            ("ModInfo.xml fehlt in: ModB", "7dtd", TestEnvironment.Zip(("Mods/ModA/ModInfo.xml", "<xml/>"), ("Mods/ModB/Config.xml", "<xml/>")))
        };
        foreach (var (message, game, pack) in cases)
        {
            var folder = TestEnvironment.Temp();
            // Each failure leaves the temporary folder empty: the mods folder is not even created.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Install(game, pack, Path.Combine(folder, "mods")));
            Assert.Equal(message, error.Message);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
        // Nothing escaped into the launcher root either.
        Assert.False(File.Exists(Path.Combine(LauncherPaths.Root, "evil.jar")));
    }
}
