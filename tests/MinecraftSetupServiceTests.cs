/*
 * Tests the Minecraft setup steps against temporary launcher folders: reading an installer version
 * out of a loader name, checking that a loader's version profile exists for the chosen game,
 * updating a named launcher profile, finding an existing mods folder, and installing a loader from
 * downloaded metadata. Network access goes through the Upstream handler, which answers only the
 * URLs a test registered, so every download, checksum and version manifest is under the test's
 * control.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WeldeLor.Tests;

public class MinecraftSetupServiceTests
{
    /// <summary>
    /// Lowercase hex SHA-1 without separators, the form written into the served metadata and .sha1
    /// files.
    /// </summary>
    private static string Sha1(byte[] data) { using var sha = SHA1.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>Mojang's metadata, NeoForge's maven and nothing else, answered without a network.</summary>
    private sealed class Upstream : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by absolute URI; adding a URL again replaces its body, which the loader test uses
        /// to swap in a checksum that no longer matches.
        /// </summary>
        internal readonly Dictionary<string, byte[]> Files = new();
        internal void Add(string url, byte[] data) => Files[url] = data;
        internal void Add(string url, string text) => Files[url] = Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Any URL not registered answers 404, so an unexpected download fails instead of reaching
        /// the network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(
            Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public void InstallerVersionTakesTheKnownLoaderForms()
    {
        // Accepted forms: a three- or four-part version keeps a -beta suffix, while the -asmfix
        // and -asm-<version> suffixes are stripped, e.g. neoforge-21.4.156-asm-9.11.1 gives
        // 21.4.156.
        foreach (var (loader, installer) in new[] { ("neoforge-21.4.156", "21.4.156"), ("neoforge-26.3.0-beta", "26.3.0-beta"), ("neoforge-21.4.156-asmfix", "21.4.156"), ("neoforge-21.4.156-asm-9.11.1", "21.4.156"), ("neoforge-1.2.3.4", "1.2.3.4") })
            Assert.Equal(installer, MinecraftSetupService.GetInstallerVersion(loader));
        // Rejected: a prefix other than neoforge-, a two-part version, and an unrecognised suffix
        // such as -fix.
        foreach (var loader in new[] { "forge-21.4.156", "neoforge-21.4", "neoforge-21.4.156-fix" })
            Assert.Throws<InvalidDataException>(() => MinecraftSetupService.GetInstallerVersion(loader));
    }

    [Fact]
    public void LoaderMustBeInstalledForTheChosenWorld()
    {
        var root = TestEnvironment.Temp();
        TestEnvironment.Loader(root, "neoforge-21.4.156", "1.21.4");
        // A stray JSON inside the 21.4.156 folder claims the id 21.4.156 but is named
        // neoforge-21.4.9.json; asking for neoforge-21.4.9 must still fail with
        // FileNotFoundException, so a file lying elsewhere does not count as that version.
        File.WriteAllText(Path.Combine(root, "versions", "neoforge-21.4.156", "neoforge-21.4.9.json"), new JsonObject { ["id"] = "neoforge-21.4.156", ["inheritsFrom"] = "1.21.4" }.ToJsonString());

        MinecraftSetupService.ValidateLoader(root, "1.21.4", "neoforge-21.4.156");
        // An installed loader built on another game version, and a loader name that climbs out of
        // versions, both count as invalid data rather than a missing file.
        Assert.Throws<InvalidDataException>(() => MinecraftSetupService.ValidateLoader(root, "26.3", "neoforge-21.4.156"));
        Assert.Throws<FileNotFoundException>(() => MinecraftSetupService.ValidateLoader(root, "1.21.4", "neoforge-21.4.9"));
        Assert.Throws<InvalidDataException>(() => MinecraftSetupService.ValidateLoader(root, "1.21.4", "../neoforge-21.4.156"));
    }

    [Fact]
    public void NamedProfileKeepsTheLaunchersFieldsAndRefusesAnotherFolder()
    {
        var root = TestEnvironment.Temp();
        var instance = TestEnvironment.Temp();
        TestEnvironment.Loader(root, "neoforge-21.4.156", "1.21.4");
        // The existing profile stores the instance path upper-cased, so the gameDir match ignores
        // case; its icon is a launcher field that must survive the update.
        var original = "{\"profiles\":{\"zalmemex-test-1.21.4\":{\"gameDir\":\"" + instance.ToUpperInvariant() + "\",\"icon\":\"Grass\",\"lastUsed\":\"2026-01-01\"},\"vanilla\":{\"type\":\"latest-release\"}},\"settings\":{\"locale\":\"de_DE\"}}";
        File.WriteAllText(Path.Combine(root, "launcher_profiles.json"), original);

        MinecraftSetupService.RegisterNamedProfile(root, instance, "1.21.4", "neoforge-21.4.156", "TEST", "/java/bin/java.exe", "zalmemex-test-1.21.4");

        var launcher = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "launcher_profiles.json")))!;
        var profile = launcher["profiles"]!["zalmemex-test-1.21.4"]!;
        // gameDir is rewritten with the instance path exactly as passed in, while icon is kept
        // from the existing entry.
        Assert.Equal(("TEST", "custom", "neoforge-21.4.156", instance, "/java/bin/java.exe", "Grass"), (profile["name"]!.GetValue<string>(), profile["type"]!.GetValue<string>(), profile["lastVersionId"]!.GetValue<string>(), profile["gameDir"]!.GetValue<string>(), profile["javaDir"]!.GetValue<string>(), profile["icon"]!.GetValue<string>()));
        Assert.Equal("latest-release", launcher["profiles"]!["vanilla"]!["type"]!.GetValue<string>());
        Assert.Equal("de_DE", launcher["settings"]!["locale"]!.GetValue<string>());
        // The backup holds the file exactly as it was before the write.
        Assert.Equal(original, File.ReadAllText(Assert.Single(Directory.GetFiles(root, "launcher_profiles.json.zalmemex-backup-*"))));
        // Registering the profile also writes the instance's servers.dat.
        Assert.True(File.Exists(Path.Combine(instance, "servers.dat")));

        // Same profile name but a different instance folder is refused with this message, and the
        // single backup counted afterwards shows the refusal comes before any backup is written.
        var error = Assert.Throws<InvalidOperationException>(() => MinecraftSetupService.RegisterNamedProfile(root, TestEnvironment.Temp(), "1.21.4", "neoforge-21.4.156", "TEST", "/java", "zalmemex-test-1.21.4"));
        Assert.Equal("Ein gleichnamiges Launcher-Profil verweist auf einen anderen Ordner und wird nicht überschrieben.", error.Message);
        Assert.Single(Directory.GetFiles(root, "launcher_profiles.json.zalmemex-backup-*"));
    }

    [Fact]
    public void LocalModsComeFromAMatchingProfileElseFromTheInstancesFolder()
    {
        var root = TestEnvironment.Temp();
        // Creates folder/mods holding one jar and returns the mods path; callers pass its parent
        // as a profile's gameDir.
        string Mods(string folder) { Directory.CreateDirectory(Path.Combine(folder, "mods")); TestEnvironment.Jar(Path.Combine(folder, "mods", "a.jar")); return Path.Combine(folder, "mods"); }
        TestEnvironment.Loader(root, "neoforge-26.3.1", "26.3");
        TestEnvironment.Loader(root, "neoforge-21.4.156", "1.21.4");
        // With no launcher_profiles.json and no instances folder yet, nothing is found and the
        // result is null.
        Assert.Null(MinecraftSetupService.FindLocalMods(root, "1.21.4"));
        var fallback = Mods(Path.Combine(root, "instances", "smarthome-1.21.4"));

        // Neither profile qualifies: other is built on a 26.3 loader, and missing names a loader
        // with no installed version profile, so the instances folder is used.
        File.WriteAllText(Path.Combine(root, "launcher_profiles.json"), new JsonObject { ["profiles"] = new JsonObject
        {
            ["other"] = new JsonObject { ["lastVersionId"] = "neoforge-26.3.1", ["gameDir"] = Path.GetDirectoryName(Mods(TestEnvironment.Temp() + "/other")) },
            ["missing"] = new JsonObject { ["lastVersionId"] = "neoforge-21.4.9", ["gameDir"] = Path.GetDirectoryName(Mods(TestEnvironment.Temp() + "/missing")) }
        } }.ToJsonString());
        Assert.Equal(fallback, MinecraftSetupService.FindLocalMods(root, "1.21.4"));

        var profile = Path.Combine(TestEnvironment.Temp(), "old");
        var launcher = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "launcher_profiles.json")))!;
        // A profile on the installed 1.21.4 loader now takes precedence over the instances
        // fallback.
        launcher["profiles"]!["old"] = new JsonObject { ["lastVersionId"] = "neoforge-21.4.156", ["gameDir"] = Path.GetDirectoryName(Mods(profile)) };
        File.WriteAllText(Path.Combine(root, "launcher_profiles.json"), launcher.ToJsonString());
        Assert.Equal(Path.Combine(profile, "mods"), MinecraftSetupService.FindLocalMods(root, "1.21.4"));
    }

    [Fact]
    public async Task LoaderIsInstalledThroughTheNeoForgeInstallerWithTheRequiredJava()
    {
        var tools = TestEnvironment.Temp();
        var root = TestEnvironment.Temp();
        // A Java 21 runtime already sits in the tools folder under java-21; the game metadata's
        // javaVersion.majorVersion of 21 selects it, and its path is what EnsureLoaderAsync
        // returns.
        var java = TestEnvironment.Copy(TestEnvironment.StandIn, Path.Combine(tools, "java-21", "jdk-21-jre", "bin", "java.exe"));
        var upstream = new Upstream();
        var client = TestEnvironment.Zip(("net/minecraft/client/main/Main.class", "client"));
        upstream.Add("https://piston-data.mojang.com/v1/objects/1/client.jar", client);
        var game = Encoding.UTF8.GetBytes(new JsonObject { ["id"] = "1.21.4", ["javaVersion"] = new JsonObject { ["majorVersion"] = 21 }, ["downloads"] = new JsonObject { ["client"] = new JsonObject { ["url"] = "https://piston-data.mojang.com/v1/objects/1/client.jar", ["sha1"] = Sha1(client) } } }.ToJsonString());
        upstream.Add("https://piston-meta.mojang.com/v1/packages/1/1.21.4.json", game);
        // The manifest also lists 26.3 without url or sha1, and that entry does not disturb the
        // lookup of 1.21.4.
        upstream.Add("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", "{\"versions\":[{\"id\":\"26.3\"},{\"id\":\"1.21.4\",\"url\":\"https://piston-meta.mojang.com/v1/packages/1/1.21.4.json\",\"sha1\":\"" + Sha1(game) + "\"}]}");
        var installer = TestEnvironment.Zip(("version.json", "{\"id\":\"neoforge-21.4.156\",\"inheritsFrom\":\"1.21.4\",\"libraries\":[{\"name\":\"org.ow2.asm:asm:9.7.1\"},{\"name\":\"net.neoforged:bus:8.0.2\"}]}"));
        const string maven = "https://maven.neoforged.net/releases/";
        upstream.Add(maven + "net/neoforged/neoforge/21.4.156/neoforge-21.4.156-installer.jar", installer);
        // The .sha256 body ends with a newline, so whitespace around the published checksum is
        // tolerated.
        upstream.Add(maven + "net/neoforged/neoforge/21.4.156/neoforge-21.4.156-installer.jar.sha256", TestEnvironment.Sha256(installer) + "\n");
        var asm = TestEnvironment.Zip(("org/objectweb/asm/ClassReader.class", "asm"));
        // The -asmfix loader fetches asm 9.11.1 from the same maven, checked against the .sha1
        // file beside it, in place of the installer's asm 9.7.1.
        upstream.Add(maven + "org/ow2/asm/asm/9.11.1/asm-9.11.1.jar", asm);
        upstream.Add(maven + "org/ow2/asm/asm/9.11.1/asm-9.11.1.jar.sha1", Sha1(asm));
        using var setup = new MinecraftSetupService(tools, new HttpClient(upstream));

        Assert.Equal(java, await setup.EnsureLoaderAsync(root, "1.21.4", "neoforge-21.4.156-asmfix", new Progress<string>(), CancellationToken.None));

        MinecraftSetupService.ValidateLoader(root, "1.21.4", "neoforge-21.4.156");
        var libraries = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "versions", "neoforge-21.4.156-asmfix", "neoforge-21.4.156-asmfix.json")))!["libraries"]!.AsArray();
        // Library order is kept: asm stays first with only its version changed, and the other
        // library passes through untouched.
        Assert.Equal(new[] { "org.ow2.asm:asm:9.11.1", "net.neoforged:bus:8.0.2" }, libraries.Select(library => library!["name"]!.GetValue<string>()));
        Assert.Equal(asm, File.ReadAllBytes(Path.Combine(root, "libraries", "org", "ow2", "asm", "asm", "9.11.1", "asm-9.11.1.jar")));
        Assert.True(File.Exists(Path.Combine(root, "versions", "1.21.4", "1.21.4.jar")));
        // No download or extraction folders are left in tools, only the Java runtime.
        Assert.Equal(new[] { Path.Combine(tools, "java-21") }, Directory.GetDirectories(tools));

        // With a published checksum that cannot match, a fresh install fails naming the file, and
        // tools is again left unchanged.
        upstream.Add(maven + "net/neoforged/neoforge/21.4.156/neoforge-21.4.156-installer.jar.sha256", new string('0', 64));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => setup.EnsureLoaderAsync(TestEnvironment.Temp(), "1.21.4", "neoforge-21.4.156", new Progress<string>(), CancellationToken.None));
        Assert.Equal("Download-Prüfsumme passt nicht: installer.jar", error.Message);
        Assert.Equal(new[] { Path.Combine(tools, "java-21") }, Directory.GetDirectories(tools));
    }
}
