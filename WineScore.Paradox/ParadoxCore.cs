/*
 * Reads rows from a Paradox .DB file opened read-only. Open has ParadoxHeaderReader parse the
 * header and field list, then hands the open stream to the table. Records lazily follows the chain
 * of data blocks and wraps each record's raw bytes in a ParadoxRecord. ParadoxRecord finds a field
 * by case-insensitive name and decodes that field's byte slice through ParadoxValueCodec, which
 * undoes the sign-flipped big-endian number layout, reads Windows-1250 text and turns day counts
 * into dates. All enumerations share one stream and seek it per block, so interleaving two of them
 * moves each other's position. Null stands for an empty value throughout.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Text;

namespace WineScore.Paradox;

/// <summary>
/// Parser tabulek Paradox 7+ (primární soubory .DB).
/// Podporuje pouze neindexované tabulky (primary = data, ne *.PX ani *.YX),
/// typy ALPHA, SHORT, LONG, DATE, NUMBER a LOGICAL.
/// </summary>
public sealed class ParadoxTable : IDisposable
{
    /// <summary>
    /// Owned by the table and closed by Dispose; every enumeration reads through this single
    /// stream.
    /// </summary>
    private readonly Stream _stream;
    private readonly ParadoxHeaderInfo _header;
    private readonly IReadOnlyList<ParadoxField> _fields;

    private ParadoxTable(Stream stream, ParadoxHeaderInfo header, IReadOnlyList<ParadoxField> fields)
    {
        _stream = stream;
        _header = header;
        _fields = fields;
        FieldNames = fields.Select(f => f.Name).ToArray();
    }

    /// <summary>Otevře tabulku (.DB) pro čtení.</summary>
    public static ParadoxTable Open(string path)
    {
        // FileShare.ReadWrite lets the file be opened even while another process has it open for
        // writing.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            var (header, fields) = ParadoxHeaderReader.Read(stream);
            return new ParadoxTable(stream, header, fields);
        }
        catch
        {
            // No table exists yet to own the stream when header parsing fails, so it is closed
            // here before the exception is rethrown.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Počet záznamů podle hlavičky.</summary>
    public int RecordCount => _header.NumRecords;

    /// <summary>Názvy polí v pořadí dle definice tabulky.</summary>
    public IReadOnlyList<string> FieldNames { get; }

    /// <summary>Vrací true pokud tabulka obsahuje pole s daným názvem (case-insensitive).</summary>
    public bool HasField(string fieldName) =>
        FieldNames.Any(n => string.Equals(n, fieldName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Záznamy tabulky (včetně prázdných/smazaných – pole jsou pak null).</summary>
    public IEnumerable<ParadoxRecord> Records => EnumerateRecords();

    private IEnumerable<ParadoxRecord> EnumerateRecords()
    {
        // MaxTableSize counts kilobytes per block, so a value of 4 gives 4096-byte blocks.
        int blockSizeBytes = _header.MaxTableSize * 1024;
        // This is the largest used-space value treated as valid: block size minus the 6-byte block
        // header minus one record. A 4096-byte block with 50-byte records gives 4040.
        int maxUsableDataSize = blockSizeBytes - 6 - _header.RecordSize;
        int block = _header.FirstBlock;
        int blocksVisited = 0;
        int recordsYielded = 0;

        var blockHeader = new byte[6];
        // The loop stops at block number 0, after FileBlocks blocks so that a chain looping back
        // on itself still ends, or once NumRecords records have been yielded.
        while (block > 0 && blocksVisited < _header.FileBlocks && recordsYielded < _header.NumRecords)
        {
            // Blocks are numbered from 1 and follow the header directly. Block 3 with a 2048-byte
            // header and 4096-byte blocks starts at 2048 + 2 × 4096 = 10240.
            long blockOffset = _header.HeaderSize + (long)(block - 1) * blockSizeBytes;
            _stream.Seek(blockOffset, SeekOrigin.Begin);
            _stream.ReadExactly(blockHeader);

            ushort nextBlock = BinaryPrimitives.ReadUInt16LittleEndian(blockHeader.AsSpan(0, 2));
            ushort usedSpace = BinaryPrimitives.ReadUInt16LittleEndian(blockHeader.AsSpan(4, 2));

            // A block whose used-space value is over the limit contributes no records, but the
            // chain still advances through its next pointer.
            if (usedSpace <= maxUsableDataSize)
            {
                // Used space 100 with 50-byte records gives 100 / 50 + 1 = 3 records; a value of 0
                // still yields one record.
                int recordsInBlock = usedSpace / _header.RecordSize + 1;
                for (int i = 0; i < recordsInBlock && recordsYielded < _header.NumRecords; i++)
                {
                    // A fresh buffer is needed for each record because every ParadoxRecord keeps
                    // its array.
                    var data = new byte[_header.RecordSize];
                    _stream.ReadExactly(data);
                    // The stream position is relied on between yields, so records in a block are
                    // read back to back.
                    yield return new ParadoxRecord(data, _fields);
                    recordsYielded++;
                }
            }

            block = nextBlock;
            blocksVisited++;
        }
    }

    /// <summary>
    /// Once this runs, enumerating Records fails when it seeks the closed stream.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

/// <summary>Jeden záznam tabulky.</summary>
public sealed class ParadoxRecord
{
    private readonly byte[] _data;
    private readonly IReadOnlyList<ParadoxField> _fields;

    internal ParadoxRecord(byte[] data, IReadOnlyList<ParadoxField> fields)
    {
        _data = data;
        _fields = fields;
    }

    /// <summary>Hodnota textového pole. Pro ostatní datové typy vrací jejich textovou reprezentaci.</summary>
    public string? GetString(string fieldName)
    {
        // Find throws for an unknown name, so each getter throws on a missing field rather than
        // returning null.
        var field = Find(fieldName);
        var span = Span(field);
        // Logical and any type not listed here give null.
        return field.Type switch
        {
            ParadoxFieldType.Alpha => ParadoxValueCodec.DecodeAlpha(span),
            ParadoxFieldType.Short => ParadoxValueCodec.DecodeShort(span)?.ToString(CultureInfo.InvariantCulture),
            ParadoxFieldType.Long or ParadoxFieldType.AutoIncrement =>
                ParadoxValueCodec.DecodeLong(span)?.ToString(CultureInfo.InvariantCulture),
            ParadoxFieldType.Currency or ParadoxFieldType.Number =>
                ParadoxValueCodec.DecodeDouble(span)?.ToString(CultureInfo.InvariantCulture),
            ParadoxFieldType.Date =>
                ParadoxValueCodec.DecodeDate(span)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => null
        };
    }

    /// <summary>Celočíselná hodnota pole (SHORT, LONG, AUTOINCREMENT a číselná ALPHA).</summary>
    public int? GetInt(string fieldName)
    {
        var field = Find(fieldName);
        var span = Span(field);
        // Number and Currency values are truncated toward zero by the int cast. Alpha text must
        // parse as an invariant-culture integer, or the result is null.
        return field.Type switch
        {
            ParadoxFieldType.Short => ParadoxValueCodec.DecodeShort(span) is { } s ? s : null,
            ParadoxFieldType.Long or ParadoxFieldType.AutoIncrement => ParadoxValueCodec.DecodeLong(span),
            ParadoxFieldType.Currency or ParadoxFieldType.Number =>
                ParadoxValueCodec.DecodeDouble(span) is { } d ? (int)d : null,
            ParadoxFieldType.Alpha =>
                int.TryParse(ParadoxValueCodec.DecodeAlpha(span), NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : null,
            _ => null
        };
    }

    /// <summary>Desetinná hodnota pole (LONG, SHORT, NUMBER, CURRENCY a číselná ALPHA).</summary>
    public decimal? GetDecimal(string fieldName)
    {
        var field = Find(fieldName);
        var span = Span(field);
        // Alpha text is parsed with NumberStyles.Number in the invariant culture, so group
        // separators and a '.' decimal point are accepted.
        return field.Type switch
        {
            ParadoxFieldType.Currency or ParadoxFieldType.Number =>
                ParadoxValueCodec.DecodeDouble(span) is { } d ? (decimal)d : null,
            ParadoxFieldType.Short => ParadoxValueCodec.DecodeShort(span) is { } s ? (decimal)s : null,
            ParadoxFieldType.Long or ParadoxFieldType.AutoIncrement =>
                ParadoxValueCodec.DecodeLong(span) is { } l ? (decimal)l : null,
            ParadoxFieldType.Alpha =>
                decimal.TryParse(ParadoxValueCodec.DecodeAlpha(span), NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : null,
            _ => null
        };
    }

    /// <summary>Datová hodnota pole DATE.</summary>
    public DateTime? GetDate(string fieldName)
    {
        var field = Find(fieldName);
        // Fields of any other type give null instead of throwing.
        return field.Type == ParadoxFieldType.Date ? ParadoxValueCodec.DecodeDate(Span(field)) : null;
    }

    /// <summary>Logická hodnota pole LOGICAL.</summary>
    public bool? GetBool(string fieldName)
    {
        var field = Find(fieldName);
        return field.Type == ParadoxFieldType.Logical ? ParadoxValueCodec.DecodeLogical(Span(field)) : null;
    }

    /// <summary>
    /// This is a linear scan on every call; if two names differ only in case, the first one defined
    /// wins.
    /// </summary>
    private ParadoxField Find(string fieldName)
    {
        foreach (var field in _fields)
        {
            if (string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                return field;
        }
        throw new ArgumentException($"Pole '{fieldName}' v tabulce neexistuje.", nameof(fieldName));
    }

    /// <summary>
    /// The header reader rejects field layouts that end past the record size, which keeps this
    /// slice inside the record.
    /// </summary>
    private ReadOnlySpan<byte> Span(ParadoxField field) => _data.AsSpan(field.Offset, field.Size);
}

internal static class ParadoxValueCodec
{
    private const int SdnDateOffset = 1721425;

    internal static readonly Encoding Windows1250;

    static ParadoxValueCodec()
    {
        // Code page 1250 is available only after this provider is registered. The static
        // constructor runs before any member is used, including the header reader's use of
        // Windows1250.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1250 = Encoding.GetEncoding(1250);
    }

    public static string? DecodeAlpha(ReadOnlySpan<byte> data)
    {
        // A leading zero byte means an empty field.
        if (data.Length == 0 || data[0] == 0)
            return null;
        // Text ends at the first zero byte, or at the field end if there is none; trailing spaces
        // are trimmed, so an all-space value also gives null.
        int end = data.IndexOf((byte)0);
        var text = Windows1250.GetString(end < 0 ? data : data[..end]).TrimEnd(' ');
        return text.Length == 0 ? null : text;
    }

    public static short? DecodeShort(ReadOnlySpan<byte> data)
    {
        byte b0 = data[0], b1 = data[1];
        // The stored high bit is inverted. If it is set, the value is non-negative and the bit is
        // cleared; if it is clear and the value is non-zero, the bit is set back. For example, 80
        // 05 gives 5 and 7F FB gives FF FB, which is -5. All zeros mean empty.
        if ((b0 & 0x80) != 0)
        {
            b0 &= 0x7F;
        }
        else if (b0 != 0 || b1 != 0)
        {
            b0 |= 0x80;
        }
        else
        {
            return null;
        }
        return (short)((b0 << 8) | b1);
    }

    public static int? DecodeLong(ReadOnlySpan<byte> data)
    {
        byte b0 = data[0], b1 = data[1], b2 = data[2], b3 = data[3];
        if ((b0 & 0x80) != 0)
        {
            b0 &= 0x7F;
        }
        else if (b0 != 0 || b1 != 0 || b2 != 0 || b3 != 0)
        {
            b0 |= 0x80;
        }
        else
        {
            return null;
        }
        // Same scheme over four bytes: 80 00 00 01 gives 1.
        return (b0 << 24) | (b1 << 16) | (b2 << 8) | b3;
    }

    public static double? DecodeDouble(ReadOnlySpan<byte> data)
    {
        Span<byte> tmp = stackalloc byte[8];
        data[..8].CopyTo(tmp);
        // Positive doubles are stored with the sign bit set, which is cleared here. Negative ones
        // are stored with every bit inverted: -1.0 (BF F0 00…) is stored as 40 0F FF…, and the
        // loop inverts it back. Only the first four bytes are checked for emptiness.
        if ((tmp[0] & 0x80) != 0)
        {
            tmp[0] &= 0x7F;
        }
        else if (tmp[0] != 0 || tmp[1] != 0 || tmp[2] != 0 || tmp[3] != 0)
        {
            for (int i = 0; i < 8; i++)
                tmp[i] = (byte)~tmp[i];
        }
        else
        {
            return null;
        }
        return BinaryPrimitives.ReadDoubleBigEndian(tmp);
    }

    public static bool? DecodeLogical(ReadOnlySpan<byte> data)
    {
        // Zero means empty; otherwise the low bit is the value, so 0x81 gives true and 0x80 gives
        // false.
        byte b = data[0];
        if (b == 0)
            return null;
        return (b & 1) != 0;
    }

    public static DateTime? DecodeDate(ReadOnlySpan<byte> data)
    {
        // Dates are stored in the LONG format as a day count, shifted by SdnDateOffset into a
        // serial day number.
        var days = DecodeLong(data);
        if (days is null)
            return null;
        var (year, month, day) = SdnToGregorian(days.Value + SdnDateOffset);
        // A day past the month's end or a year above 9999 still makes the constructor throw, and
        // that is caught below as null.
        if (year <= 0 || month < 1 || month > 12 || day < 1)
            return null;
        try
        {
            return new DateTime(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // Převod Juliánského pořadového čísla na datum gregoriánského (proleptického) kalendáře.
    private static (int Year, int Month, int Day) SdnToGregorian(long sdn)
    {
        // Non-positive serial numbers map to (0, 0, 0), which DecodeDate rejects.
        if (sdn <= 0)
            return (0, 0, 0);

        // Traced example: 2451545 gives f = 9934359, jj = 67, then f = 145863, year = 6799, f =
        // 1532, month = 10 and day = 1. The adjustments below turn this into 2000-01-01.
        long f = (sdn + 32045) * 4 - 1;
        long jj = f / 146097;
        f = f % 146097 / 4 * 4 + 3;
        int year = (int)(jj * 100 + f / 1461);
        f = (f % 1461 / 4 + 1) * 5 - 3;
        int month = (int)(f / 153);
        int day = (int)(f % 153 / 5 + 1);

        // Months here count from March: 0–9 are March to December, and 10–11 are January and
        // February of the following year.
        if (month < 10)
        {
            month += 3;
        }
        else
        {
            year += 1;
            month -= 9;
        }
        year -= 4800;
        // There is no year zero, so year 0 becomes -1; DecodeDate rejects non-positive years
        // anyway.
        if (year <= 0)
            year--;

        return (year, month, day);
    }
}
