using System.Buffers.Binary;

namespace WineScore.Paradox;

/// <summary>Typy polí Paradox (bajty v hlavičce .DB).</summary>
internal enum ParadoxFieldType : byte
{
    Alpha = 0x01,
    Date = 0x02,
    Short = 0x03,
    Long = 0x04,
    Currency = 0x05,
    Number = 0x06,
    Logical = 0x09,
    MemoBlob = 0x0C,
    Blob = 0x0D,
    FormattedMemoBlob = 0x0E,
    Ole = 0x0F,
    Graphic = 0x10,
    Time = 0x14,
    Timestamp = 0x15,
    AutoIncrement = 0x16,
    Bcd = 0x17,
    Bytes = 0x18
}

internal sealed record ParadoxField(string Name, ParadoxFieldType Type, int Size, int Offset);

internal sealed record ParadoxHeaderInfo(
    int RecordSize,
    int HeaderSize,
    byte FileType,
    int MaxTableSize,
    int NumRecords,
    int FirstBlock,
    int FileBlocks,
    int NumFields
);

internal static class ParadoxHeaderReader
{
    /// <summary>Pevná část hlavičky .DB (bajty 0–87).</summary>
    private const int FixedHeaderSize = 0x58;

    /// <summary>Velikost záhlaví datového bloku (32 bajtů).</summary>
    private const int DataHeaderSize = 0x20;

    public static (ParadoxHeaderInfo Header, IReadOnlyList<ParadoxField> Fields) Read(Stream stream)
    {
        var fixedHeader = new byte[FixedHeaderSize];
        stream.ReadExactly(fixedHeader);

        int recordSize = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(0x00, 2));
        int headerSize = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(0x02, 2));
        byte fileType = fixedHeader[0x04];
        int maxTableSize = fixedHeader[0x05];
        int numRecords = BinaryPrimitives.ReadInt32LittleEndian(fixedHeader.AsSpan(0x06, 4));
        int firstBlock = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(0x0E, 2));
        // FileBlocks caps the block walk when records are enumerated.
        int fileBlocks = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(0x0C, 2));
        int numFields = BinaryPrimitives.ReadUInt16LittleEndian(fixedHeader.AsSpan(0x21, 2));

        var header = new ParadoxHeaderInfo(recordSize, headerSize, fileType, maxTableSize,
            numRecords, firstBlock, fileBlocks, numFields);

        // Tabulky verze 4.x a novější mají za pevnou částí ještě záhlaví dat (0x20 bajtů).
        byte fileVersionId = fixedHeader[0x39];
        if (fileVersionId >= 5)
            stream.ReadExactly(new byte[DataHeaderSize]);

        // Each field descriptor is two bytes: the type and the size in bytes.
        var descriptors = new byte[numFields * 2];
        stream.ReadExactly(descriptors);

        // The table name pointer, one name pointer per field and the table name itself (261 bytes
        // in 7.x tables, 79 before) are skipped up to where the field names start.
        stream.ReadExactly(new byte[4 + numFields * 4 + (fileVersionId >= 12 ? 261 : 79)]);

        var names = new string[numFields];
        for (int i = 0; i < numFields; i++)
            names[i] = ReadNullTerminatedString(stream);

        var fields = new List<ParadoxField>(numFields);
        int offset = 0;
        // Field offsets are running totals of the descriptor sizes, so fields sit back to back in
        // the order they are defined.
        for (int i = 0; i < numFields; i++)
        {
            var type = (ParadoxFieldType)descriptors[i * 2];
            int size = FieldSize(type, descriptors[i * 2 + 1]);
            fields.Add(new ParadoxField(names[i], type, size, offset));
            offset += size;
        }

        // Record sizes above the field total are accepted, but a zero size or fields that overrun
        // the record are rejected so that spans read later cannot go outside the record buffer.
        if (recordSize <= 0 || offset > recordSize)
            throw new InvalidDataException("Neplatná hlavička tabulky: velikost záznamu neodpovídá definici polí.");

        return (header, fields);
    }

    /// <summary>Šířka pole v záznamu: u BCD udává deskriptor počet desetinných míst a pole má vždy 17 bajtů.</summary>
    private static int FieldSize(ParadoxFieldType type, int descriptorSize) =>
        type == ParadoxFieldType.Bcd ? 17 : descriptorSize;

    private static string ReadNullTerminatedString(Stream stream)
    {
        var bytes = new List<byte>();
        int b;
        // A zero byte ends the name, and the loop also ends at end of stream, where ReadByte
        // returns -1.
        while ((b = stream.ReadByte()) > 0)
            bytes.Add((byte)b);
        return ParadoxValueCodec.Windows1250.GetString(bytes.ToArray());
    }
}
