/*
 * Manages a Minecraft mod pack from a draft folder through to a published release, and lists
 * NeoForge loader versions for a game version. CreateDraftAsync copies a source instance's mod
 * JARs and settings into a staging folder, has Ferium configure a profile there and then moves it
 * into place. UpdateDraftAsync runs Ferium add and upgrade on a copy of the draft and swaps that
 * copy in, keeping the old draft as a backup. ExportRelease zips the draft's mods and writes a
 * manifest and a per-JAR hash inventory. Each builds in a uniquely named folder that its finally
 * block removes, so an existing draft or release is replaced only by a finished result.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WeldeLor;

static class MinecraftPackService
{
    /// <summary>
    /// Counts as current only when loader-profile.txt, trimmed, equals loader and
    /// MinecraftSetupService.ValidateLoader completes; the listed I/O, data, JSON and missing-key
    /// exceptions become false, while any other exception reaches the caller.
    /// </summary>
    internal static bool IsLoaderCurrent(string instance, string root, string version, string loader)
    {
        string f = Path.Combine(instance, "loader-profile.txt");
        if (!File.Exists(f) || File.ReadAllText(f).Trim() != loader) return false;
        try { MinecraftSetupService.ValidateLoader(root, version, loader); return true; }
        catch (Exception x) when (x is IOException or InvalidDataException or JsonException or KeyNotFoundException) { return false; }
    }

    /// <summary>
    /// Copies only the top-level *.jar files of source without overwriting, so a name already in
    /// target throws. Each JAR is refused if it is a reparse point, and is opened as a ZIP with its
    /// entry count read, so a file that is not a readable archive fails before it is copied. A
    /// failure partway leaves earlier copies behind; callers point target into a staging or work
    /// folder that their finally block removes.
    /// </summary>
    internal static void CopyMods(string source, string target)
    {
        string[] files = Directory.GetFiles(source, "*.jar");
        if (files.Length == 0) throw new InvalidDataException("Der Quellordner enthält keine aktiven Mod-JARs.");
        Directory.CreateDirectory(target);
        foreach (string file in files)
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Verknüpfte Mod-Dateien werden nicht übernommen.");
            using var z = ZipFile.OpenRead(file); _ = z.Entries.Count;
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
    }

    internal static string[] ParseIdentifiers(string text)
    {
        string[] ids = text.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (ids.Length == 0 || ids.Any(id => !Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._/-]{0,150}$") || id.Contains(".."))) throw new InvalidDataException("Bitte Modrinth-Slugs/IDs, CurseForge-IDs oder GitHub owner/repo eingeben; keine URLs oder Optionen.");
        return ids;
    }

    /// <summary>
    /// Keeps only versions that start with the derived prefix and have three or four numeric parts
    /// with an optional -beta suffix, removes duplicates, and sorts newest first by numeric
    /// comparison with -beta stripped, so 21.4.10 comes before 21.4.9, giving "neoforge-21.4.10".
    /// </summary>
    internal static string[] ParseLoaderVersions(string xml, string gameVersion)
    {
        if (!Regex.IsMatch(gameVersion, @"^(?:1\.)?\d+\.\d+$")) throw new InvalidDataException("Nicht unterstützte Minecraft-Version.");
        // NeoForge versions drop the leading "1.", so "1.21.4" matches versions starting with
        // "21.4.", "1.21" (patch 0) matches "21.0." and "26.3" matches "26.3.".
        string minor = gameVersion.StartsWith("1.", StringComparison.Ordinal) ? gameVersion[2..] + (gameVersion.Count(c => c == '.') == 1 ? ".0" : "") : gameVersion;
        // The trailing dot keeps "21.4" from also matching versions such as "21.40.1".
        string prefix = minor + ".";
        return XDocument.Parse(xml).Descendants("version").Select(node => node.Value)
            .Where(value => value.StartsWith(prefix, StringComparison.Ordinal) && Regex.IsMatch(value, @"^\d+(?:\.\d+){2,3}(?:-beta)?$"))
            .Distinct().OrderByDescending(value => Version.Parse(value.Replace("-beta", ""))).Select(value => "neoforge-" + value).ToArray();
    }

    /// <summary>
    /// Uses a fresh client with a two-minute timeout and leaves the filtering and sorting to
    /// ParseLoaderVersions.
    /// </summary>
    internal static async Task<string[]> GetLoaderVersionsAsync(string version, CancellationToken token)
    {
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };
        return ParseLoaderVersions(await http.GetStringAsync("https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml", token), version);
    }

    internal static async Task CreateDraftAsync(string source, string draft, string version, string title, MinecraftSetupService setup, IProgress<string> status, CancellationToken token)
    {
        // An existing draft is refused; all work goes into a uniquely named staging sibling, which
        // the finally block deletes on any failure or cancellation and which no longer exists
        // after the successful move.
        if (Directory.Exists(draft)) throw new IOException("Ein Entwurf existiert bereits. Er wird nicht überschrieben.");
        string staging = draft + ".prepare-" + Guid.NewGuid().ToString("N");
        try
        {
            // Runs first, so a source without active JARs fails before Ferium is fetched or
            // configured.
            CopyMods(Path.Combine(source, "mods"), Path.Combine(staging, "mods"));
            string executable = await setup.EnsureFeriumAsync(status, token);
            await setup.ConfigureFeriumAsync(executable, staging, version, title, status, token);
            foreach (string name in new[] { "loader-profile.txt", "java-path.txt" })
                if (File.Exists(Path.Combine(source, name))) File.Copy(Path.Combine(source, name), Path.Combine(staging, name));
            // Points the profile's output at the draft's final mods path rather than staging,
            // because staging is renamed to draft next; RewriteOutput reads staging/ferium.json,
            // so the configure step must have left it there.
            RewriteOutput(Path.Combine(staging, "ferium.json"), Path.Combine(draft, "mods"));
            Directory.Move(staging, draft);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    internal static void RewriteOutput(string config, string output)
    {
        JsonObject root = JsonNode.Parse(File.ReadAllText(config))!.AsObject();
        JsonArray profiles = root["profiles"]!.AsArray();
        // Exactly one profile is required, since only the first one's output_dir is rewritten.
        if (profiles.Count != 1) throw new InvalidDataException("Ein Entwurf muss genau ein Ferium-Profil besitzen.");
        profiles[0]!["output_dir"] = output;
        SettingsStore.WriteAtomically(config, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static async Task UpdateDraftAsync(string draft, string[] identifiers, MinecraftSetupService setup, IProgress<string> status, CancellationToken token)
    {
        if (!File.Exists(Path.Combine(draft, "ferium.json"))) throw new IOException("Bitte zuerst einen Entwurf erstellen.");
        // The backup name combines local time and a GUID so repeated updates stay distinct; it is
        // kept after a successful update.
        string work = draft + ".update-" + Guid.NewGuid().ToString("N"), backup = draft + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
        try
        {
            // The copy's output_dir is pointed at work/mods so add and upgrade write JARs into the
            // copy instead of the live draft.
            CopyDraft(draft, work); RewriteOutput(Path.Combine(work, "ferium.json"), Path.Combine(work, "mods"));
            string executable = await setup.EnsureFeriumAsync(status, token);
            if (identifiers.Length > 0)
            {
                // Called only to validate; it throws on any identifier that fails the pattern, and
                // the original array, not the parsed result, is passed to Ferium.
                ParseIdentifiers(string.Join(" ", identifiers));
                status.Report("Mods werden zu Ferium hinzugefügt. Abhängigkeiten vor Freigabe prüfen…");
                await MinecraftSetupService.RunAsync(executable, new[] { "--config-file", Path.Combine(work, "ferium.json"), "add" }.Concat(identifiers), work, token);
            }
            status.Report("Kompatible Mod-Versionen werden in den Testentwurf geladen…");
            await MinecraftSetupService.RunAsync(executable, new[] { "--config-file", Path.Combine(work, "ferium.json"), "upgrade" }, work, token);
            // An upgrade that leaves no JAR in work/mods aborts before anything is swapped.
            if (!Directory.EnumerateFiles(Path.Combine(work, "mods"), "*.jar").Any()) throw new InvalidDataException("Ferium hat keine aktiven Mod-JARs erzeugt.");
            // Repointed at draft/mods before the swap, because work is renamed to draft.
            RewriteOutput(Path.Combine(work, "ferium.json"), Path.Combine(draft, "mods"));
            // Last point where cancellation is honoured; the token is not checked during the swap.
            token.ThrowIfCancellationRequested();
            Directory.Move(draft, backup);
            // If moving work into place fails, the original draft is moved back from backup and
            // the exception rethrown.
            try { Directory.Move(work, draft); }
            catch { Directory.Move(backup, draft); throw; }
            status.Report("Entwurf aktualisiert. Vorheriger Stand gesichert unter: " + backup + ". Vor Freigabe Abhängigkeiten und Spielstart testen.");
        }
        finally { if (Directory.Exists(work)) Directory.Delete(work, true); }
    }

    internal static string ExportRelease(string draft, string output, string version, string loader, string packVersion)
    {
        // Both values become part of folder names and DownloadPath, so each must start with a
        // letter or digit and hold at most 64 letters, digits, '.', '_' or '-'.
        foreach (string id in new[] { version, packVersion }) if (!Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$")) throw new InvalidDataException("Ungültige Minecraft- oder Modpack-Version.");
        // Only the call's checks matter here; its result is discarded.
        MinecraftSetupService.GetInstallerVersion(loader);
        string final = Path.Combine(output, "minecraft", version); if (Directory.Exists(final)) throw new IOException("Im gewählten Exportordner existiert diese Minecraft-Version bereits. Bitte einen neuen Exportordner wählen.");
        // The work folder lives inside output, so the final Directory.Move stays on one volume and
        // the release appears at final in a single rename.
        string work = Path.Combine(output, ".release-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        try
        {
            string source = Path.Combine(work, "source", "mods"); CopyMods(Path.Combine(draft, "mods"), source);
            string release = Path.Combine(work, "release"); Directory.CreateDirectory(release);
            // Zipping work/source without its base folder stores entries as mods/<name>.jar.
            string zip = Path.Combine(release, "Zalmemex-Minecraft-Modpack.zip"); ZipFile.CreateFromDirectory(Path.GetDirectoryName(source)!, zip);
            // SizeBytes and Sha256 describe the finished ZIP, and DownloadPath mirrors the
            // minecraft/<version>/ layout that final uses inside output.
            ModManifest manifest = new() { SchemaVersion = 1, Game = "minecraft", GameVersion = version, LoaderVersion = loader, ModpackVersion = packVersion, File = new() { Name = Path.GetFileName(zip), DownloadPath = "/minecraft/" + version + "/" + Path.GetFileName(zip), SizeBytes = new FileInfo(zip).Length, Sha256 = Hash(zip) } };
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(Path.Combine(release, "manifest.json"), JsonSerializer.Serialize(manifest, options));
            // Lists each mod JAR, sorted by file name, with its lowercase hex SHA-256.
            File.WriteAllText(Path.Combine(release, "inventory.json"), JsonSerializer.Serialize(Directory.GetFiles(source, "*.jar").OrderBy(Path.GetFileName).Select(file => new { file = Path.GetFileName(file), sha256 = Hash(file) }), options));
            // After this move only work/source is left for the finally block to delete; on failure
            // the unfinished release is deleted with it.
            Directory.CreateDirectory(Path.GetDirectoryName(final)!); Directory.Move(release, final); return final;
        }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    static string Hash(string file) { using var s = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }

    /// <summary>
    /// Recursively copies files and subfolders without overwriting, refusing a reparse point at the
    /// starting folder and at every file and subfolder below it, since each subfolder becomes the
    /// source of a recursive call.
    /// </summary>
    static void CopyDraft(string source, string target)
    {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Verknüpfungen sind im Testentwurf nicht erlaubt.");
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Verknüpfungen sind im Testentwurf nicht erlaubt.");
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (string child in Directory.EnumerateDirectories(source)) CopyDraft(child, Path.Combine(target, Path.GetFileName(child)));
    }
}
