// Stand-in for the AlroFen licence server, for trying the updater where the real one can't be
// reached. It serves the Tester Agreement and refuses everything else: it makes no key, token,
// manifest or signature. Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080

var app = WebApplication.Create(args);
var agreementPath = Path.Combine(AppContext.BaseDirectory, "agreement.json");

app.MapGet("v1/agreement", () => Results.Text(File.ReadAllText(agreementPath), "application/json"));

// Every licence is refused, so activation never hands out a token.
app.MapPost("v1/activate", () => Refuse(403, "invalid_key", "This licence key is not valid."));

// Without a token from activation, every call that needs one is refused.
app.MapGet("v1/manifest", BadToken);
app.MapGet("v1/download/{version}", BadToken);
app.MapPost("v1/deactivate", BadToken);

app.Run();

static IResult BadToken() => Refuse(401, "bad_token", "This licence token is not valid.");

static IResult Refuse(int status, string error, string message) =>
    Results.Json(new { error, message }, statusCode: status);
