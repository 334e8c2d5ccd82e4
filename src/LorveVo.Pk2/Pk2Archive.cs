using System.Buffers.Binary;
using System.Text;

namespace LorveVo.Pk2;

/// <summary>
/// A `.pk2` archive, read and written in place.
/// </summary>
/// <remarks>
/// A 256-byte header, then folders made of blocks of 20 entries of 128 bytes each; where the
/// header says so, every entry is encrypted on its own with <see cref="SilkroadBlowfish.ForPk2"/>.
/// File data is stored as it is. Names are matched without regard to case, and a path may use
/// '/' or '\'.
/// </remarks>
public sealed class Pk2Archive : IDisposable
{
    /// <summary>
    /// Compared with the header's first bytes; the format version follows at offset 30.
    /// </summary>
    private const string Signature = "JoyMax File Manager!\n";
    private const uint Version = 0x01000002;
    private const int HeaderSize = 256;
    /// <summary>
    /// Offset 34 holds the encryption flag, 35 the first 3 bytes of the encrypted checksum text.
    /// </summary>
    private const int EncryptedOffset = 34;
    private const int ChecksumOffset = 35;
    private const int EntrySize = 128;
    private const int EntriesPerBlock = 20;
    /// <summary>
    /// 128 × 20 = 2560 bytes a block.
    /// </summary>
    private const int BlockSize = EntrySize * EntriesPerBlock;
    /// <summary>
    /// The root folder's first block follows the 256-byte header, so no block lies at 0 and a link
    /// of 0 can end a chain.
    /// </summary>
    private const long RootBlock = HeaderSize;

    // Where each field lies in a 128-byte entry.
    private const int NameOffset = 1;
    /// <summary>
    /// The field runs from byte 1 to 81; NewEntry takes at most 80 bytes, so a zero always ends the
    /// name.
    /// </summary>
    private const int NameLength = 81;
    private const int AccessTimeOffset = 82;
    private const int CreateTimeOffset = 90;
    private const int ModifyTimeOffset = 98;
    private const int PositionOffset = 106;
    private const int SizeOffset = 114;
    /// <summary>
    /// Only the 20th entry's link is read, as the offset of the folder's next block.
    /// </summary>
    private const int NextBlockOffset = 118;

    private static readonly byte[] ChecksumText = Encoding.ASCII.GetBytes("Joymax Pak File\0");

    private readonly FileStream _file;
    private readonly SilkroadBlowfish _cipher;
    private readonly bool _encrypted;
    private readonly bool _allowWrite;

    private Pk2Archive(FileStream file, SilkroadBlowfish cipher, bool encrypted, bool allowWrite)
    {
        _file = file;
        _cipher = cipher;
        _encrypted = encrypted;
        _allowWrite = allowWrite;
    }

