/*
 * Turns an instance's mods folder into a ferium profile, and can also upgrade those mods, without
 * changing the live folder until every check has passed. PrepareAsync and UpdateAsync share one
 * static semaphore and refuse to run while Java or the Minecraft launcher is running. They then
 * ensure a hash-verified copy of the tool is installed and call PrepareCoreAsync. That method
 * copies the mods into a throwaway work folder, sets aside approved local jars after checking
 * their SHA-256, runs a Modrinth scan against a staged config and requires every remaining jar to
 * be matched. An upgrade swaps the staged folder in behind a backup, and both modes end by writing
 * ferium.json into the instance.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace WeldeLor;

internal sealed class FeriumService
{
    /// <summary>
    /// The version names both the release to download and the install folder, so each pinned
    /// version gets its own Tools subfolder, archive and executable.
    /// </summary>
    internal const string ToolVersion = "4.7.1";
    /// <summary>
    /// Hex SHA-256 that both a cached archive and a fresh download must match; the comparison
    /// ignores letter case.
    /// </summary>
    private const string ArchiveHash = "6f4ca9cb9e0bb7458a8ec7c25873853afac9a1ccd8eaed71a1fd44515ba46fa0";
    /// <summary>
    /// Static, so the single permit is shared by every FeriumService object: two prepare or update
    /// runs never overlap, even when started from separate instances.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Jar names, matched ignoring case, that are kept out of the scan, each mapped to the hex
    /// SHA-256 the file must have; a listed jar with any other hash aborts the whole run.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ApprovedLocalMods =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["xaerobluemap-1.0.0.jar"] = "2a9f36a196069517a4497176ac77abaf44681f6db402882dd007af745bdd93c8",
            ["iris-neoforge-1.12.0-snapshot+mc26.3-local.jar"] = "9b117e8b4ee59263ada816d9f50cd35aac23e24e42a78ce9b466fc0f38bb1c7d",
            ["iris-neoforge-1.12.0-snapshot+mc26.3.jar"] = "9b117e8b4ee59263ada816d9f50cd35aac23e24e42a78ce9b466fc0f38bb1c7d"
        };
    private readonly Func<string, string[], CancellationToken, Task<string>> _run;
    private readonly IReadOnlyDictionary<string, string> _localMods;
    private readonly Action _ensureGameClosed;

    /// <summary>
    /// Each parameter replaces one dependency: the process runner, the local-mod table and the
    /// running-game check; a null falls back to RunAsync, ApprovedLocalMods or EnsureGameClosed.
    /// </summary>
    internal FeriumService(Func<string, string[], CancellationToken, Task<string>>? run = null,
        IReadOnlyDictionary<string, string>? localMods = null, Action? ensureGameClosed = null)
    {
        _run = run ?? RunAsync;
        _localMods = localMods ?? ApprovedLocalMods;
        _ensureGameClosed = ensureGameClosed ?? EnsureGameClosed;
    }

    internal static string ConfigPath(string instance) => Path.Combine(instance, "ferium.json");
    /// <summary>
    /// File.Delete does nothing when ferium.json is absent, so removing an unconfigured instance
    /// does not throw as long as the instance folder exists.
    /// </summary>
    internal void RemoveConfiguration(string instance) => File.Delete(ConfigPath(instance));

    internal static JsonObject CreateConfig(string version, string mods)
    {
        // Only "26.3" and "1.21.4" pass; any other value throws before anything is written. For
        // "1.21.4" the single profile is named "Selvotia-1.21.4" and gets an empty mods list and
        // an absolute output_dir.
        if (version is not ("26.3" or "1.21.4")) throw new InvalidDataException("Unbekanntes Minecraft-Profil.");
        return new JsonObject
        {
            ["active_profile"] = 0, ["active_modpack"] = 0, ["modpacks"] = new JsonArray(),
            ["profiles"] = new JsonArray(new JsonObject
            {
                ["name"] = "Selvotia-" + version, ["game_version"] = version,
                ["mod_loader"] = "NeoForge", ["output_dir"] = Path.GetFullPath(mods), ["mods"] = new JsonArray()
            })
        };
    }

    internal async Task PrepareAsync(string instance, string version, CancellationToken token)
    {
        // The try starts only after the wait succeeds, so a cancelled wait never releases a permit
        // it did not take.
        await Gate.WaitAsync(token);
        try { _ensureGameClosed(); var executable = await EnsureInstalledAsync(token); await PrepareCoreAsync(executable, instance, version, false, token); }
        finally { Gate.Release(); }
    }

    internal async Task UpdateAsync(string instance, string version, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        // Same sequence as PrepareAsync, except that upgrade is true, so new jars replace the live
        // mods folder.
        try { _ensureGameClosed(); var executable = await EnsureInstalledAsync(token); await PrepareCoreAsync(executable, instance, version, true, token); }
        finally { Gate.Release(); }
    }

    internal async Task PrepareCoreAsync(string executable, string instance, string version, bool upgrade, CancellationToken token)
    {
        var mods = Path.Combine(instance, "mods");
        // GetFiles without a search option only looks at the top level, so jars only in subfolders
        // still count as an empty mods folder.
        if (!Directory.Exists(mods) || Directory.GetFiles(mods, "*.jar").Length == 0)
            throw new InvalidOperationException("Bitte zuerst das Modpack installieren oder lokal übernehmen.");
        var config = CreateConfig(version, mods);
        // The GUID "N" format gives 32 hex digits with no hyphens; the work folder sits inside the
        // instance, so the later move of the staged folder onto mods stays on the same volume.
        var work = Path.Combine(instance, ".ferium-" + Guid.NewGuid().ToString("N"));
        var stagedMods = Path.Combine(work, "mods");
        var stagedConfig = Path.Combine(work, "ferium.json");
        Directory.CreateDirectory(stagedMods);
        try
        {
            CopyMods(mods, stagedMods, token);
            var localDirectory = Path.Combine(work, "local-mods");
            var preserved = new List<string>();
            foreach (var local in _localMods)
            {
                var path = Path.Combine(stagedMods, local.Key);
                if (File.Exists(path))
                {
                    // The using block closes the hash stream before File.Move, which could not
                    // move a file that is still open.
                    using (var input = File.OpenRead(path))
                    {
                        if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, token))
                            .Equals(local.Value, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Die eigene Mod hat eine unbekannte Prüfsumme: " + local.Key);
                    }
                    Directory.CreateDirectory(localDirectory);
                    File.Move(path, Path.Combine(localDirectory, local.Key));
                    preserved.Add(local.Key);
                    LauncherLogger.Info("Eigene Mod von Modrinth/Ferium ausgeschlossen: " + local.Key);
                }
            }
            // Points the staged config at the copy, so scan and upgrade only ever write inside the
            // work folder.
            config["profiles"]![0]!["output_dir"] = stagedMods;
            SettingsStore.WriteAtomically(stagedConfig, config.ToJsonString());
            var output = await _run(executable, ["--config-file", stagedConfig, "scan", "--platform", "modrinth"], token);
            var scanned = JsonNode.Parse(File.ReadAllText(stagedConfig))!.AsObject();
            // The expected count is taken after local jars were moved out. With 40 jars of which
            // one is an approved local jar, the scanned profile must list exactly 39 mods.
            ValidateScan(scanned, Directory.GetFiles(stagedMods, "*.jar").Length, output);
            EnsureProfile(scanned, version);
            if (upgrade)
            {
                await _run(executable, ["--config-file", stagedConfig, "upgrade"], token);
                token.ThrowIfCancellationRequested();
                // An upgrade that leaves no jars aborts here, before the live folder is touched.
                if (Directory.GetFiles(stagedMods, "*.jar").Length == 0)
                    throw new InvalidDataException("Ferium hat keine Mod-JARs bereitgestellt. Vorhandene Mods bleiben unverändert.");
                // Re-read and checked again, so the final write uses the config as the upgrade
                // left it.
                scanned = JsonNode.Parse(File.ReadAllText(stagedConfig))!.AsObject();
                EnsureProfile(scanned, version);
                foreach (var name in preserved)
                    File.Copy(Path.Combine(localDirectory, name), Path.Combine(stagedMods, name), false);
                // Checked again just before the swap because time has passed during the upgrade.
                _ensureGameClosed();
                var backup = mods + ".before-ferium-" + Guid.NewGuid().ToString("N");
                // Two-step swap: the live folder is renamed to a unique backup, then the staged
                // folder takes its name; if the second move fails, the backup is moved back and
                // the error is rethrown. The backup is kept and only its path is logged.
                Directory.Move(mods, backup);
                try { Directory.Move(stagedMods, mods); }
                catch { Directory.Move(backup, mods); throw; }
                LauncherLogger.Info("Ferium-Modbackup: " + backup);
                var state = Path.Combine(instance, "state.json");
                if (File.Exists(state)) File.Move(state, backup + ".state.json");
            }
            // Without upgrade the staged jars are thrown away with the work folder; in both modes
            // ferium.json is written indented and points at the live mods path.
            scanned["profiles"]![0]!["output_dir"] = mods;
            SettingsStore.WriteAtomically(ConfigPath(instance), scanned.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // A cleanup failure is only logged, so it neither hides the original exception nor
            // turns a successful run into a failure.
            try { Directory.Delete(work, true); }
            catch (Exception ex) { LauncherLogger.Error("Ferium-Arbeitsordner konnte nicht entfernt werden: " + work, ex); }
        }
    }

    internal static void ValidateScan(JsonObject config, int expected, string output)
    {
        // A missing profile or mods array counts as 0. The check fails on any count mismatch, for
        // example 38 listed against 39 expected reports "(38/39)", or when the output contains
        // "Unknown file:".
        var count = config["profiles"]?[0]?["mods"]?.AsArray().Count ?? 0;
        if (count != expected || output.Contains("Unknown file:", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Ferium konnte nicht alle Mods eindeutig zuordnen ({count}/{expected}). Keine Mods verändert. Details im Launcher-Log. Nicht erkannte Mods müssen zuerst geprüft werden.");
    }

    private static void CopyMods(string source, string target, CancellationToken token)
    {
        foreach (var file in Directory.EnumerateFileSystemEntries(source))
        {
            token.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(file);
            // Reparse points such as symbolic links or junctions are rejected at any depth, before
            // anything under them is copied.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Verknüpfungen im Mods-Ordner werden für Ferium nicht unterstützt: " + file);
            var destination = Path.Combine(target, Path.GetFileName(file));
            if ((attributes & FileAttributes.Directory) != 0) { Directory.CreateDirectory(destination); CopyMods(file, destination, token); }
            else File.Copy(file, destination);
        }
    }

    internal static void EnsureProfile(JsonObject config, string version)
    {
        var profile = config["profiles"]?[0];
        if (profile?["game_version"]?.GetValue<string>() != version || profile?["mod_loader"]?.GetValue<string>() != "NeoForge")
            throw new InvalidDataException("Ferium-Profil passt nicht zu Minecraft/NeoForge.");
    }

    private static void EnsureGameClosed()
    {
        foreach (var name in new[] { "java", "javaw", "MinecraftLauncher" })
        {
            // Any process with one of these names blocks, whatever it is actually running; the
            // Process arrays are disposed even when the check throws.
            var processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length != 0)
                    throw new InvalidOperationException("Bitte Minecraft, den Minecraft-Launcher und laufende Java-Anwendungen vor Ferium-Updates vollständig schließen.");
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }
    }

    private static async Task<string> EnsureInstalledAsync(CancellationToken token)
    {
        var directory = Path.Combine(LauncherPaths.Root, "Tools", "Ferium", ToolVersion);
        var executable = Path.Combine(directory, "ferium.exe");
        var archive = Path.Combine(directory, "ferium.zip");
        Directory.CreateDirectory(directory);
        // A cached archive is reused only while its hash still matches; otherwise it is downloaded
        // again.
        if (!File.Exists(archive) || !await HashMatchesAsync(archive, ArchiveHash, token))
        {
            // The download goes to a uniquely named part file and replaces the archive only after
            // its hash is verified; the finally block removes the part file on any failure.
            var temporary = archive + ".part-" + Guid.NewGuid().ToString("N");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using (var input = await http.GetStreamAsync($"https://github.com/gorilla-devs/ferium/releases/download/v{ToolVersion}/ferium-windows-msvc.zip", token))
                using (var output = File.Create(temporary)) await input.CopyToAsync(output, token);
                if (!await HashMatchesAsync(temporary, ArchiveHash, token))
                    throw new InvalidDataException("Ferium-Download: SHA-256 stimmt nicht überein.");
                File.Move(temporary, archive, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The executable is extracted again from the verified archive on every call, so a changed
        // ferium.exe on disk is overwritten.
        using var archiveFile = ZipFile.OpenRead(archive);
        // Single throws if the archive has no entry named ferium.exe or has more than one.
        var entry = archiveFile.Entries.Single(item => item.Name.Equals("ferium.exe", StringComparison.OrdinalIgnoreCase));
        var target = executable + ".part";
        try { entry.ExtractToFile(target, true); File.Move(target, executable, true); }
        finally { if (File.Exists(target)) File.Delete(target); }
        return executable;
    }

    private static async Task<bool> HashMatchesAsync(string path, string hash, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        var actual = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(actual).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> RunAsync(string executable, string[] arguments, CancellationToken token)
    {
        var start = new ProcessStartInfo(executable)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
              RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Ferium konnte nicht gestartet werden.");
        // Closing stdin means the tool sees end-of-input instead of waiting for an answer.
        process.StandardInput.Close();
        // Both pipes are drained before waiting for exit; otherwise a full pipe buffer could block
        // the child so that it never exits.
        var standardOutput = process.StandardOutput.ReadToEndAsync();
        var standardError = process.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends the wait either on the caller's cancellation or after 15 minutes.
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch
        {
            // On cancellation or timeout, the whole process tree is killed and awaited before the
            // exception is rethrown, so no process is left running.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
        // stdout and stderr are joined with a newline. This text is what ValidateScan searches for
        // unmatched files, and it is logged together with the arguments.
        var output = await standardOutput + Environment.NewLine + await standardError;
        LauncherLogger.Info("Ferium " + string.Join(" ", arguments) + Environment.NewLine + output);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Ferium ist fehlgeschlagen (Exitcode {process.ExitCode}). Vorhandene Mods bleiben unverändert. Details im Launcher-Log.");
        return output;
    }
}
