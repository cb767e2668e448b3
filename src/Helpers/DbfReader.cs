/*
 * Reads dBASE-style tables. ReadAllRecords parses the header and the 32-byte field descriptors
 * into DbfField layouts, then slices each fixed-size record into a case-insensitive map of trimmed
 * strings, skipping deleted records. ReadFirstRecord keeps the first surviving record. The other
 * helpers pick a value among alternative field names and parse loose numeric text with a default.
 * Missing files, bad headers and read errors give empty or partial results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenbeVo.Desktop.Helpers;

public class DbfField
{
    public string Name { get; set; } = string.Empty;
    public char Type { get; set; }
    public int Length { get; set; }
    /// <summary>
    /// The byte position within a record. Position 0 holds the deletion flag, so fields start at 1.
    /// </summary>
    public int Offset { get; set; }
}

public static class DbfReader
{
    public static Dictionary<string, string> ReadFirstRecord(string filePath)
    {
        return ReadFirstRecord(filePath, out _);
    }

    internal static Dictionary<string, string> ReadFirstRecord(string filePath, out IReadOnlyList<DbfField> fields)
    {
        var allRecords = ReadAllRecords(filePath, out fields);
        return allRecords.Count > 0
            ? allRecords[0]
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static List<Dictionary<string, string>> ReadAllRecords(string filePath)
    {
        return ReadAllRecords(filePath, out _);
    }

    private static List<Dictionary<string, string>> ReadAllRecords(
        string filePath,
        out IReadOnlyList<DbfField> layout)
    {
        // Assigned before any early return, so callers always get a list, possibly empty.
        var layoutMap = new List<DbfField>();
        layout = layoutMap;
        var records = new List<Dictionary<string, string>>();
        if (!File.Exists(filePath)) return records;

        try
        {
            // FileShare.ReadWrite allows reading while another process has the file open for
            // writing.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream, Encoding.Latin1);
            
            if (stream.Length < 32) return records;

            reader.ReadByte(); // signature
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();

            // Header bytes 4–7 hold the record count, 8–9 the header length, and 10–11 the record
            // length including the flag byte.
            uint numRecords = reader.ReadUInt32();
            ushort headerSize = reader.ReadUInt16();
            ushort recordSize = reader.ReadUInt16();

            if (numRecords == 0 || headerSize < 32 || recordSize == 0) return records;

            stream.Seek(32, SeekOrigin.Begin);
            int offsetVal = 1;
            // Descriptors run from byte 32 until a 0x0D terminator or a zero byte. Each one reads
            // 11+1+4+1+1+14 = 32 bytes.
            while (stream.Position < headerSize - 1)
            {
                byte firstByte = reader.ReadByte();
                if (firstByte == 0x0D || firstByte == 0) break;

                byte[] nameBytes = new byte[11];
                nameBytes[0] = firstByte;
                reader.Read(nameBytes, 1, 10);
                string name = Encoding.ASCII.GetString(nameBytes).Trim('\0', ' ').ToUpperInvariant();

                char type = (char)reader.ReadByte();
                reader.ReadBytes(4);
                byte length = reader.ReadByte();
                reader.ReadByte();
                reader.ReadBytes(14);

                // Skipped fields still advance the offset, which keeps later fields aligned:
                // lengths 8 then 5 give offsets 1 and 9.
                if (!string.IsNullOrWhiteSpace(name) && length > 0)
                {
                    layoutMap.Add(new DbfField { Name = name, Type = type, Length = length, Offset = offsetVal });
                }

                offsetVal += length;
            }

            // Data starts at headerSize, whatever the descriptor loop consumed.
            stream.Seek(headerSize, SeekOrigin.Begin);
            
            for (int i = 0; i < numRecords; i++)
            {
                // A truncated file yields its complete records and then stops.
                if (stream.Position + recordSize > stream.Length) break;
                byte[] rawRecord = reader.ReadBytes(recordSize);
                if (rawRecord.Length != recordSize) break;
                
                // '*' marks a deleted record.
                if (rawRecord[0] == 0x2A) continue;

                var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in layoutMap)
                {
                    // Fields that run past the end of the record are left out instead of throwing.
                    if (field.Offset + field.Length <= rawRecord.Length)
                    {
                        record[field.Name] = Encoding.Latin1.GetString(rawRecord, field.Offset, field.Length).Trim('\0', ' ');
                    }
                }
                records.Add(record);
            }
        }
        catch (Exception ex)
        {
            // Records read before the error are still returned. After ApplicationLog.Initialize,
            // this message also reaches the log file.
            Console.WriteLine($"[DbfReader] Error reading all records in {filePath}: {ex.Message}");
        }

        return records;
    }

    /// <summary>
    /// Blank values fall through to the next name: {"RO":" ","RO_NO":"42"} with ("RO","RO_NO")
    /// gives "42".
    /// </summary>
    public static string GetFieldValue(Dictionary<string, string> record, params string[] fieldNames)
    {
        foreach (var name in fieldNames)
        {
            if (record.TryGetValue(name, out var val) && !string.IsNullOrWhiteSpace(val))
            {
                return val.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Stops at the first name that is present, even if its value is blank, so the same example
    /// gives "".
    /// </summary>
    public static string GetJavaFieldValue(Dictionary<string, string> record, params string[] fieldNames)
    {
        foreach (var name in fieldNames)
        {
            if (record.TryGetValue(name, out var val))
            {
                return val?.Trim() ?? string.Empty;
            }
        }
        return string.Empty;
    }

    public static int ParseIntOrDefault(string rawStr, int defaultValue)
    {
        if (string.IsNullOrWhiteSpace(rawStr)) return defaultValue;
        // Removes everything except digits, dots and minus signs: "-12.6" becomes -13, and "1.2.3"
        // fails and gives the default.
        string cleaned = Regex.Replace(rawStr, @"[^\d\.-]", "");
        // Math.Round rounds halves to even, so "2.5" gives 2 and "3.5" gives 4.
        if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            return (int)Math.Round(val);
        return defaultValue;
    }

    public static double ParseDoubleOrDefault(string rawStr, double defaultValue)
    {
        if (string.IsNullOrWhiteSpace(rawStr)) return defaultValue;
        // Uses the same cleaning without rounding: "$1,234.50" becomes "1234.50", which gives
        // 1234.5.
        string cleaned = Regex.Replace(rawStr, @"[^\d\.-]", "");
        if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            return val;
        return defaultValue;
    }
}
