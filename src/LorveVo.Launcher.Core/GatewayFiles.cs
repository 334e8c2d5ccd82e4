namespace LorveVo.Launcher.Core;

using System.Buffers.Binary;
using System.Globalization;
using System.Text;

using LorveVo.Pk2;

/// <summary>The two files in the client's data that name the gateway the client talks to.</summary>
public static class GatewayFiles
{
    public const String DivisionInfo = "DIVISIONINFO.TXT";
    public const String GatePort = "GATEPORT.TXT";

    /// <exception cref="InvalidDataException">A file doesn't hold what a client writes.</exception>
    public static GatewaySetup Read(Pk2Archive media)
    {
        ArgumentNullException.ThrowIfNull(media);

        var division = media.ReadFile(DivisionInfo);
        var reader = new SpanReader(division);

        var locale = reader.Byte();
        // The division count must be nonzero. Only the first division is read, and anything after
        // its hosts is ignored.
        if (reader.Byte() == 0)
            throw new InvalidDataException(DivisionInfo + " has no division.");

        var name = reader.String();
        reader.Byte();                                 // the zero after the name

        var hosts = new List<String>();
        // The host count is read once; a count of zero gives an empty list.
        for (int n = 0, count = reader.Byte(); n < count; n++)
        {
            hosts.Add(reader.String());
            reader.Byte();                             // the zero after the host
        }

        var text = Encoding.ASCII.GetString(media.ReadFile(GatePort)).TrimEnd(' ', '\r', '\n', '\0');
        // NumberStyles.None takes digits only, with no sign, spaces or separators; the port's
        // range isn't checked here.
        if (!Int32.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            throw new InvalidDataException(GatePort + " doesn't hold a port.");

        return new(locale, name, hosts, port);
    }

    /// <summary>Points the client's data at a gateway.</summary>
    /// <remarks>One host only.</remarks>
    /// <returns><c>true</c> if the files were rewritten, <c>false</c> if the client already pointed there</returns>
    public static Boolean Point(Pk2Archive media, String host, Int32 port)
    {
        ArgumentNullException.ThrowIfNull(media);
        ArgumentException.ThrowIfNullOrEmpty(host);
        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFFFF);

        // the locale and the name stay the media's own; nothing is rewritten
        // when the client already points there
        var current = Read(media);
        // The host is compared ordinally, so a change of case alone rewrites the files.
        if (current.Hosts.Count == 1 && current.Hosts[0] == host && current.Port == port)
            return false;

        media.WriteFile(DivisionInfo, Division(current.Locale, current.DivisionName, host));

        // eight bytes, zero-padded - the zeros are trimmed on reading
        var bytes = new Byte[8];
        // At most five digits ("65535") go into the eight bytes; the rest stay zero.
        Encoding.ASCII.GetBytes(port.ToString(CultureInfo.InvariantCulture)).CopyTo(bytes, 0);
        media.WriteFile(GatePort, bytes);
        return true;
    }

    /// <remarks>
    ///     locale, division count (1), int length, name, zero · host count (1), int length, host,
    ///     zero - the lengths don't count the zeros.
    /// </remarks>
    public static Byte[] Division(Byte locale, String name, String host)
    {
        var nameBytes = Encoding.ASCII.GetBytes(name);
        var hostBytes = Encoding.ASCII.GetBytes(host);
        var bytes = new Byte[1 + 1 + 4 + nameBytes.Length + 1 + 1 + 4 + hostBytes.Length + 1];

        var at = 0;
        bytes[at++] = locale;
        bytes[at++] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(at), nameBytes.Length);
        at += 4;
        nameBytes.CopyTo(bytes, at);
        // The +1 skips the zero after the name; a new array already holds it.
        at += nameBytes.Length + 1;

        bytes[at++] = 1;                               // one host
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(at), hostBytes.Length);
        at += 4;
        // The last byte is left zero as the host's trailing zero.
        hostBytes.CopyTo(bytes, at);

        return bytes;
    }

    /// <summary>The little-endian, length-prefixed records the client writes - read in full, or not at all.</summary>
    private ref struct SpanReader
    {
        private readonly ReadOnlySpan<Byte> _data;
        private Int32 _at;

        public SpanReader(ReadOnlySpan<Byte> data) => _data = data;

        public Byte Byte() => _at < _data.Length ? _data[_at++] : throw new InvalidDataException(DivisionInfo + " is cut short.");

        public String String()
        {
            if (_at + 4 > _data.Length)
                throw new InvalidDataException(DivisionInfo + " is cut short.");

            var length = BinaryPrimitives.ReadInt32LittleEndian(_data[_at..]);
            _at += 4;
            // A negative length is reported as a wrong length rather than left to fail in Slice.
            if (length < 0 || _at + length > _data.Length)
                throw new InvalidDataException(DivisionInfo + " has a wrong length.");

            var text = Encoding.ASCII.GetString(_data.Slice(_at, length));
            _at += length;
            return text;
        }
    }
}
