using System.IO;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

internal static class PartsMatchStateExtensions
{
    /// <summary>
    /// Case-insensitive path lookup with OrdinalIgnoreCase dictionary (same file may
    /// be keyed with a differing drive-letter or trailing-separator variant).
    /// </summary>
    internal static EmsPartsMatchDto? Find(this IPartsMatchState state, string? emsFullPath)
    {
        // Null, empty or whitespace paths never match and never reach Path.GetFullPath.
        if (string.IsNullOrWhiteSpace(emsFullPath))
            return null;

        var snapshot = state.Matches;
        // The exact key is tried first so the common case avoids the normalizing scan.
        if (snapshot.TryGetValue(emsFullPath, out var hit))
            return hit;

        // Path-normalized fuzzy match: iterate snapshot; O(n) over session's
        // matched files which is bounded and small.
        var normalized = Path.GetFullPath(emsFullPath);
        // Every key is normalized on each scan; FirstOrDefault on no hit returns a default pair
        // whose Value is null.
        return snapshot.FirstOrDefault(pair =>
            string.Equals(Path.GetFullPath(pair.Key), normalized, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

/// <summary>
/// In-memory cache of per-EMS match outcomes for the current session. Access is
/// guarded by a lock; <see cref="Matches"/> returns a snapshot copy.
/// </summary>
public sealed class PartsMatchState : IPartsMatchState
{
    /// <summary>
    /// This map is keyed by the path exactly as stored, while the versioned map below is keyed by
    /// the full path, so the two can differ for the same file.
    /// </summary>
    private readonly Dictionary<string, EmsPartsMatchDto> _matches = new(StringComparer.OrdinalIgnoreCase);
    // Version-gated view: path -> (source fingerprint, match).
    // A match stored with a fingerprint only shows again while that version is loaded.
    private readonly Dictionary<string, (string Fp, EmsPartsMatchDto Match)> _versioned =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public IReadOnlyDictionary<string, EmsPartsMatchDto> Matches
    {
        get
        {
            lock (_lock)
            {
                // The copy is taken under the lock, so callers can enumerate it while other
                // threads keep storing.
                return new Dictionary<string, EmsPartsMatchDto>(_matches, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Storing without a fingerprint drops any versioned entry, so an older versioned match cannot
    /// reappear for that path.
    /// </summary>
    public void Store(string key, EmsPartsMatchDto match, string? fingerprint = null)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        lock (_lock)
        {
            _matches[key] = match;
            // Path.GetFullPath can throw on an invalid path, and it runs after the plain map has
            // already been updated.
            string normalized = Path.GetFullPath(key);
            if (fingerprint is null)
                _versioned.Remove(normalized);
            else
                _versioned[normalized] = (fingerprint, match);
        }
    }

    /// <summary>A stored match applies only to the exact source it was
    /// matched against; any opened change shows as unchecked until re-matched.</summary>
    public EmsPartsMatchDto? FindForVersion(string key, string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        lock (_lock)
        {
            string normalized = Path.GetFullPath(key);
            // The fingerprint must match exactly, with ordinal comparison; any other value returns
            // null.
            return _versioned.TryGetValue(normalized, out var entry)
                   && entry.Fp == fingerprint
                ? entry.Match : null;
        }
    }
}
