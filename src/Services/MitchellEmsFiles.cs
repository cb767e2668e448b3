/*
 * Installs one EMS file set from a ZIP stream into a destination folder and returns the full path
 * of its .ENV file. The archive is first checked for exactly the expected names, taken from the
 * .ENV entry's stem, and for declared sizes within a cap. Each entry is then copied into a staging
 * folder inside the destination. Under a process-wide gate, any matching files already in the
 * destination are moved into a backup folder and the staged files are moved in. If that fails, the
 * swap is rolled back, and if the rollback also fails, the backup is kept and its path is reported
 * through MitchellEmsRecoveryException.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ZenbeVo.Desktop.Services;

internal static class MitchellEmsFiles
{
    /// <summary>
    /// The cap applies both to each entry's declared Length and to the sum of all of them.
    /// </summary>
    private const long MaxExpandedBytes = 32L * 1024 * 1024;
    /// <summary>
    /// Lets only one SaveAsync in this process replace files at a time. Extraction into staging
    /// runs outside the gate.
    /// </summary>
    private static readonly SemaphoreSlim CommitGate = new(1, 1);
    /// <summary>
    /// Each suffix is appended to the stem. Stem AB12 gives AB12.ENV, AB12.LIN and AB12A.AD1, for
    /// 16 names in all, plus AB12.VEN when the archive has one.
    /// </summary>
    private static readonly string[] Suffixes =
    [".ENV", ".LIN", ".PFH", ".PFL", ".PFM", ".PFO", ".PFP", ".PFT", ".STL", ".TTL", "A.AD1", "A.dbt", "B.AD2", "B.dbt", "V.VEH", "V.dbt"];

    public static async Task<string> SaveAsync(Stream zip, string destination, CancellationToken token)
    {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        var envelope = archive.Entries.FirstOrDefault(entry =>
            entry.FullName.EndsWith(".ENV", StringComparison.OrdinalIgnoreCase));
        // [..^4] drops the .ENV extension. With no envelope the stem is empty and fails the
        // pattern below, which also rejects stems with path separators, so no entry can name a
        // subfolder.
        var stem = envelope?.FullName[..^4] ?? "";
        if (!Regex.IsMatch(stem, @"\A[A-Z0-9]{1,7}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            throw new InvalidDataException("The ZIP does not contain a valid EMS envelope.");

        var expected = Suffixes.Select(suffix => stem + suffix)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var vendorFile = stem + ".VEN";
        var hasVendor = archive.Entries.Any(entry =>
            entry.FullName.Equals(vendorFile, StringComparison.OrdinalIgnoreCase));
        if (hasVendor) expected.Add(vendorFile);
        // Each entry must remove one name from the expected set. A duplicate or unexpected name
        // fails the Remove, and the count check rules out missing files.
        if (archive.Entries.Count != expected.Count ||
            archive.Entries.Any(entry => !expected.Remove(entry.FullName)) ||
            archive.Entries.Any(entry => entry.Length < 0 || entry.Length > MaxExpandedBytes) ||
            archive.Entries.Sum(entry => entry.Length) > MaxExpandedBytes)
            throw new InvalidDataException("The ZIP does not contain a complete EMS file set.");

        // false sorts before true, so the envelope is moved into the destination last. ReplaceSet
        // moves the old envelope out first.
        var names = archive.Entries.Select(entry => entry.FullName)
            .OrderBy(IsEnvelope).ToArray();
        if (!Directory.Exists(destination))
            throw new DirectoryNotFoundException();

        // The random dot-prefixed name keeps concurrent saves from sharing a staging folder.
        var staging = Path.Combine(destination, $".ems-{Guid.NewGuid():N}");
        var backup = Path.Combine(staging, "previous");
        // Set only when a rollback fails. The finally block then leaves staging, with the backup
        // inside it, on disk.
        var keepBackup = false;
        Directory.CreateDirectory(staging);
        try
        {
            var buffer = new byte[81920];
            foreach (var entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                await using var source = entry.Open();
                // CreateNew throws if the name already exists in staging rather than overwriting
                // it.
                await using var target = new FileStream(Path.Combine(staging, entry.FullName),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920,
                    FileOptions.Asynchronous);
                // Exactly the declared Length is copied. A shorter stream makes ReadExactlyAsync
                // throw EndOfStreamException.
                var remaining = entry.Length;
                while (remaining > 0)
                {
                    var read = (int)Math.Min(buffer.Length, remaining);
                    await source.ReadExactlyAsync(buffer.AsMemory(0, read), token);
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    remaining -= read;
                }

                // Any byte beyond the declared size rejects the archive, so the size checks above
                // can't be bypassed.
                if (await source.ReadAsync(buffer.AsMemory(0, 1), token) != 0)
                    throw new InvalidDataException("An EMS file exceeds its declared size.");
            }

            await CommitGate.WaitAsync(token);
            try
            {
                // Cancellation is checked again because the wait for the gate may have been long.
                token.ThrowIfCancellationRequested();
                ReplaceSet(destination, staging, backup, stem, names, ref keepBackup);
            }
            finally { CommitGate.Release(); }
            // envelope is non-null here, because a missing one fails the stem check.
            return Path.GetFullPath(Path.Combine(destination, envelope!.FullName));
        }
        finally
        {
            if (!keepBackup) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>
    /// Takes file names from the staged set, not from the destination. The existing files are moved
    /// as a group and then the new files are moved in.
    /// </summary>
    private static void ReplaceSet(string destination, string staging, string backup,
        string stem, string[] names, ref bool keepBackup)
    {
        var expected = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The vendor name is always matched, so an old .VEN file is moved aside even when the new
        // set has none.
        expected.Add(stem + ".VEN");
        // Also catches numbered line files such as AB12-3.LIN that belong to the previous set.
        var numberedLine = new Regex(
            "\\A" + Regex.Escape(stem) + @"-[0-9]+\.LIN\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        var existing = Directory.EnumerateFiles(destination).Select(Path.GetFileName)
            .OfType<string>().Where(name => expected.Contains(name) || numberedLine.IsMatch(name))
            .OrderByDescending(IsEnvelope)
            .ToArray();
        Directory.CreateDirectory(backup);
        var moved = new List<string>(existing.Length);
        var installed = new List<string>(names.Length);
        try
        {
            foreach (var name in existing)
            {
                File.Move(Path.Combine(destination, name), Path.Combine(backup, name));
                moved.Add(name);
            }

            foreach (var name in names)
            {
                File.Move(Path.Combine(staging, name), Path.Combine(destination, name));
                installed.Add(name);
            }
        }
        catch (Exception primary) when (primary is IOException or UnauthorizedAccessException)
        {
            try
            {
                foreach (var name in installed.AsEnumerable().Reverse())
                    File.Delete(Path.Combine(destination, name));
                foreach (var name in moved.AsEnumerable().Reverse())
                    File.Move(Path.Combine(backup, name), Path.Combine(destination, name));
            }
            catch (Exception rollback) when (rollback is IOException or UnauthorizedAccessException)
            {
                keepBackup = true;
                throw new MitchellEmsRecoveryException(backup, new AggregateException(primary, rollback));
            }
            throw;
        }
    }

    private static bool IsEnvelope(string name) =>
        name.EndsWith(".ENV", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Carries the path of the backup folder left on disk after a failed rollback, so callers can show
/// it.
/// </summary>
internal sealed class MitchellEmsRecoveryException : IOException
{
    public MitchellEmsRecoveryException(string backupFolder, Exception inner)
        : base("Could not restore the previous EMS export.", inner)
    {
        BackupFolder = backupFolder;
    }

    public string BackupFolder { get; }
}
