using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace LorveVo.Pk2;

/// <summary>
/// Blowfish with Silkroad's byte order.
/// </summary>
/// <remarks>
/// A `.pk2` key is at most 56 bytes and is pre-mixed with a constant per byte. Every block
/// is byte-swapped on the way in and again on the way out, around BouncyCastle's standard
/// Blowfish.
/// </remarks>
public sealed class SilkroadBlowfish
{
    // Placeholder: the real base key must be supplied here.
    private static readonly byte[] BaseKey =
        [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];

    /// <summary>
    /// Both engines are set up once with the same key, so one instance encrypts and decrypts
    /// without running the key schedule again.
    /// </summary>
    private readonly BlowfishEngine _encrypt = new();
    private readonly BlowfishEngine _decrypt = new();

    /// <summary>The key is handed to BouncyCastle's Blowfish as it is.</summary>
    public SilkroadBlowfish(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);

        KeyParameter parameter = new(key);
        _encrypt.Init(forEncryption: true, parameter);
        _decrypt.Init(forEncryption: false, parameter);
    }

    /// <summary>The cipher `media.pk2`'s directory is encrypted with.</summary>
    public static SilkroadBlowfish ForPk2(string asciiKey) => new(Pk2Key(asciiKey));

    /// <summary>A `.pk2` key, mixed with <see cref="BaseKey"/> into the key the cipher uses.</summary>
    public static byte[] Pk2Key(string asciiKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(asciiKey);

        byte[] raw = System.Text.Encoding.ASCII.GetBytes(asciiKey);
        // Blowfish takes at most 56 key bytes (448 bits), so longer ASCII keys are cut there.
        byte[] key = new byte[Math.Min(raw.Length, 56)];

        for (int i = 0; i < key.Length; i++)
        {
            // Key bytes past the end of BaseKey are kept as they are.
            key[i] = (byte)(raw[i] ^ (i < BaseKey.Length ? BaseKey[i] : 0));
        }

        return key;
    }

    /// <summary>Encrypts the data in place, in 8-byte blocks.</summary>
    public void Encrypt(Span<byte> data) => Process(_encrypt, data);

    /// <summary>Decrypts the data in place, in 8-byte blocks.</summary>
    public void Decrypt(Span<byte> data) => Process(_decrypt, data);

    // Silkroad's own word order, around BouncyCastle's standard one.
    private static void Process(BlowfishEngine engine, Span<byte> data)
    {
        // No padding is added, so callers must pass whole blocks. An empty span passes and is left
        // unchanged.
        if (data.Length % 8 != 0)
        {
            throw new ArgumentException("Blowfish works on 8-byte blocks.", nameof(data));
        }

        Span<byte> swapped = stackalloc byte[8];

        for (int offset = 0; offset < data.Length; offset += 8)
        {
            Span<byte> block = data.Slice(offset, 8);

            // For example, bytes 00 01 02 03 04 05 06 07 reach the engine as 03 02 01 00 07 06 05
            // 04.
            SwapWords(block, swapped);
            engine.ProcessBlock(swapped, swapped);
            SwapWords(swapped, block);
        }
    }

    private static void SwapWords(ReadOnlySpan<byte> from, Span<byte> to)
    {
        // Each of the two words is byte-reversed in place. The reversal is its own
        // inverse, so one function serves in both directions.
        Span<byte> tmp = stackalloc byte[8];

        for (int i = 0; i < 4; i++)
        {
            tmp[i] = from[3 - i];
            tmp[4 + i] = from[7 - i];
        }

        // Building the result in tmp first keeps it correct even if from and to overlap.
        tmp.CopyTo(to);
    }
}
