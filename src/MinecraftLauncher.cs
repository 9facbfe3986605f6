/*
 * Finds and starts the official game launcher on Windows. FindLaunchCommand first checks three
 * fixed install paths for the classic executable. If none exists, it walks the shell's AppsFolder
 * through COM to find an entry named "Minecraft Launcher" and builds a shell: command from that
 * entry's path. Open resolves the command, starts it through the shell and logs what was started.
 * If neither lookup succeeds, the FileNotFoundException reaches the caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WeldeLor;

internal static class MinecraftLauncher
{
    internal static ProcessStartInfo FindLaunchCommand()
    {
        // The order of candidates matters: the first existing path wins, so the 32-bit Program
        // Files location beats the 64-bit one and the per-user install.
        string? classic = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Minecraft Launcher", "MinecraftLauncher.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Minecraft Launcher", "MinecraftLauncher.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Minecraft Launcher", "MinecraftLauncher.exe")
        }.FirstOrDefault(File.Exists);
        if (classic is not null) return new(classic) { UseShellExecute = true };

        // These COM references are declared outside the try so the finally can release each one
        // that was actually obtained, even when a later step throws.
        object? shellObject = null;
        dynamic? appsFolder = null;
        dynamic? items = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application") ?? throw new InvalidOperationException("Windows-App-Verzeichnis ist nicht verfügbar.");
            shellObject = Activator.CreateInstance(shellType);
            // The calls are late-bound through dynamic because the Shell.Application type is only
            // known from its ProgID at runtime.
            dynamic shell = shellObject!;
            appsFolder = shell.NameSpace("shell:AppsFolder");
            if (appsFolder is null) throw new InvalidOperationException("Windows-App-Verzeichnis konnte nicht geöffnet werden.");
            items = appsFolder.Items();
            int count = (int)items.Count;
            for (int i = 0; i < count; i++)
            {
                dynamic item = items.Item(i);
                try
                {
                    // The display name is compared case-insensitively; non-matching items are
                    // skipped but are still released by the inner finally.
                    if (!string.Equals((string)item.Name, "Minecraft Launcher", StringComparison.OrdinalIgnoreCase)) continue;
                    var identifier = (string)item.Path;
                    // An entry with a blank path is passed over, and the search continues with the
                    // next item.
                    if (!string.IsNullOrWhiteSpace(identifier))
                        return new ProcessStartInfo($"shell:AppsFolder\\{identifier}") { UseShellExecute = true };
                }
                finally { Marshal.ReleaseComObject(item); }
            }
        }
        finally
        {
            // References are released in the reverse order of acquisition: items, then folder,
            // then the shell object.
            if (items is not null) Marshal.ReleaseComObject(items);
            if (appsFolder is not null) Marshal.ReleaseComObject(appsFolder);
            if (shellObject is not null) Marshal.ReleaseComObject(shellObject);
        }

        throw new FileNotFoundException("Der offizielle Minecraft-Launcher wurde nicht gefunden. Bitte über das Windows-Startmenü öffnen oder zuerst installieren.");
    }

    internal static void Open()
    {
        var start = FindLaunchCommand();
        // The Process handle is disposed at once and the launcher keeps running; under shell
        // execute Process.Start may return null, which the using statement tolerates.
        using var process = Process.Start(start);
        LauncherLogger.Info($"Start des Minecraft-Launchers angefordert: {start.FileName}");
    }
}
