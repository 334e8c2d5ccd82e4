using System.Buffers.Binary;
using System.Globalization;

namespace LorveVo.Pk2;

/// <summary>
/// `SV.T`, the version file in `media.pk2`.
/// </summary>
/// <remarks>
/// A version number of up to 8 digits, carried in a 1024-byte body after a length field,
/// the number inside encrypted by <see cref="SilkroadBlowfish"/> under a key that is the
/// ASCII letters "SILKROAD".
/// </remarks>
public static class SilkroadVersion
{
    public const string FileName = "SV.T";

    /// <summary>The length field says 0x400, whatever the file is padded to after that.</summary>
    private const int BodyLength = 1024;

    /// <summary>
    /// This key goes to the cipher as it is, not through Pk2Key.
    /// </summary>
    private static readonly byte[] Key = System.Text.Encoding.ASCII.GetBytes("SILKROAD");

    public static uint Read(Pk2Archive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);

        return Parse(archive.ReadFile(FileName));
    }

    public static void Write(Pk2Archive archive, uint version)
    {
        ArgumentNullException.ThrowIfNull(archive);

        archive.WriteFile(FileName, Create(version));
    }

    /// <summary>The version number the file holds.</summary>
    public static uint Parse(ReadOnlySpan<byte> file)
    {
        // Four bytes of length plus one 8-byte block.
        if (file.Length < 12)
        {
            throw new InvalidDataException("SV.T is too short.");
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(file);

        // The length must cover at least the block and fit in the bytes that follow it.
        if (length < 8 || length > file.Length - 4)
        {
            throw new InvalidDataException("SV.T has a wrong length.");
        }

        byte[] block = file.Slice(4, 8).ToArray();

        new SilkroadBlowfish(Key).Decrypt(block);

        // The digits end at the first zero byte. Eight digits fill the block and leave no zero.
        int zero = Array.IndexOf(block, (byte)0);

        // NumberStyles.None rejects signs and spaces, and an empty string fails. Eight digits
        // never overflow a uint.
        return uint.TryParse(
            System.Text.Encoding.ASCII.GetString(block, 0, zero < 0 ? block.Length : zero),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out uint version)
            ? version
            : throw new InvalidDataException("SV.T doesn't hold a version number.");
    }

    /// <summary>The whole file, body padded to 1024 bytes, in the shape the client reads.</summary>
    public static byte[] Create(uint version)
    {
        byte[] digits = System.Text.Encoding.ASCII.GetBytes(version.ToString(CultureInfo.InvariantCulture));

        // A uint can have ten digits, as in 4294967295, but only eight fit the block.
        if (digits.Length > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(version), "At most 8 digits.");
        }

        // A block of eight, zero-padded, enciphered in place.
        byte[] file = new byte[4 + BodyLength];

        // The bytes of the body after the block stay zero.
        BinaryPrimitives.WriteInt32LittleEndian(file, BodyLength);

        Span<byte> block = file.AsSpan(4, 8);

        // For example, 123 becomes '1','2','3' followed by five zero bytes before encryption.
        digits.CopyTo(block);
        new SilkroadBlowfish(Key).Encrypt(block);

        return file;
    }
}
