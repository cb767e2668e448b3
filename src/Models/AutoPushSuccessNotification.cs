/*
 * Settable holder for a file's vehicle, claim, repair order and owner details plus the addresses
 * to notify; FileName and NotificationEmails start non-null, and every other member may stay null.
 */
namespace ZenbeVo.Desktop.Models;

/// <summary>Auto push success notification context.</summary>
public sealed class AutoPushSuccessNotification
{
    public string FileName { get; set; } = string.Empty;

    public string? Vin { get; set; }

    public string? Year { get; set; }

    public string? Make { get; set; }

    public string? Model { get; set; }

    public string? ClaimNumber { get; set; }

    public string? Ro { get; set; }

    public string? InsuranceCompany { get; set; }

    public string? Owner { get; set; }

    public List<string> NotificationEmails { get; set; } = [];
}
