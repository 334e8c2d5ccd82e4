using System.Buffers.Binary;
using System.Text;
using LorveVo.Pk2;

namespace LorveVo.Tests;

/// <summary>A temporary folder, removed with the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lorvevo-").FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class Pk2Files
{
    public const string Key = "169841";

    /// <summary>An empty encrypted archive: the header and a root block holding ".".</summary>
    public static void MakeEmpty(string path, string key = Key)
    {
        var bytes = new byte[256 + 20 * 128];
        Encoding.ASCII.GetBytes("JoyMax File Manager!\n").CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(30), 0x01000002);
        bytes[34] = 1;
        var cipher = SilkroadBlowfish.ForPk2(key);
        var checksum = Encoding.ASCII.GetBytes("Joymax Pak File\0");
        cipher.Encrypt(checksum);
        checksum.AsSpan(0, 3).CopyTo(bytes.AsSpan(35));
        for (var i = 0; i < 20; i++)
        {
            var entry = new byte[128];
            if (i == 0)
            {
                entry[0] = (byte)Pk2EntryType.Folder;
                entry[1] = (byte)'.';
                BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(106), 256);
            }
            cipher.Encrypt(entry);
            entry.CopyTo(bytes, 256 + i * 128);
        }
        File.WriteAllBytes(path, bytes);
    }
}
