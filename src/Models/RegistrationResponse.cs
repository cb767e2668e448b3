/*
 * Carries a status code, an optional HTTP status code and a message that defaults to empty.
 */
namespace ZenbeVo.Desktop.Models;

public class RegistrationResponse
{
    public int StatusCode { get; set; }

    public int? HttpStatusCode { get; set; }

    public string Message { get; set; } = string.Empty;
}
