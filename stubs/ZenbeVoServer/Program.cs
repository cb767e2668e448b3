// A stand-in for the ZenbeVo server, which can't be had here. It answers only the routes that
// ZenbeVo Desktop calls before it is licensed, in the shapes that ZenbeVoApiService reads, and it
// refuses every licence: the program reaches registration and stops at the licence check.

const string NotActive = "This workstation is not active. Register it with an install key.";
const string Refused = "The install key was refused: this is a stand-in server, which grants no licence.";

var app = WebApplication.CreateBuilder(args).Build();

// WorkstationVersionStatus with no update.
app.MapGet("/api/get-workstation-version-status", () =>
    new { updateRequired = false, hardUpdateRequired = false });

// RegistrationResponse: StatusCode 0 with HTTP 200 is neither active (1), upgrade (426), licence
// error (HTTP 403) nor unreachable (-99), so App shows the message and opens registration.
app.MapGet("/api/validate-status", () => new { statusCode = 0, message = NotActive });

app.MapGet("/api/get-same-network-clients", () => Array.Empty<string>());

app.MapGet("/api/get-registration-clients", () => Array.Empty<object>());

app.MapPost("/api/register-with-key", () =>
    Results.Json(new { statusCode = 0, message = Refused }, statusCode: StatusCodes.Status403Forbidden));

app.Run("http://localhost:8080");
