// Stand-in for ferium.exe: "--config-file <file>" then "scan --platform modrinth", "add <id>..." or
// "upgrade", on the config's active profile. Scan lists each readable jar in output_dir as a mod,
// add appends a mod per id, upgrade leaves one jar per profile mod in output_dir (a small jar for a
// mod that has none) and moves jars of no profile mod to output_dir/.old.
using System.Collections;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace StandIns;

internal static class Ferium
{
    internal static int Run(string[] args)
    {
        if (args.Length < 3 || args[0] != "--config-file")
        {
            Console.Error.WriteLine("ferium stand-in: --config-file <file> scan|add|upgrade");
            return 1;
        }

        var serializer = new JavaScriptSerializer();
        var config = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[1]));
        var profile = (Dictionary<string, object>)((IList)config["profiles"])[Convert.ToInt32(config["active_profile"])];
        var output = (string)profile["output_dir"];
        var mods = ((IList)profile["mods"]).Cast<Dictionary<string, object>>().ToList();
        profile["mods"] = mods;
        switch (args[2])
        {
            case "scan":
                foreach (var jar in Directory.GetFiles(output, "*.jar").OrderBy(path => path, StringComparer.Ordinal))
                {
                    var name = Path.GetFileNameWithoutExtension(jar);
                    if (!Readable(jar)) Console.WriteLine("Unknown file: " + Path.GetFileName(jar));
                    else if (mods.All(mod => (string)mod["name"] != name)) { mods.Add(Mod(name)); Console.WriteLine("Found " + name); }
                }
                break;
            case "add":
                foreach (var id in args.Skip(3))
                {
                    if (mods.Any(mod => string.Equals((string)mod["name"], id, StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.Error.WriteLine("Error: " + id + " is already added to the profile");
                        return 1;
                    }
                    // Any id is stored as given, as its own name and Modrinth project, with no
                    // lookup; the real ferium add resolves the project online and refuses one it
                    // cannot find.
                    mods.Add(Mod(id));
                    Console.WriteLine("Added " + id);
                }
                break;
            case "upgrade":
                var wanted = mods.Select(mod => ((string)mod["name"]).Replace('/', '-') + ".jar").ToList();
                foreach (var file in wanted.Where(file => !File.Exists(Path.Combine(output, file))))
                {
                    using (var jar = ZipFile.Open(Path.Combine(output, file), ZipArchiveMode.Create))
                    using (var writer = new StreamWriter(jar.CreateEntry("META-INF/MANIFEST.MF").Open()))
                        writer.Write("Manifest-Version: 1.0\r\nImplementation-Title: " + file + "\r\n");
                    Console.WriteLine("Downloaded " + file);
                }
                foreach (var jar in Directory.GetFiles(output, "*.jar").Where(path => !wanted.Contains(Path.GetFileName(path))))
                {
                    var old = Path.Combine(output, ".old");
                    Directory.CreateDirectory(old);
                    File.Copy(jar, Path.Combine(old, Path.GetFileName(jar)), true);
                    File.Delete(jar);
                    Console.WriteLine("Moved " + Path.GetFileName(jar) + " to .old");
                }
                Console.WriteLine("Upgraded " + wanted.Count + " mods");
                return 0;
            default:
                Console.Error.WriteLine("ferium stand-in: unknown command " + args[2]);
                return 1;
        }

        File.WriteAllText(args[1], serializer.Serialize(config));
        return 0;
    }

    private static Dictionary<string, object> Mod(string name) => new()
    {
        ["name"] = name, ["identifier"] = new Dictionary<string, object> { ["ModrinthProject"] = name }
    };

    private static bool Readable(string jar)
    {
        try { using (var archive = ZipFile.OpenRead(jar)) _ = archive.Entries.Count; return true; }
        catch (InvalidDataException) { return false; }
    }
}
