/*
 * Declares the push that writes an adjusted estimate's files. The optional expected source path
 * and fingerprint let a caller tie the push to files it has already checked.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Writes an adjusted estimate to its trader folders.
/// </summary>
public interface IAdjustmentPushService
{
    Task<AdjustmentPushResult> PushAsync(
        Estimation estimation,
        IReadOnlyCollection<LineItemModel> items,
        string roId,
        string estimateId,
        IReadOnlyCollection<string>? traderTargets = null,
        CancellationToken cancellationToken = default,
        string? expectedSourcePath = null,
        string? expectedSourceFingerprint = null);
}
