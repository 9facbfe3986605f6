// Stand-in programs for running WeldeLor where the real ones can't be had: one exe, copied as
// java.exe, ferium.exe, MinecraftLauncher.exe and 7DaysToDie.exe, acts by its own file name.
// It needs nothing beside itself, so a copy works alone (inside the JRE and Ferium zips too).
namespace StandIns;

internal static class Program
{
    internal static string Location => typeof(Program).Assembly.Location;

    private static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(Location).ToLowerInvariant();
        switch (name)
        {
            case "java": return Java.Run(args);
            case "ferium": return Ferium.Run(args);
            case "minecraftlauncher": return MinecraftLauncher.Run();
            case "7daystodie": return SevenDaysToDie.Run(args);
            default: Console.Error.WriteLine("Unknown stand-in name: " + name); return 1;
        }
    }
}
