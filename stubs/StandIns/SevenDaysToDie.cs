// Stand-in for 7DaysToDie.exe: writes its arguments and the mods it would load (folders holding
// ModInfo.xml in -UserDataFolder=<folder>/Mods, else in its own folder's Mods) to
// 7DaysToDie-stand-in.log beside itself.
namespace StandIns;

internal static class SevenDaysToDie
{
    internal static int Run(string[] args)
    {
        const string option = "-UserDataFolder=";
        var folder = Path.GetDirectoryName(Program.Location);
        var userData = args.FirstOrDefault(argument => argument.StartsWith(option, StringComparison.OrdinalIgnoreCase))?.Substring(option.Length);
        var mods = Path.Combine(userData ?? folder, "Mods");
        var loaded = Directory.Exists(mods)
            ? Directory.GetDirectories(mods).Where(mod => File.Exists(Path.Combine(mod, "ModInfo.xml"))).Select(Path.GetFileName).OrderBy(name => name)
            : Enumerable.Empty<string>();
        File.AppendAllLines(Path.Combine(folder, "7DaysToDie-stand-in.log"), new[]
        {
            DateTime.Now.ToString("s") + " arguments: " + string.Join(" ", args),
            "mods from " + mods + ": " + string.Join(", ", loaded)
        });
        return 0;
    }
}
