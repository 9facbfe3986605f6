/*
 * Adds a server entry for a known profile version to Minecraft's servers.dat, an uncompressed NBT
 * file, unless an entry with the same ip already exists. Ensure reads the file, or starts from an
 * empty root compound, and hands it to AddServer, which walks the whole structure with Reader,
 * rejecting anything malformed. AddServer then splices a new compound into the "servers" list or
 * appends a new list. Ensure writes only when the bytes changed, first copying the old file to a
 * uniquely named backup and then replacing it through a temporary file.
 */
using System.Buffers.Binary;
using System.Text;

namespace WeldeLor;

static class MinecraftServers
{
    /// <summary>
    /// Any version other than the two listed throws ArgumentException.
    /// </summary>
    internal static string Address(string version) => version switch { "26.3" => "minecraft.selvotia.example:25566", "1.21.4" => "minecraft.selvotia.example:25565", _ => throw new ArgumentException("Unbekanntes Minecraft-Profil.") };

    internal static void Ensure(string directory, string version)
    {
        string file = Path.Combine(directory, "servers.dat");
        // The fallback bytes are an empty NBT root: compound tag 10, a zero-length name and the
        // end tag.
        byte[] original = File.Exists(file) ? File.ReadAllBytes(file) : new byte[] { 10, 0, 0, 0 };
        byte[] updated = AddServer(original, version);
        if (original.AsSpan().SequenceEqual(updated)) return;
        Directory.CreateDirectory(directory);
        if (File.Exists(file)) File.Copy(file, file + ".backup-" + Guid.NewGuid().ToString("N"));
        string temporary = file + ".tmp-" + Guid.NewGuid().ToString("N");
        // The move replaces servers.dat only with fully written bytes; the finally block removes
        // the temporary file if the write or move failed.
        try { File.WriteAllBytes(temporary, updated); File.Move(temporary, file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static byte[] AddServer(byte[] data, string version)
    {
        if (data.Length > 16 * 1024 * 1024) throw new InvalidDataException("Serverliste zu groß.");
        string address = Address(version); Reader r = new(data);
        // The root must be a compound; its name is read and ignored.
        if (r.Byte() != 10) throw new InvalidDataException("Ungültige Serverliste."); r.Text();
        int list = -1, after = -1, count = 0; bool exists = false;
        while (true)
        {
            byte type = r.Byte(); if (type == 0) break; string name = r.Text();
            // Other root entries are skipped with full validation, and their bytes are later
            // copied through unchanged.
            if (name != "servers") { r.Skip(type, 0); continue; }
            // list marks the position of the 4-byte element count. Only a single list of compounds
            // named "servers" is accepted; the game saves an empty one with element type 0.
            if (list >= 0 || type != 9) throw new InvalidDataException("Ungültige servers-Liste."); byte element = r.Byte(); list = r.Position; count = r.Count();
            if (element != 10 && (element != 0 || count != 0)) throw new InvalidDataException("Ungültige servers-Liste.");
            for (int i = 0; i < count; i++)
            {
                // Only a string tag named ip is compared with the address, ignoring case; other
                // tags in each element are skipped.
                while (true) { byte t = r.Byte(); if (t == 0) break; string n = r.Text(); if (t == 8 && n == "ip") exists |= string.Equals(r.Text(), address, StringComparison.OrdinalIgnoreCase); else r.Skip(t, 0); }
            }
            // Marks the end of the list's elements, where the new element is inserted.
            after = r.Position;
        }
        // The root's end tag must be the last byte, which the append branch relies on when it
        // drops that byte.
        if (r.Position != data.Length) throw new InvalidDataException("Unerwartete Daten nach der Serverliste.");
        if (exists) return data;
        using MemoryStream server = new(); WriteString(server, "name", version == "26.3" ? "Selvotia – Aktuelle Welt" : "Alex & Sam – Alte Welt"); WriteString(server, "ip", address); server.WriteByte(0);
        using MemoryStream output = new();
        // Without a servers list, everything but the root's end tag is copied, followed by a named
        // list holding one compound and a new end tag. Otherwise the element type byte before the
        // count becomes 10 and the count rises by one: the game's empty list, 0 then 0,0,0,0,
        // becomes 10 then 0,0,0,1, followed by the new compound and the rest of the root.
        if (list < 0) { output.Write(data.AsSpan(0, data.Length - 1)); output.WriteByte(9); Text(output, "servers"); output.WriteByte(10); Number(output, 1); server.WriteTo(output); output.WriteByte(0); }
        else { output.Write(data.AsSpan(0, list - 1)); output.WriteByte(10); Number(output, checked(count + 1)); output.Write(data.AsSpan(list + 4, after - list - 4)); server.WriteTo(output); output.Write(data.AsSpan(after)); }
        return output.ToArray();
    }

    static void WriteString(Stream s, string key, string value) { s.WriteByte(8); Text(s, key); Text(s, value); }
    /// <summary>
    /// Writes a big-endian two-byte length, then the UTF-8 bytes; the checked cast throws above
    /// 65535 bytes.
    /// </summary>
    static void Text(Stream s, string value) { byte[] b = Encoding.UTF8.GetBytes(value); Span<byte> n = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(n, checked((ushort)b.Length)); s.Write(n); s.Write(b); }
    static void Number(Stream s, int value) { Span<byte> n = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(n, value); s.Write(n); }

    /// <summary>
    /// A cursor over the input in which every read goes through Take, so a truncated buffer or an
    /// oversized length throws instead of reading past the end.
    /// </summary>
    sealed class Reader
    {
        readonly byte[] data; public int Position { get; private set; }
        public Reader(byte[] data) { this.data = data; }
        ReadOnlySpan<byte> Take(int count) { if (count < 0 || count > data.Length - Position) throw new InvalidDataException("Beschädigte Serverliste; Original bleibt unverändert."); var s = data.AsSpan(Position, count); Position += count; return s; }
        /// <summary>
        /// Count also refuses negative lengths and any length above the total input size.
        /// </summary>
        public byte Byte() => Take(1)[0]; public int Count() { int value = BinaryPrimitives.ReadInt32BigEndian(Take(4)); if (value < 0 || value > data.Length) throw new InvalidDataException("Ungültige NBT-Länge."); return value; }
        public string Text() { ushort n = BinaryPrimitives.ReadUInt16BigEndian(Take(2)); return Encoding.UTF8.GetString(Take(n)); }
        /// <summary>
        /// Skips one payload of the given NBT tag type, including nested lists and compounds;
        /// nesting deeper than 64 levels and unknown types throw.
        /// </summary>
        public void Skip(byte type, int depth)
        {
            if (depth > 64) throw new InvalidDataException("NBT zu tief verschachtelt.");
            switch (type)
            {
                case 1: Take(1); break; case 2: Take(2); break; case 3: case 5: Take(4); break; case 4: case 6: Take(8); break; case 7: Take(Count()); break; case 8: Text(); break;
                // A list whose element type is 0 may only be empty.
                case 9: byte element = Byte(); int n = Count(); if (element == 0 && n != 0) throw new InvalidDataException("Ungültige NBT-Liste."); for (int i = 0; i < n; i++) Skip(element, depth + 1); break;
                case 10: while (true) { byte child = Byte(); if (child == 0) break; Text(); Skip(child, depth + 1); } break;
                case 11: Take(checked(Count() * 4)); break; case 12: Take(checked(Count() * 8)); break; default: throw new InvalidDataException("Unbekannter NBT-Typ.");
            }
        }
    }
}
