/*
 * Exercises DbfReader on dBase files that WriteDbf builds byte by byte in a per-test temp folder,
 * which Dispose removes. Each record starts with a one-byte deletion flag, and '*' marks a deleted
 * record that the reader skips. Field values come back trimmed and are looked up by name
 * regardless of case, at offsets that count the flag byte. Missing, short, truncated or
 * record-less files give empty results instead of throwing. The numeric helpers drop currency
 * signs and commas before converting and return the default when no number is left.
 */
using System.Text;
using Xunit;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Tests;

public sealed class DbfReaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder and file names never
    /// collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zenbevo-dbf-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ReadsTheLiveRecordsOfAnEnvFile()
    {
        var path = WriteDbf(
            [("ro_id", 6), ("OWNR_FN", 10)],
            [" R-100 Émile     ", "*R-200 Deleted   ", " R-300           "]);

        var records = DbfReader.ReadAllRecords(path);

        Assert.Equal(2, records.Count);
        // The lookup ignores case ("RO_ID" against "ro_id"), and the single Latin-1 byte written
        // for É reads back as É.
        Assert.Equal("R-100", DbfReader.GetJavaFieldValue(records[0], "RO_ID"));
        Assert.Equal("Émile", DbfReader.GetJavaFieldValue(records[0], "ownr_fn"));
        Assert.Equal("R-300", DbfReader.GetJavaFieldValue(records[1], "RO_ID"));
    }

    [Fact]
    public void ReadFirstRecordSkipsDeletedRecordsAndKeepsFieldOffsets()
    {
        var path = WriteDbf(
            [("A", 2), ("   ", 3), ("B", 4)],
            ["*xx...yyyy", " aa...bbbb"]);

        var record = DbfReader.ReadFirstRecord(path, out var fields);

        Assert.Equal(["A", "B"], fields.Select(f => f.Name));
        // Offsets include the leading deletion flag, so A starts at 1, not 0.
        Assert.Equal([1, 6], fields.Select(f => f.Offset));
        Assert.Equal("aa", record["A"]);
        Assert.Equal("bbbb", record["B"]);
    }

    [Fact]
    public void TruncatedFinalRecordStopsTheRead()
    {
        var path = WriteDbf([("A", 4)], [" one", " two"]);
        using (var stream = new FileStream(path, FileMode.Open))
        {
            // The second record " two" plus the 0x1A marker make 5 tail bytes; cutting 3 removes
            // the marker and "wo", leaving that record incomplete.
            stream.SetLength(stream.Length - 3);
        }

        Assert.Equal(["one"], DbfReader.ReadAllRecords(path).Select(r => r["A"]));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("short")]
    [InlineData("no records")]
    public void UnreadableFilesGiveNoRecords(string kind)
    {
        var path = Path.Combine(_folder, "X.ENV");
        // "missing" writes nothing, "short" writes 20 zero bytes (less than the 32-byte header),
        // and "no records" writes a valid header with a record count of zero.
        if (kind == "short")
            File.WriteAllBytes(path, new byte[20]);
        else if (kind == "no records")
            path = WriteDbf([("A", 4)], []);

        Assert.Empty(DbfReader.ReadAllRecords(path));
        Assert.Empty(DbfReader.ReadFirstRecord(path));
    }

    [Fact]
    public void GetFieldValueSkipsBlanksWhereGetJavaFieldValueStops()
    {
        var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["V_VIN"] = " ",
            ["VIN"] = " 1HGCM ",
        };

        // GetFieldValue passes over the blank V_VIN and returns the trimmed VIN, while
        // GetJavaFieldValue takes the first name present, V_VIN, and returns its trimmed value,
        // which is empty.
        Assert.Equal("1HGCM", DbfReader.GetFieldValue(record, "V_VIN", "VIN"));
        Assert.Equal("", DbfReader.GetJavaFieldValue(record, "V_VIN", "VIN"));
        Assert.Equal("", DbfReader.GetFieldValue(record, "NONE"));
    }

    [Theory]
    [InlineData("-12.6", -13)]
    [InlineData("1.2.3", 7)]
    [InlineData(" ", 7)]
    public void ParseIntOrDefaultKeepsDigitsAndDots(string raw, int expected)
    {
        Assert.Equal(expected, DbfReader.ParseIntOrDefault(raw, 7));
    }

    [Theory]
    [InlineData("$1,234.56", 1234.56)]
    [InlineData("-$1,234.56", -1234.56)]
    [InlineData("n/a", -1)]
    public void ParseDoubleOrDefaultKeepsDigitsAndDots(string raw, double expected)
    {
        Assert.Equal(expected, DbfReader.ParseDoubleOrDefault(raw, -1));
    }

    /// <summary>
    /// Writes a dBase III file: the 32-byte header, one 32-byte descriptor per field, the 0x0D
    /// terminator, then each record as its deletion flag followed by the field bytes.
    /// </summary>
    private string WriteDbf((string Name, byte Length)[] fields, string[] records)
    {
        var path = Path.Combine(_folder, $"{Guid.NewGuid():N}.ENV");
        // The header is 32 bytes, plus 32 per field, plus the 0x0D terminator; for two fields that
        // is 32 + 64 + 1 = 97.
        var headerSize = (ushort)(32 + 32 * fields.Length + 1);
        // One byte for the deletion flag plus the sum of the field lengths.
        var recordSize = (ushort)(1 + fields.Sum(f => f.Length));
        using var writer = new BinaryWriter(File.Create(path), Encoding.Latin1);
        // Version byte for a dBase III file.
        writer.Write((byte)0x03);
        writer.Write(new byte[] { 124, 1, 1 });
        // BinaryWriter writes this count as a little-endian 32-bit value, as the header expects.
        writer.Write((uint)records.Length);
        writer.Write(headerSize);
        writer.Write(recordSize);
        // 1 + 3 + 4 + 2 + 2 = 12 bytes so far; the 20 reserved zero bytes complete the 32-byte
        // header.
        writer.Write(new byte[20]);
        foreach (var (name, length) in fields)
        {
            var descriptor = new byte[32];
            // The name sits zero-padded at the start of the descriptor, byte 11 holds the 'C'
            // character type, and byte 16 holds the field length.
            Encoding.ASCII.GetBytes(name).CopyTo(descriptor, 0);
            descriptor[11] = (byte)'C';
            descriptor[16] = length;
            writer.Write(descriptor);
        }
        writer.Write((byte)0x0D);
        foreach (var record in records)
            writer.Write(Encoding.Latin1.GetBytes(record));
        // The 0x1A byte marks the end of the dBase file.
        writer.Write((byte)0x1A);
        return path;
    }
}
