// Stand-in for extract-xiso, the outside tool that ImportIsoAsync runs from .tools: a small
// working extractor of an image's Xbox file system (XDVDFS), called only as
// "-x -d <destination> <image>". Exit code 0 on success; else a message on stderr and 1.
using System;
using System.IO;
using System.Text;

internal static class ExtractXiso
{
    private const int Sector = 2048;
    // Where the file system starts: images rebuilt by tools, Xbox 360 XGD2 and XGD3, original Xbox.
    private static readonly long[] Offsets = { 0, 0xFD90000, 0x2080000, 0x18300000 };

    private static int Main(string[] args)
    {
        try
        {
            using (FileStream image = File.OpenRead(args[3]))
            {
                BinaryReader reader = new BinaryReader(image);
                foreach (long offset in Offsets)
                {
                    if (offset + 33 * Sector > image.Length) { continue; }
                    image.Position = offset + 32 * Sector;
                    if (Encoding.ASCII.GetString(reader.ReadBytes(20)) != "MICROSOFT*XBOX*MEDIA") { continue; }
                    uint rootSector = reader.ReadUInt32();
                    uint rootSize = reader.ReadUInt32();
                    Directory.CreateDirectory(args[2]);
                    ExtractDirectory(reader, offset, rootSector, rootSize, args[2]);
                    return 0;
                }
            }
            Console.Error.WriteLine("Not an XDVDFS image: " + args[3]);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
        }
        return 1;
    }

    private static void ExtractDirectory(BinaryReader reader, long offset, uint sector, uint size, string destination)
    {
        if (size == 0) { return; }
        reader.BaseStream.Position = offset + (long)sector * Sector;
        byte[] table = reader.ReadBytes((int)size);
        ExtractEntry(reader, offset, table, 0, destination);
    }

    // Entries form a binary tree: left and right offsets count 4-byte units from the table's start.
    private static void ExtractEntry(BinaryReader reader, long offset, byte[] table, int at, string destination)
    {
        int left = BitConverter.ToUInt16(table, at) * 4;
        int right = BitConverter.ToUInt16(table, at + 2) * 4;
        uint sector = BitConverter.ToUInt32(table, at + 4);
        uint size = BitConverter.ToUInt32(table, at + 8);
        bool isDirectory = (table[at + 12] & 0x10) != 0;
        string path = Path.Combine(destination, Encoding.ASCII.GetString(table, at + 14, table[at + 13]));
        if (left != 0) { ExtractEntry(reader, offset, table, left, destination); }
        if (isDirectory)
        {
            Directory.CreateDirectory(path);
            ExtractDirectory(reader, offset, sector, size, path);
        }
        else
        {
            reader.BaseStream.Position = offset + (long)sector * Sector;
            using (FileStream file = File.Create(path))
            {
                byte[] buffer = new byte[1 << 20];
                for (long remaining = size; remaining > 0;)
                {
                    int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0) { throw new EndOfStreamException("Image ends inside " + path); }
                    file.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }
        if (right != 0) { ExtractEntry(reader, offset, table, right, destination); }
    }
}
