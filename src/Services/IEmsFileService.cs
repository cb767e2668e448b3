using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Reads estimates and their line items from the EMS files of the configured sources.
/// </summary>
public interface IEmsFileService
{
    Task<List<Estimation>> LoadEstimationsAsync(int sourceDays, int traderDays);

    Task<AdjustmentLoadResult> LoadLineItemsAsync(Estimation estimation);

    Task<Estimation?> LoadEstimateFileAsync(
        EmsSource source, string envPath, CancellationToken cancellationToken = default);

    Task<List<Estimation>> LoadTaskEstimationsAsync(
        EmsSource source, int maxFileId, DateTime cutoff, CancellationToken cancellationToken = default);

    Task<ScheduledEstimatePayload?> BuildScheduledPayloadAsync(
        Estimation estimation, CancellationToken cancellationToken = default);
}
