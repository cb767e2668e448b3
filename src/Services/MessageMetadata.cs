/*
 * Record pairing an optional UTC timestamp with an optional message title.
 */
namespace ZenbeVo.Desktop.Services;

internal sealed record MessageMetadata(DateTime? TimestampUtc, string? Title);
