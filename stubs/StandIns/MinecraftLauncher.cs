// Stand-in for the official Minecraft launcher: creates .minecraft/launcher_profiles.json as
// {"profiles":{}} when it is missing, as the launcher does when first opened, then lists each
// profile's key, name, lastVersionId and gameDir on stdout and in .minecraft/launcher-stand-in.log.
using System.Web.Script.Serialization;

namespace StandIns;

internal static class MinecraftLauncher
{
    internal static int Run()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        var file = Path.Combine(root, "launcher_profiles.json");
        Directory.CreateDirectory(root);
        if (!File.Exists(file)) File.WriteAllText(file, "{\"profiles\":{}}");
        var profiles = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file))["profiles"];
        var lines = new List<string> { DateTime.Now.ToString("s") + " launcher opened, " + profiles.Count + " profiles" };
        foreach (var profile in profiles)
        {
            var values = (Dictionary<string, object>)profile.Value;
            lines.Add(string.Join(" | ", new[] { profile.Key }.Concat(new[] { "name", "lastVersionId", "gameDir" }.Select(key => values.TryGetValue(key, out var value) ? value : ""))));
        }
        foreach (var line in lines) Console.WriteLine(line);
        File.AppendAllLines(Path.Combine(root, "launcher-stand-in.log"), lines);
        return 0;
    }
}
