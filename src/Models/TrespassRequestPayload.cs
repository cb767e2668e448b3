/*
 * A request body whose RequestType and ShopName default to empty strings, while every other field
 * is nullable. Unless the serializer options ignore nulls, unset optional fields are written as
 * JSON null, and the card fields are carried as plain strings.
 */
namespace ZenbeVo.Desktop.Models;

public sealed class TrespassRequestPayload
{
    public string RequestType { get; set; } = string.Empty;
    public string ShopName { get; set; } = string.Empty;

    public string? ShopAddress { get; set; }
    public string? RequestedClientName { get; set; }
    public string? ContactPerson { get; set; }
    public string? ContactPhone { get; set; }
    public string? ContactEmail { get; set; }
    public string? StreetAddress { get; set; }
    public string? ProvinceState { get; set; }
    public string? Country { get; set; }
    public string? CardHolderName { get; set; }
    public string? CardNumber { get; set; }
    public string? CardExpiryDate { get; set; }
    public string? Reason { get; set; }
}
