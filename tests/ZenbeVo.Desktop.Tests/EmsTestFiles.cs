using System.Text;

namespace ZenbeVo.Desktop.Tests;

/// <summary>Writes the EMS (dBASE) files of test estimates.</summary>
internal static class EmsTestFiles
{
    internal static readonly string[] LinFields =
        ["LINE_NO", "LINE_IND", "LINE_DESC", "PART_TYPE", "GLASS_FLAG", "OEM_PARTNO", "ALT_PARTNO", "ACT_PRICE", "PART_QTY"];

    /// <summary>
    /// Writes an estimate's ENV, VEH, AD1, AD2 and LIN files, named after the prefix, with one PAN
    /// line; the estimate ID is the prefix. The ENV comes last, so a reader that finds it finds the
    /// rest. Every file gets the given write time when there is one.
    /// </summary>
    internal static void WriteEstimate(string folder, string prefix, string shop = "BODY SHOP", DateTime? writeTimeUtc = null)
    {
        WriteDbf(Path.Combine(folder, prefix + ".VEH"), ["V_MODEL_YR", "V_MAKEDESC", "V_MODEL", "V_VIN"], ["2020", "HONDA", "CIVIC", "VIN-" + prefix]);
        WriteDbf(Path.Combine(folder, prefix + ".AD1"), ["OWNR_FN", "OWNR_LN", "CLM_NO"], ["ANN", "LEE", "CLM-" + prefix]);
        WriteDbf(Path.Combine(folder, prefix + ".AD2"), ["RF_CO_NM", "RF_ADDR1"], [shop, "1 MAIN"]);
        WriteDbf(Path.Combine(folder, prefix + ".LIN"), LinFields, ["1", "", "FRONT BUMPER", "PAN", "N", "52119-1", "", "250", "1"]);
        WriteDbf(Path.Combine(folder, prefix + ".ENV"), ["ESTFILE_ID", "RO_ID"], [prefix, "RO-" + prefix]);
        if (writeTimeUtc is { } time)
            foreach (var extension in new[] { ".ENV", ".VEH", ".AD1", ".AD2", ".LIN" })
                File.SetLastWriteTimeUtc(Path.Combine(folder, prefix + extension), time);
    }

    /// <summary>Writes a dBASE file of character fields, 40 wide, as the EMS exporters do.</summary>
    internal static void WriteDbf(string path, string[] fields, params string[][] rows)
    {
        const int width = 40;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((byte)0x03);
        writer.Write(new byte[3]);
        writer.Write((uint)rows.Length);
        writer.Write((ushort)(32 + 32 * fields.Length + 1));
        writer.Write((ushort)(1 + width * fields.Length));
        writer.Write(new byte[20]);
        foreach (var field in fields)
        {
            var name = new byte[11];
            Encoding.ASCII.GetBytes(field).CopyTo(name, 0);
            writer.Write(name);
            writer.Write((byte)'C');
            writer.Write(new byte[4]);
            writer.Write((byte)width);
            writer.Write(new byte[15]);
        }
        writer.Write((byte)0x0D);
        foreach (var row in rows)
        {
            writer.Write((byte)' ');
            foreach (var value in row) writer.Write(Encoding.Latin1.GetBytes(value.PadRight(width)));
        }
        writer.Flush();
        File.WriteAllBytes(path, stream.ToArray());
    }

    /// <summary>Waits up to ten seconds for the condition, failing the test if it never holds.</summary>
    internal static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting until " + what);
            await Task.Delay(10);
        }
    }
}
