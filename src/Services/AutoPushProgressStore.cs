/*
 * Keeps the auto push checkpoint, the latest handled file time in UTC ticks, in preferences with a
 * cached copy, and stamps upload completions. One lock serializes every member. The getter loads
 * the stored value once and caches it, Complete only moves it forward, and Clear resets it to
 * zero. Each write goes to preferences before the cache changes, so a failed save throws
 * IOException and leaves the cached value as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZenbeVo.Desktop.Services;

public sealed class AutoPushProgressStore : IAutoPushProgressStore
{
    private readonly IPreferencesService _preferences;

    /// <summary>
    /// Null until the first read or write; after that it mirrors the stored checkpoint.
    /// </summary>
    private long? _lastFileTime;
    private readonly object _gate = new();

    public AutoPushProgressStore(IPreferencesService preferences)
    {
        _preferences = preferences;
    }

    /// <summary>
    /// Without preferences, reads give zero, checkpoint writes change only the cached value, and
    /// RecordUploadCompletion does nothing.
    /// </summary>
    internal AutoPushProgressStore()
    {
    }

    public long LastFileTimeUtcTicks
    {
        get
        {
            lock (_gate)
            {
                if (_lastFileTime.HasValue)
                {
                    return _lastFileTime.Value;
                }

                _ = long.TryParse(_preferences?.GetString("AUTO_PUSH_LAST_ESTIMATE_FILE_TIME", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long fileTime);
                // Rejects values a DateTime cannot hold, so a stored "-5" or an unparsable string
                // both become 0.
                _lastFileTime = fileTime >= 0L && fileTime <= DateTime.MaxValue.Ticks ? fileTime : 0L;
                return _lastFileTime.Value;
            }
        }
    }

    public void RecordUploadCompletion()
    {
        lock (_gate)
        {
            if (_preferences == null)
            {
                return;
            }

            _ = long.TryParse(_preferences.GetString("LAST_UPLOADED_AT", "0"), out long previous);
            // The max keeps the stamp from moving backward: stored 1000 with a clock reading 900
            // saves 1000 again.
            long timestamp = Math.Max(previous, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Dictionary<string, string> keyValues = new()
            {
                ["LAST_UPLOADED_AT"] = timestamp.ToString(CultureInfo.InvariantCulture),
            };
            if (!_preferences.TrySetStrings(keyValues))
            {
                throw new IOException("Unable to save uploader completion timestamp; checkpoint will be retried.");
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_preferences != null)
            {
                Dictionary<string, string> keyValues = new()
                {
                    ["AUTO_PUSH_LAST_ESTIMATE_FILE_TIME"] = "0",
                };

                if (!_preferences.TrySetStrings(keyValues))
                {
                    throw new IOException("Unable to clear auto push checkpoint.");
                }
            }

            _lastFileTime = 0L;
        }
    }

    public void Complete(long fileTimeUtcTicks)
    {
        lock (_gate)
        {
            // The getter re-enters the same lock, which Monitor allows. An older time, say 500
            // against a stored 800, still saves 800.
            long fileTime = Math.Max(LastFileTimeUtcTicks, fileTimeUtcTicks);

            if (_preferences != null)
            {
                Dictionary<string, string> values = new()
                {
                    ["AUTO_PUSH_LAST_ESTIMATE_FILE_TIME"] = fileTime.ToString(CultureInfo.InvariantCulture),
                };

                if (!_preferences.TrySetStrings(values))
                {
                    throw new IOException(
                        "Unable to save auto push timestamps to the registry; checkpoint will be retried.");
                }
            }

            _lastFileTime = fileTime;
        }
    }
}