    /// <summary>Opens the archive at <paramref name="path"/> under its key.</summary>
    /// <exception cref="InvalidDataException">It isn't a `.pk2`, or its checksum doesn't match the key.</exception>
    public static Pk2Archive Open(string path, string key, bool allowWrite)
    {
        SilkroadBlowfish cipher = SilkroadBlowfish.ForPk2(key);
        FileStream file = new(path, FileMode.Open, allowWrite ? FileAccess.ReadWrite : FileAccess.Read,
            allowWrite ? FileShare.None : FileShare.Read);

        try
        {
            byte[] header = new byte[HeaderSize];
            // At least the header and the root block: 256 + 2560 = 2816 bytes.
            if (file.Length < HeaderSize + BlockSize || file.Read(header) != HeaderSize
                || !header.AsSpan(0, Signature.Length).SequenceEqual(Encoding.ASCII.GetBytes(Signature))
                || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(30)) != Version)
            {
                throw new InvalidDataException($"\"{Path.GetFileName(path)}\" isn't a pk2 archive.");
            }

            // A copy, since Encrypt works in place and the static text must stay as it is.
            byte[] checksum = [.. ChecksumText];
            cipher.Encrypt(checksum);
            // A wrong key is refused here, before any entry is decrypted with it.
            if (!header.AsSpan(ChecksumOffset, 3).SequenceEqual(checksum.AsSpan(0, 3)))
            {
                throw new InvalidDataException($"\"{Path.GetFileName(path)}\" doesn't open with this key.");
            }

            return new Pk2Archive(file, cipher, header[EncryptedOffset] != 0, allowWrite);
        }
        catch
        {
            // On success the archive owns the stream; on any failure it's closed here.
            file.Dispose();
            throw;
        }
    }

    /// <summary>The bytes of the file at <paramref name="path"/>.</summary>
    /// <exception cref="FileNotFoundException">There is no such file.</exception>
    public byte[] ReadFile(string path)
    {
        (long at, byte[] entry) = FindFile(path)
            ?? throw new FileNotFoundException($"\"{path}\" isn't in the archive.", path);

        byte[] data = new byte[BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(SizeOffset))];
        _file.Position = Position(entry);
        _file.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Writes <paramref name="data"/> as the file at <paramref name="path"/>: in place when it fits
    /// where the old file was, else at the end of the archive. Missing folders are made.
    /// </summary>
    public void WriteFile(string path, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        CheckWritable();

        string[] parts = Split(path);
        // With make set, FolderOf returns a block for every path, never null.
        long folder = FolderOf(parts, make: true)!.Value;
        if (Find(folder, parts[^1], Pk2EntryType.File) is ({ } at, { } entry))
        {
            // Data no longer than the old file overwrites it; larger data goes to the end, and the
            // old bytes are left where they were.
            long position = data.Length <= BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(SizeOffset))
                ? Position(entry)
                : _file.Length;
            // Data first, so the entry is rewritten only to point at bytes already written.
            WriteAt(position, data);
            BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(PositionOffset), position);
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(SizeOffset), (uint)data.Length);
            BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(ModifyTimeOffset), DateTime.UtcNow.ToFileTimeUtc());
            WriteEntry(at, entry);
            return;
        }

        long end = _file.Length;
        WriteAt(end, data);
        // The data takes the end before AddEntry, which may append a new block after it.
        AddEntry(folder, NewEntry(Pk2EntryType.File, parts[^1], end, (uint)data.Length));
    }

    /// <summary>Empties the entry of the file at <paramref name="path"/>; a path that isn't there changes nothing.</summary>
    public void DeleteFile(string path)
    {
        CheckWritable();

        if (FindFile(path) is ({ } at, { } entry))
        {
            // The 20th entry of a block still links the folder's next block.
            byte[] empty = new byte[EntrySize];
            entry.AsSpan(NextBlockOffset, 8).CopyTo(empty.AsSpan(NextBlockOffset));
            WriteEntry(at, empty);
        }
    }

    public void Dispose() => _file.Dispose();

    private void CheckWritable()
    {
        if (!_allowWrite)
        {
            throw new InvalidOperationException("The archive was opened read-only.");
        }
    }

    private static string[] Split(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Both separators, and empty pieces dropped: "a//b\c" gives a, b, c.
        string[] parts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts : throw new ArgumentException("The path names no file.", nameof(path));
    }

    private (long At, byte[] Entry)? FindFile(string path)
    {
        string[] parts = Split(path);
        return FolderOf(parts, make: false) is { } folder ? Find(folder, parts[^1], Pk2EntryType.File) : null;
    }

    /// <summary>The first block of the folder that holds the path's file; a missing folder is made, or is null.</summary>
    private long? FolderOf(string[] parts, bool make)
    {
        long folder = RootBlock;
        foreach (string name in parts[..^1])
        {
            if (Find(folder, name, Pk2EntryType.Folder) is { } found)
            {
                folder = Position(found.Entry);
            }
            else if (make)
            {
                folder = MakeFolder(folder, name);
            }
            else
            {
                return null;
            }
        }

        return folder;
    }

    private (long At, byte[] Entry)? Find(long folder, string name, Pk2EntryType type)
    {
        foreach ((long at, byte[] entry) in Entries(folder))
        {
            // The type byte must match too, so a folder and a file may share a name; the first
            // match wins.
            if (entry[0] == (byte)type && string.Equals(Name(entry), name, StringComparison.OrdinalIgnoreCase))
            {
                return (at, entry);
            }
        }

        return null;
    }

    /// <summary>Every entry of a folder, block after block.</summary>
    private IEnumerable<(long At, byte[] Entry)> Entries(long block)
    {
        while (true)
        {
            // Holds the 20th entry after the loop, whose link leads on.
            byte[] entry = [];
            for (int i = 0; i < EntriesPerBlock; i++)
            {
                long at = block + (i * EntrySize);
                entry = ReadEntry(at);
                yield return (at, entry);
            }

            block = BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(NextBlockOffset));
            if (block == 0)
            {
                yield break;
            }
        }
    }

    /// <summary>Puts the entry into a free slot of the folder, or into a new block linked from its last one.</summary>
    private void AddEntry(long folder, byte[] entry)
    {
        // Ends as the folder's last entry, the 20th of its last block, whose link is 0.
        long last = 0;
        foreach ((long at, byte[] slot) in Entries(folder))
        {
            if (slot[0] == (byte)Pk2EntryType.Empty)
            {
                // The free slot may be a 20th entry, so its link is kept.
                slot.AsSpan(NextBlockOffset, 8).CopyTo(entry.AsSpan(NextBlockOffset));
                WriteEntry(at, entry);
                return;
            }
            last = at;
        }

        long block = NewBlock();
        WriteEntry(block, entry);
        byte[] link = ReadEntry(last);
        BinaryPrimitives.WriteInt64LittleEndian(link.AsSpan(NextBlockOffset), block);
        WriteEntry(last, link);
    }

    /// <summary>Makes a folder in <paramref name="parent"/>, with "." and "..", and returns its first block.</summary>
    private long MakeFolder(long parent, string name)
    {
        long block = NewBlock();
        // "." points at the folder's own block and ".." at the parent, before the parent gets its
        // entry.
        WriteEntry(block, NewEntry(Pk2EntryType.Folder, ".", block, 0));
        WriteEntry(block + EntrySize, NewEntry(Pk2EntryType.Folder, "..", parent, 0));
        AddEntry(parent, NewEntry(Pk2EntryType.Folder, name, block, 0));
        return block;
    }

    /// <summary>An empty block at the end of the archive.</summary>
    private long NewBlock()
    {
        // Taken from the length, so the 20 empty entries written next extend the file by 2560
        // bytes, and the next append lands after them.
        long block = _file.Length;
        for (int i = 0; i < EntriesPerBlock; i++)
        {
            WriteEntry(block + (i * EntrySize), new byte[EntrySize]);
        }
        return block;
    }

    private static byte[] NewEntry(Pk2EntryType type, string name, long position, uint size)
    {
        // Encoding.ASCII turns other characters into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(name);
        if (bytes.Length >= NameLength)
        {
            throw new ArgumentException($"\"{name}\" is longer than a pk2 name may be.", nameof(name));
        }

        byte[] entry = new byte[EntrySize];
        entry[0] = (byte)type;
        bytes.CopyTo(entry, NameOffset);
        long now = DateTime.UtcNow.ToFileTimeUtc();
        BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(AccessTimeOffset), now);
        BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(CreateTimeOffset), now);
        BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(ModifyTimeOffset), now);
        BinaryPrimitives.WriteInt64LittleEndian(entry.AsSpan(PositionOffset), position);
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(SizeOffset), size);
        return entry;
    }

    private static string Name(byte[] entry)
    {
        Span<byte> name = entry.AsSpan(NameOffset, NameLength);
        int zero = name.IndexOf((byte)0);
        return Encoding.ASCII.GetString(zero < 0 ? name : name[..zero]);
    }

    private static long Position(byte[] entry) => BinaryPrimitives.ReadInt64LittleEndian(entry.AsSpan(PositionOffset));

    private byte[] ReadEntry(long at)
    {
        byte[] entry = new byte[EntrySize];
        _file.Position = at;
        _file.ReadExactly(entry);
        if (_encrypted)
        {
            // Each 128-byte entry is decrypted alone, so one can be read without its neighbours.
            _cipher.Decrypt(entry);
        }
        return entry;
    }

    private void WriteEntry(long at, byte[] entry)
    {
        // A copy, so the caller's entry stays in plain text after it's written.
        byte[] stored = [.. entry];
        if (_encrypted)
        {
            _cipher.Encrypt(stored);
        }
        WriteAt(at, stored);
    }

    private void WriteAt(long at, byte[] data)
    {
        _file.Position = at;
        _file.Write(data);
    }
}
