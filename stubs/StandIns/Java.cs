// Stand-in for java.exe running the NeoForge installer: "-jar <installer.jar> --install-client <dir>"
// leaves the installer's version profile (version.json inside the jar) at
// <dir>/versions/<id>/<id>.json, as the real installer does; nothing is downloaded.
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace StandIns;

internal static class Java
{
    internal static int Run(string[] args)
    {
        if (args.Length != 4 || args[0] != "-jar" || args[2] != "--install-client")
        {
            Console.Error.WriteLine("java stand-in: only \"-jar <installer.jar> --install-client <dir>\" is supported.");
            return 1;
        }

        string json;
        using (var jar = ZipFile.OpenRead(args[1]))
        using (var reader = new StreamReader((jar.GetEntry("version.json") ?? throw new InvalidDataException("version.json missing in " + args[1])).Open()))
            json = reader.ReadToEnd();
        var id = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)["id"];
        var target = Path.Combine(args[3], "versions", id, id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllText(target, json);
        Console.WriteLine("Installed client profile " + id + ": " + target);
        return 0;
    }
}
