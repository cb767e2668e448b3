/*
 * An immutable positional record with value equality that holds a job's identifier, status text,
 * and optional step, download URL, error code, message and document type.
 */
using System;

namespace ZenbeVo.Desktop.Models;

public sealed record MitchellEmsJob(
    Guid JobId,
    string Status,
    string? Step,
    string? DownloadUrl,
    string? ErrorCode,
    string? Message = null,
    string? DocumentType = null);
