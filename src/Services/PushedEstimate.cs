namespace ZenbeVo.Desktop.Services;

/// <summary>
/// A row of the latest pushed estimates.
/// </summary>
public sealed record PushedEstimate(
    DateTime Time,
    string FileName,
    string Owner,
    string Vehicle,
    string Vin,
    string ClaimNum,
    string RoId);
