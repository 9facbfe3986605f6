/*
 * Builds servers.dat bytes by hand and checks that MinecraftServers.AddServer adds the server
 * entry for a game version only when that address is not listed yet. It also checks that damaged
 * lists and unknown versions are rejected, and that Ensure rewrites the file with a backup only
 * when its content changes. Servers and Text produce the exact byte layout that AddServer's output
 * is compared against, byte for byte.
 */
using System.Text;

namespace WeldeLor.Tests;

public class MinecraftServersTests
{
    private const string OldWorld = "minecraft.selvotia.example:25565";

    private static void Text(List<byte> data, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The length prefix is two big-endian bytes counting UTF-8 bytes, not characters: the en
        // dash in the server names takes three bytes, so the prefix differs from string.Length.
        data.AddRange(new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length });
        data.AddRange(bytes);
    }

    /// <summary>servers.dat: a root compound with a "servers" list of (name, ip) compounds.</summary>
    private static byte[] Servers(params (string Name, string Ip)[] servers)
    {
        var data = new List<byte> { 10, 0, 0, 9 };
        Text(data, "servers");
        // After the list's name come the element type and a four-byte big-endian count, of which
        // only the low byte is set, so this helper builds lists of at most 255 entries. Index 13
        // is that element type: 4 opening bytes, 2 length bytes and the 7 bytes of "servers".
        data.AddRange(new byte[] { 10, 0, 0, 0, (byte)servers.Length });
        foreach (var (name, ip) in servers)
        {
            data.Add(8); Text(data, "name"); Text(data, name);
            data.Add(8); Text(data, "ip"); Text(data, ip);
            data.Add(0);
        }
        // Closes the root compound; each server compound was already closed by its own trailing 0.
        data.Add(0);
        return data.ToArray();
    }

    [Fact]
    public void TheWorldsServerIsAddedOnceToTheList()
    {
        Assert.Equal(Servers(("Alex & Sam – Alte Welt", OldWorld)), MinecraftServers.AddServer(new byte[] { 10, 0, 0, 0 }, "1.21.4"));
        Assert.Equal(Servers(("Andere", "other.example:25565"), ("Selvotia – Aktuelle Welt", "minecraft.selvotia.example:25566")),
            MinecraftServers.AddServer(Servers(("Andere", "other.example:25565")), "26.3"));
        var emptied = Servers(); emptied[13] = 0; // the game saves an emptied list with element type 0
        Assert.Equal(Servers(("Alex & Sam – Alte Welt", OldWorld)), MinecraftServers.AddServer(emptied, "1.21.4"));
        var present = Servers(("Eigener Name", OldWorld.ToUpperInvariant()));
        // The entry has a different name and an upper-cased address, yet Assert.Same shows the
        // input array itself comes back: the address match ignores case and nothing is copied.
        Assert.Same(present, MinecraftServers.AddServer(present, "1.21.4"));
    }

    [Fact]
    public void ABrokenListThrowsAndIsNeverReplaced()
    {
        var list = Servers(("Andere", "other.example:25565"));
        Assert.Throws<InvalidDataException>(() => MinecraftServers.AddServer(list.Take(list.Length - 1).ToArray(), "1.21.4"));
        Assert.Throws<InvalidDataException>(() => MinecraftServers.AddServer(list.Concat(new byte[] { 0 }).ToArray(), "1.21.4"));
        // An element type of 0 is only accepted for an empty list; with one entry present it is
        // invalid data.
        var untyped = list.ToArray(); untyped[13] = 0;
        Assert.Throws<InvalidDataException>(() => MinecraftServers.AddServer(untyped, "1.21.4"));
        Assert.Throws<ArgumentException>(() => MinecraftServers.AddServer(list, "1.20"));

        var instance = TestEnvironment.Temp();
        var file = Path.Combine(instance, "servers.dat");
        File.WriteAllBytes(file, list.Take(list.Length - 1).ToArray());
        Assert.Throws<InvalidDataException>(() => MinecraftServers.Ensure(instance, "1.21.4"));
        // The damaged file stays byte for byte as it was, and no backup file appears beside it.
        Assert.Equal(list.Take(list.Length - 1), File.ReadAllBytes(file));
        Assert.Single(Directory.GetFiles(instance));
    }

    [Fact]
    public void EnsureKeepsABackupOnlyWhenTheListChanges()
    {
        var instance = TestEnvironment.Temp();
        MinecraftServers.Ensure(instance, "1.21.4");
        MinecraftServers.Ensure(instance, "1.21.4");
        Assert.Equal(new[] { "servers.dat" }, Directory.GetFiles(instance).Select(Path.GetFileName));

        var other = Servers(("Andere", "other.example:25565"));
        File.WriteAllBytes(Path.Combine(instance, "servers.dat"), other);
        MinecraftServers.Ensure(instance, "1.21.4");
        Assert.Equal(other, File.ReadAllBytes(Assert.Single(Directory.GetFiles(instance, "servers.dat.backup-*"))));
        Assert.Equal(MinecraftServers.AddServer(other, "1.21.4"), File.ReadAllBytes(Path.Combine(instance, "servers.dat")));
    }
}
