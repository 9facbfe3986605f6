/*
 * Fetches a JSON modpack manifest over HTTPS or loopback HTTP, checks it, and downloads the zip it
 * names. The zip's size and SHA-256 are verified, it is unpacked under path, symlink and size
 * limits, and its folder layout is checked per game. It is then swapped into the mods directory
 * through a staging folder and a backup. The version, hash and target of the last install are
 * recorded in a state file, which IsCurrent compares against a manifest to decide whether a sync
 * is needed. SynchronizeAsync does not rerun ValidateManifest, so the name, path, size and hash
 * rules it depends on come from GetManifestAsync. One HttpClient with redirects disabled serves
 * every request until Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldeLor;

internal sealed class ModSyncService : IDisposable
{
    /// <summary>
    /// The first character must be a letter or digit, followed by up to 63 letters, digits, dots,
    /// underscores or hyphens, so 1 to 64 characters in all. "1.21.1" matches, while ".1" or "1/2"
    /// fail; the ban on slashes matters because GameVersion is spliced into the expected download
    /// path.
    /// </summary>
    private static readonly Regex VersionPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 hex digits in either case, the hex form of a 32-byte SHA-256 digest.
    /// </summary>
    private static readonly Regex HashPattern = new("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-insensitive names let camelCase JSON keys bind to the model properties; indentation
    /// only affects the state file written back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// 128 KiB, used both as the FileStream buffer and as the read buffer in DownloadAsync.
    /// </summary>
    private const int BufferSize = 128 * 1024;
    private readonly HttpClient _http;
    private readonly string _game;
    private readonly string _stateFile;

    public ModSyncService(string game = "7dtd", string? stateFile = null)
    {
        // With redirects off, a 3xx reply is a non-success status and fails
        // EnsureSuccessStatusCode, so a download cannot leave the origin that SynchronizeAsync
        // checked.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) };
        _game = game;
        _stateFile = stateFile ?? LauncherPaths.StateFile;
    }

    public async Task<ModManifest> GetManifestAsync(string manifestUrl, CancellationToken token)
    {
        // Only an absolute HTTPS URL, or an HTTP URL on a loopback host, gets past this; anything
        // else throws InvalidOperationException before any request is sent.
        var uri = ValidateEndpoint(manifestUrl, "Manifest-URL");
        LauncherLogger.Info($"Verwendete Manifest-URL: {uri}");
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        // A JSON body of null yields a null manifest, which ValidateManifest rejects as empty.
        var manifest = await JsonSerializer.DeserializeAsync<ModManifest>(stream, JsonOptions, token);
        ValidateManifest(manifest);
        // ValidateManifest accepts either known game, so this check ties the manifest to the game
        // this instance was built for.
        if (manifest!.Game != _game)
        {
            throw new InvalidDataException("Das Manifest gehört zu einem anderen Spiel.");
        }

        LauncherLogger.Info("Entfernte Modpack-Version: " + manifest.ModpackVersion);
        return manifest;
    }

    /// <summary>
    /// A missing file returns null silently; unreadable or malformed JSON is logged and also
    /// returns null, so callers treat a broken state file as nothing installed.
    /// </summary>
    public LocalState? LoadLocalState()
    {
        try
        {
            if (!File.Exists(_stateFile))
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<LocalState>(File.ReadAllText(_stateFile), JsonOptions);
            if (state is not null)
            {
                LauncherLogger.Info("Lokale Modpack-Version: " + state.ModpackVersion);
            }

            return state;
        }
        catch (Exception exception)
        {
            LauncherLogger.Error("Lokaler Installationsstatus ist ungültig.", exception);
            return null;
        }
    }

    /// <summary>
    /// All five conditions must hold. The version is compared exactly, while the hash and the
    /// target path are compared ignoring case; for example, a stored hash "ab12…" still matches a
    /// manifest hash "AB12…". A missing state file or a deleted mods folder makes this false,
    /// forcing a resync.
    /// </summary>
    public bool IsCurrent(ModManifest manifest, string modsDirectory)
    {
        var state = LoadLocalState();
        return state is not null
            && string.Equals(state.ModpackVersion, manifest.ModpackVersion, StringComparison.Ordinal)
            && string.Equals(state.Sha256, manifest.File.Sha256, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(modsDirectory)
            && string.Equals(state.InstallationTarget, modsDirectory, StringComparison.OrdinalIgnoreCase);
    }

    public async Task SynchronizeAsync(
        Uri manifestUri,
        ModManifest manifest,
        string modsDirectory,
        bool preserveExistingMods,
        IProgress<int> progress,
        CancellationToken token)
    {
        // The URI is validated again here because callers pass it separately from the manifest.
        var validatedManifestUri = ValidateEndpoint(manifestUri.AbsoluteUri, "Manifest-URL");
        // DownloadPath is resolved relative to the manifest URL, so a path like
        // "/Zalmemex-Modpack.zip" lands on the manifest's host.
        var downloadUri = new Uri(validatedManifestUri, manifest.File.DownloadPath);
        if (!SameOrigin(validatedManifestUri, downloadUri) || !IsPermittedEndpoint(downloadUri))
        {
            throw new InvalidDataException("Der Downloadpfad verweist nicht auf denselben zulässigen Modserver.");
        }

        // A fresh GUID folder per call keeps parallel or leftover runs apart; the finally block
        // deletes it.
        var workRoot = Path.Combine(LauncherPaths.Root, "Temp", Guid.NewGuid().ToString("N"));
        var part = Path.Combine(workRoot, "modpack.zip.part");
        var zip = Path.Combine(workRoot, "modpack.zip");
        var extract = Path.Combine(workRoot, "extract");
        Directory.CreateDirectory(workRoot);

        try
        {
            LauncherLogger.Info($"Downloadbeginn: {downloadUri}");
            // Bytes go to the .part file and are renamed to .zip only after the size checks in
            // DownloadAsync pass.
            await DownloadAsync(downloadUri, part, manifest.File.SizeBytes, progress, token);
            File.Move(part, zip);
            LauncherLogger.Info("Downloadende: Dateigröße erfolgreich geprüft.");

            var actualHash = await ComputeSha256Async(zip, token);
            // A hash mismatch throws before extraction, so no unverified archive content is
            // unpacked or installed.
            if (!string.Equals(actualHash, manifest.File.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Die SHA-256-Prüfsumme des Downloads stimmt nicht.");
            }

            LauncherLogger.Info("SHA-256-Prüfung erfolgreich.");
            ExtractSafely(zip, extract);
            var stagedMods = Path.Combine(extract, _game == "minecraft" ? "mods" : "Mods");
            if (_game == "minecraft")
            {
                // A Minecraft package needs a mods folder holding at least one .jar, with no
                // subfolders and no file of any other extension.
                if (!Directory.Exists(stagedMods)
                    || !Directory.EnumerateFiles(stagedMods, "*.jar").Any()
                    || Directory.EnumerateDirectories(stagedMods).Any()
                    || Directory.EnumerateFiles(stagedMods).Any(path => !path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("Minecraft-Pakete dürfen nur Mod-JARs im mods-Ordner enthalten.");
                }

                // Only the mods folder may sit at the top of the extracted tree; for example, a
                // README beside it fails the install.
                if (Directory.EnumerateFileSystemEntries(extract).Any(path => !string.Equals(path, stagedMods, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException("Unerwartete Dateien außerhalb des mods-Ordners.");
                }
            }
            else
            {
                ValidateModStructure(stagedMods);
            }
            // The live mods folder is touched only after every download, hash and layout check has
            // passed.
            ReplaceModsAtomically(stagedMods, modsDirectory, preserveExistingMods);

            // The state is written after the swap. If this write throws, the mods are already
            // replaced but the old state remains, so IsCurrent stays false and the next run
            // resyncs. The hash is stored lowercase.
            SettingsStore.WriteAtomically(_stateFile, JsonSerializer.Serialize(new LocalState
            {
                ModpackVersion = manifest.ModpackVersion,
                Sha256 = manifest.File.Sha256.ToLowerInvariant(),
                InstallationTarget = modsDirectory
            }, JsonOptions));
            LauncherLogger.Info("Modpack wurde installiert.");
            // 100 is reported only here, since DownloadAsync caps its progress at 99.
            progress.Report(100);
        }
        finally
        {
            // Cleanup failures are logged rather than thrown, so they neither mask an earlier
            // exception nor turn a finished install into an error.
            try { if (Directory.Exists(workRoot)) Directory.Delete(workRoot, true); }
            catch (Exception exception) { LauncherLogger.Error("Temporäre Dateien konnten nicht vollständig bereinigt werden.", exception); }
        }
    }

    /// <summary>
    /// Checks are layered: the announced Content-Length must equal expectedSize, the running byte
    /// count may never exceed it, and the final count must equal it exactly.
    /// </summary>
    private async Task DownloadAsync(Uri uri, string destination, long expectedSize, IProgress<int> progress, CancellationToken token)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // When the server sends no Content-Length, as with chunked transfer, only the byte
        // counting applies.
        if (response.Content.Headers.ContentLength is { } announced && announced != expectedSize)
        {
            throw new InvalidDataException($"Der Server meldet eine unerwartete Dateigröße ({announced} statt {expectedSize} Bytes).");
        }

        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, true);
        var buffer = new byte[BufferSize];
        long received = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, token);
            if (read == 0)
            {
                break;
            }

            received += read;
            // The overflow check runs before writing, so at most expectedSize bytes reach the
            // disk.
            if (received > expectedSize)
            {
                throw new InvalidDataException("Der Download ist größer als im Manifest angegeben.");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), token);
            // Percent is received*100/expectedSize, clamped to 0..99. For example, 50,000,000 of
            // 200,000,000 bytes reports 25. ValidateManifest requires SizeBytes > 0, so the
            // division is defined for a validated manifest.
            progress.Report((int)Math.Clamp(received * 100 / expectedSize, 0, 99));
        }

        await output.FlushAsync(token);
        // Catches a stream that ends early, such as 900 bytes received when 1000 are expected.
        if (received != expectedSize)
        {
            throw new InvalidDataException($"Download unvollständig: erwartet {expectedSize}, erhalten {received} Bytes.");
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex of 64 characters, the same form stored in the state file.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void ExtractSafely(string zipPath, string destination)
    {
        // The trailing separator keeps the prefix check from accepting a sibling: with root
        // ".../extract\", a path under ".../extract2" fails.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        long total = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        // An empty archive or one with more than 10,000 entries is refused before anything is
        // written.
        if (archive.Entries.Count > 10_000 || archive.Entries.Count == 0)
        {
            throw new InvalidDataException("Das ZIP enthält eine ungültige Anzahl Einträge.");
        }

        foreach (var entry in archive.Entries)
        {
            // The high 16 bits of ExternalAttributes hold a Unix mode; file-type bits 0xA000
            // within mask 0xF000 mark a symbolic link, which is refused.
            if (string.IsNullOrWhiteSpace(entry.FullName) || entry.FullName.Contains('\0') || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            {
                throw new InvalidDataException("Ungültiger ZIP-Eintrag: " + entry.FullName);
            }

            // GetFullPath collapses ".." segments, so an entry like "../x" resolves outside the
            // root and fails the check below.
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Unsicherer ZIP-Pfad wurde blockiert: " + entry.FullName);
            }

            // Names ending in "/" are directory entries; they are created and not counted toward
            // the size limit.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            // entry.Length is the uncompressed size declared in the archive, summed before
            // extracting; the cap is 2,147,483,648 bytes.
            total += entry.Length;
            if (total > 2L * 1024 * 1024 * 1024)
            {
                throw new InvalidDataException("Das entpackte Modpack ist zu groß.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite false, a duplicate entry name throws instead of replacing the earlier
            // file.
            entry.ExtractToFile(target, false);
        }
    }

    /// <summary>
    /// The Mods folder must exist, hold at least one subfolder and no loose files, and every
    /// subfolder must contain ModInfo.xml directly.
    /// </summary>
    private static void ValidateModStructure(string modsPath)
    {
        if (!Directory.Exists(modsPath))
        {
            throw new InvalidDataException("Das Modpaket enthält keinen Mods-Ordner.");
        }

        var directories = Directory.EnumerateDirectories(modsPath).ToList();
        if (directories.Count == 0 || Directory.EnumerateFiles(modsPath).Any())
        {
            throw new InvalidDataException("Der Mods-Ordner enthält keine gültige Modstruktur.");
        }

        foreach (var directory in directories)
        {
            if (!File.Exists(Path.Combine(directory, "ModInfo.xml")))
            {
                throw new InvalidDataException("ModInfo.xml fehlt in: " + Path.GetFileName(directory));
            }
        }
    }

    /// <summary>
    /// The staged tree is copied to a sibling of the target, and the target is renamed to a sibling
    /// backup. The copy is then renamed into place and the backup deleted. Renames in one parent
    /// avoid cross-volume Directory.Move, which the copy from the temp root would otherwise need.
    /// </summary>
    private static void ReplaceModsAtomically(string stagedMods, string target, bool preserveExistingMods)
    {
        // GetDirectoryName returns null for a root path such as "C:\", which is rejected here.
        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? throw new InvalidOperationException("Der Zielordner für Mods ist ungültig."));
        var staging = target + ".staging-" + Guid.NewGuid().ToString("N");
        var backup = target + ".backup-" + Guid.NewGuid().ToString("N");
        try
        {
            CopyDirectory(stagedMods, staging);
            if (preserveExistingMods && Directory.Exists(target))
            {
                // This copy happens before any move, so if it throws, the target is still
                // untouched.
                PreserveOriginalMods(target);
            }

            if (Directory.Exists(target))
            {
                // From here until the next move, the target does not exist; TryRestoreBackup
                // relies on exactly that state.
                Directory.Move(target, backup);
            }

            Directory.Move(staging, target);
            // The old mods are deleted only once the new folder is in place.
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, true);
            }
        }
        catch (IOException exception)
        {
            TryRestoreBackup(target, backup);
            throw new InvalidOperationException("Der Mods-Ordner ist gesperrt. Bitte das Spiel vollständig schließen und erneut versuchen.", exception);
        }
        catch
        {
            TryRestoreBackup(target, backup);
            throw;
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so this only removes
            // leftovers from a failed run.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (Exception exception) { LauncherLogger.Error("Temporärer Installationsordner konnte nicht bereinigt werden.", exception); }
        }
    }

    private static void PreserveOriginalMods(string source)
    {
        // A timestamp plus a GUID keeps two backups made in the same second from colliding.
        var backup = Path.Combine(
            LauncherPaths.BackupDirectory,
            "Mods-before-Zalmemex-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(source, backup);
        LauncherLogger.Info("Vorhandene Spiel-Mods wurden gesichert: " + backup);
    }

    /// <summary>
    /// All directories are created first, so empty ones are kept. Files are copied with overwrite
    /// false, so a same-named file already in the destination throws IOException.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, false);
        }
    }

    private static void TryRestoreBackup(string target, string backup)
    {
        // The backup is moved back only when the target is absent, so a new folder already in
        // place is never replaced. Errors are logged so they do not hide the exception being
        // handled.
        try { if (!Directory.Exists(target) && Directory.Exists(backup)) Directory.Move(backup, target); }
        catch (Exception exception) { LauncherLogger.Error("Das Backup des Mods-Ordners konnte nicht automatisch wiederhergestellt werden.", exception); }
    }

    private static Uri ValidateEndpoint(string value, string name)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !IsPermittedEndpoint(uri))
        {
            throw new InvalidOperationException(name + " ist ungültig. Es sind nur HTTPS-Adressen oder lokales HTTP erlaubt.");
        }

        return uri;
    }

    private static bool IsPermittedEndpoint(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    private static bool SameOrigin(Uri left, Uri right) => string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
        && left.Port == right.Port;

    private static void ValidateManifest(ModManifest? manifest)
    {
        if (manifest is null)
        {
            throw new InvalidDataException("Das Manifest ist leer.");
        }

        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Nicht unterstützte Manifest-Version: {manifest.SchemaVersion}");
        }

        if (!VersionPattern.IsMatch(manifest.GameVersion) || !VersionPattern.IsMatch(manifest.ModpackVersion))
        {
            throw new InvalidDataException("gameVersion oder modpackVersion ist ungültig.");
        }

        if (manifest.Game is not ("7dtd" or "minecraft"))
        {
            throw new InvalidDataException("Unbekanntes Spiel.");
        }

        var expectedName = manifest.Game == "minecraft" ? "Zalmemex-Minecraft-Modpack.zip" : "Zalmemex-Modpack.zip";
        // For Minecraft the expected path is "/minecraft/<GameVersion>/<name>", e.g.
        // "/minecraft/1.21.1/Zalmemex-Minecraft-Modpack.zip"; otherwise "/<name>".
        var expectedDownload = manifest.Game == "minecraft" ? "/minecraft/" + manifest.GameVersion + "/" + expectedName : "/" + expectedName;
        // A positive size also keeps the progress division in DownloadAsync defined.
        if (manifest.File.Name != expectedName || manifest.File.SizeBytes <= 0)
        {
            throw new InvalidDataException("Die Manifest-Dateiangaben sind ungültig.");
        }

        // An exact string match, so only the one fixed path per game is allowed.
        if (manifest.File.DownloadPath != expectedDownload)
        {
            throw new InvalidDataException("downloadPath ist ungültig.");
        }

        // LoaderVersion is checked only for Minecraft; for other games any value passes.
        if (manifest.Game == "minecraft" && !VersionPattern.IsMatch(manifest.LoaderVersion))
        {
            throw new InvalidDataException("NeoForge-Version fehlt oder ist ungültig.");
        }

        // This checks only the format; the real comparison against the downloaded bytes happens in
        // SynchronizeAsync.
        if (!HashPattern.IsMatch(manifest.File.Sha256))
        {
            throw new InvalidDataException("sha256 ist ungültig.");
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler passed to its constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
