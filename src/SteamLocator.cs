using Microsoft.Win32;

namespace WeldeLor;

internal static class SteamLocator
{
    public const string SevenDaysToDieAppId = "251570";

    public static string? FindGameExecutable()
    {
        var candidates = new List<string>();
        foreach (var root in FindSteamPaths())
        {
            candidates.Add(Path.Combine(root, "steamapps", "common", "7 Days To Die", "7DaysToDie.exe"));
            var library = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (File.Exists(library))
            {
                try
                {
                    // Captures the quoted value after each "path" key in the VDF text, such as
                    // "path" "D:\\SteamLibrary".
                    foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                        File.ReadAllText(library),
                        "\"path\"\\s+\"([^\"]+)\"",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // VDF stores backslashes doubled, so D:\\SteamLibrary becomes
                        // D:\SteamLibrary.
                        var path = match.Groups[1].Value.Replace("\\\\", "\\");
                        candidates.Add(Path.Combine(path, "steamapps", "common", "7 Days To Die", "7DaysToDie.exe"));
                    }
                }
                catch { /* Fallback paths remain available. */ }
            }
        }

        // Each root's default path comes before its library paths. Case-insensitive Distinct drops
        // a library that is also the root, and the first existing file wins.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Returns the beta key name, "public" when the key is missing or blank, "nicht prüfbar" when
    /// the path or manifest is missing, and "unbekannt" on any exception.
    /// </summary>
    public static string GetSelectedBranch(string gameExecutable)
    {
        try
        {
            var commonFolder = Path.GetDirectoryName(gameExecutable);
            // Tracing ...\steamapps\common\7 Days To Die\7DaysToDie.exe: commonFolder is the game
            // folder, steamApps is ...\steamapps\common, and root is ...\steamapps, where the
            // appmanifest file lives.
            var steamApps = commonFolder is null ? null : Directory.GetParent(commonFolder)?.FullName;
            var root = steamApps is null ? null : Directory.GetParent(steamApps)?.FullName;
            if (root is null)
            {
                return "nicht prüfbar";
            }

            var manifest = Path.Combine(root, "appmanifest_" + SevenDaysToDieAppId + ".acf");
            if (!File.Exists(manifest))
            {
                return "nicht prüfbar";
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                File.ReadAllText(manifest),
                "\\\"BetaKey\\\"\\s+\\\"([^\\\"]*)\\\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value)
                ? match.Groups[1].Value
                : "public";
        }
        catch
        {
            return "unbekannt";
        }
    }

    public static void OpenGamePage() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
    {
        FileName = "steam://nav/games/details/" + SevenDaysToDieAppId,
        UseShellExecute = true
    });

    private static IEnumerable<string> FindSteamPaths()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The user key and both 32- and 64-bit machine views are tried; the HashSet drops
        // duplicates, ignoring case.
        TryRegistry(paths, RegistryHive.CurrentUser, RegistryView.Default, @"Software\Valve\Steam", "SteamPath");
        TryRegistry(paths, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Valve\Steam", "InstallPath");
        TryRegistry(paths, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Valve\Steam", "InstallPath");

        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            paths.Add(Path.Combine(programFilesX86, "Steam"));
        }

        // Where is lazy, so Directory.Exists runs each time the result is enumerated.
        return paths.Where(Directory.Exists);
    }

    private static void TryRegistry(HashSet<string> paths, RegistryHive hive, RegistryView view, string keyName, string valueName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(keyName);
            if (key?.GetValue(valueName) is string value && !string.IsNullOrWhiteSpace(value))
            {
                // Forward slashes in a registry value are turned into the platform separator, so
                // equal roots dedupe.
                paths.Add(value.Replace('/', Path.DirectorySeparatorChar));
            }
        }
        catch { /* A missing registry entry only disables that candidate. */ }
    }
}
