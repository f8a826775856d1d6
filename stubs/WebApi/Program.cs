// Stand-in for the web API server at BASE_ENDPOINT_URL (see README.md, "Replacements in stubs/").
// It answers the calls that the client's code makes, on 127.0.0.1 at the port that the setting "Urls" gives.
using ServiceStack;
using TFI.Web.Contracts.Common;

var app = WebApplication.Create(args);
var settings = app.Configuration;

// SplashScreen.ConfigureSplashScreen: the splash image, a blank placeholder.
app.MapGet("/images/splash.png", () => Results.File(Path.Combine(AppContext.BaseDirectory, "SplashScreen.png"), "image/png"));

// SELBEVELExecutionContext: the remote log tables of one client run. Only a client that sends the API key,
// and the Cloudflare Access id and secret where they are set, gets them.
app.MapPost("/v2/api/json/reply/ClientLoggingParamsRequest", async (HttpRequest request) =>
{
    bool Sent(string header, string setting) => string.IsNullOrEmpty(settings[setting]) || request.Headers[header] == settings[setting];
    if (!Sent("X-API-Key", "ApiKey") || !Sent("CF-Access-Client-Id", "CloudflareAccessClientId") || !Sent("CF-Access-Client-Secret", "CloudflareAccessClientSecret"))
    {
        return Results.Unauthorized();
    }

    var body = (await new StreamReader(request.Body).ReadToEndAsync()).FromJson<ClientLoggingParamsRequest>();
    var response = new ClientLoggingParamsResponse
    {
        ConnectionString = settings["LogStorageConnectionString"],
        AppLogsStorageTableName = $"AppLogs{body.ClientLogId:N}",
        ErrorLogsStorageTableName = $"ErrorLogs{body.ClientLogId:N}",
    };
    response.Encrypt();
    return Results.Text(response.ToJson(), "application/json");
});

// RestApi.CurrentUser = null: an Authenticate request with the provider "logout" signs the session out. Any other
// provider wants credentials, and no request of the client's carries them.
app.MapPost("/v2/api/json/reply/Authenticate", async (HttpRequest request) =>
{
    var body = (await new StreamReader(request.Body).ReadToEndAsync()).FromJson<Authenticate>();
    if (body.provider != "logout")
    {
        return Results.BadRequest($"Authenticate ({body.provider}): no credentials.");
    }

    Console.WriteLine($"Authenticate ({body.provider}): signed out.");
    return Results.Text(new AuthenticateResponse().ToJson(), "application/json");
});

app.Run();
