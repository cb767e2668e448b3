namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The outcome of voiding an invoice.
/// </summary>
public enum InvoiceVoidOutcome
{
    Voided,
    /// <summary>The invoice was voided, but returning its quantity to inventory failed.</summary>
    VoidedReturnFailed,
    Failed,
}
