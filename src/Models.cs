/*
 * Holds settings and JSON data shapes. LauncherSettings keeps user configuration, including
 * manifest URLs and auto-update flags keyed by Minecraft version. ModManifest and ManifestFile map
 * the manifest's camelCase fields that describe a packaged modpack file, its size and SHA-256.
 * LocalState records the modpack version, digest and target of the last installation.
 */
using System.Text.Json.Serialization;

namespace WeldeLor;

internal sealed class LauncherSettings
{
    public string ManifestUrl { get; set; } = "https://packs.example/manifest.json";
    public string? GameExecutable { get; set; }
    public ModInstallationMode InstallationMode { get; set; }
    public Dictionary<string,string> MinecraftManifestUrls { get; set; } = [];
    public Dictionary<string,bool> MinecraftAutoUpdates { get; set; } = [];
    /// <summary>
    /// A version with no entry counts as disabled, because GetValueOrDefault returns false for a
    /// missing key.
    /// </summary>
    public bool IsMinecraftAutoUpdateEnabled(string version)=>MinecraftAutoUpdates.GetValueOrDefault(version);
}

internal sealed class ModManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    /// <summary>
    /// "7dtd" is used when the manifest omits the game field.
    /// </summary>
    [JsonPropertyName("game")] public string Game { get; set; } = "7dtd";
    [JsonPropertyName("loaderVersion")] public string LoaderVersion { get; set; } = "";
    [JsonPropertyName("gameVersion")] public string GameVersion { get; set; } = "";
    [JsonPropertyName("eac")] public bool Eac { get; set; }
    [JsonPropertyName("modpackVersion")] public string ModpackVersion { get; set; } = "";
    /// <summary>
    /// A fresh ManifestFile is the default, so File is non-null even when the manifest lacks
    /// "file".
    /// </summary>
    [JsonPropertyName("file")] public ManifestFile File { get; set; } = new();
}

internal sealed class ManifestFile
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("downloadPath")] public string DownloadPath { get; set; } = "";
}

internal sealed class LocalState
{
    public string ModpackVersion { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string InstallationTarget { get; set; } = "";
}
