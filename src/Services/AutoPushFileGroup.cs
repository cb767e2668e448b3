using System.IO;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The files of one exported estimate, found by their shared name prefix. The LIN file is always
/// there; the others may be missing.
/// </summary>
public sealed record AutoPushFileGroup(
    string Directory,
    string Prefix,
    string LinFile,
    string? EnvFile,
    string? VehFile,
    string? Ad1File,
    string? Ad2File)
{
    /// <summary>The paths of the files that are present, LIN first.</summary>
    public IReadOnlyList<string> Files =>
        new[] { LinFile, EnvFile, VehFile, Ad1File, Ad2File }.OfType<string>().ToArray();

    /// <summary>
    /// The LIN file's last write time in UTC ticks, read when the group is found; it orders the
    /// groups and is what the checkpoint saves.
    /// </summary>
    public long FileTimeUtcTicks { get; } = File.GetLastWriteTimeUtc(LinFile).Ticks;
}
