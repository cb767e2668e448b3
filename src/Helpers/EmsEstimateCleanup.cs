using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenbeVo.Desktop.Helpers;

internal sealed record EmsCleanupResult(
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Failed)
{
    internal static EmsCleanupResult Empty { get; } =
        new(Array.Empty<string>(), Array.Empty<string>());
}

internal static class EmsEstimateCleanup
{
    internal static EmsCleanupResult DeleteOldEstimateFiles(
        string path,
        int days,
        DateTime? nowUtc = null)
    {
        // A non-positive days value or a missing folder deletes nothing.
        if (string.IsNullOrWhiteSpace(path) || days <= 0 || !Directory.Exists(path))
            return EmsCleanupResult.Empty;
        var cutoffUtc = (nowUtc ?? DateTime.UtcNow).AddDays(-days);
        FileInfo[] files;
        try
        {
            // Zero-length files and names of four characters or fewer are excluded, so the
            // extension cut in GetEstimatePrefix never empties a name.
            files=new DirectoryInfo(path).GetFiles("*",SearchOption.TopDirectoryOnly)
                .Where(file=>file.Length>0&&!string.IsNullOrWhiteSpace(file.Name)
                    &&file.Name.Length>4)
                .ToArray();
        }
        catch
        {
            return EmsCleanupResult.Empty;
        }

        // Age is judged only by the .ENV file; every file of its estimate is deleted with it,
        // whatever its own age.
        var envFiles=files.Where(file=>file.Extension.Equals(".ENV",StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if(envFiles.Length==0)
            return EmsCleanupResult.Empty;

        var deleted=new List<string>();
        var failed=new List<string>();
        foreach(var envFile in envFiles.Where(file=>file.LastWriteTimeUtc<cutoffUtc))
        {
            var prefix=GetEstimatePrefix(envFile.Name);
            foreach(var matching in files.Where(file=>IsEstimateFile(file.Name,prefix)))
            {
                try
                {
                    // A file that fails to delete is recorded and the rest are still tried.
                    matching.Delete();
                    deleted.Add(matching.Name);
                }
                catch
                {
                    failed.Add(matching.Name);
                }
            }
        }
        return new EmsCleanupResult(deleted,failed);
    }

    private static string GetEstimatePrefix(string fileName)
    {
        var name=fileName.ToUpperInvariant();
        // Drops a four-character extension, for example "ABC123.ENV" becomes "ABC123".
        return name[..^4];
    }

    /// <summary>
    /// A file is part of an estimate when its base name is the estimate's, or is the estimate's
    /// followed by the EMS letter of its kind: A for AD1, B for AD2, V for VEH, and any of the
    /// three for a DBT memo; or when it is a numbered line file such as "EST1-2.LIN". So "EST1"
    /// takes "EST1A.AD1" but not "EST10.LIN" or "EST1A.ENV".
    /// </summary>
    internal static bool IsEstimateFile(string fileName, string prefix)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        if (name.Equals(prefix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        var suffix = name[prefix.Length..].ToUpperInvariant();
        return Path.GetExtension(fileName).ToUpperInvariant() switch
        {
            ".AD1" => suffix == "A",
            ".AD2" => suffix == "B",
            ".VEH" => suffix == "V",
            ".DBT" => suffix is "A" or "B" or "V",
            ".LIN" => suffix.Length > 1 && suffix[0] == '-' && suffix[1..].All(char.IsAsciiDigit),
            _ => false
        };
    }
}
