// Stand-in for the Chest Counter API service: the two routes the agent calls, state in memory.
// Start: dotnet run --project stubs/ChestCounterApi -- --urls http://127.0.0.1:5080 --codes ABCD2345,EFGH6789
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var codes = (app.Configuration["codes"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
var devices = new Dictionary<string, string>();
var matches = new Dictionary<(string, string), JsonNode>();
var gate = new object();
static string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

app.MapPost("/v1/agent/pair", (JsonObject body) =>
{
    lock (gate)
    {
        if (body["pairingCode"] is not JsonValue code || !codes.Remove(code.ToString())) return Results.BadRequest(new { error = "Unknown or used pairing code." });
        var (deviceId, deviceToken) = ("dev-" + Fresh()[..12], Fresh());
        devices[deviceToken] = deviceId;
        return Results.Json(new { deviceId, deviceToken }, statusCode: 201);
    }
});

app.MapPost("/v1/agent/matches", (HttpRequest request, JsonObject body) =>
{
    lock (gate)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !devices.TryGetValue(auth[7..], out var device)) return Results.Json(new { error = "Unauthorized." }, statusCode: 401);
        if (body["schemaVersion"]?.ToString() != "1" || body["match"]?["matchId"] is not JsonValue id) return Results.BadRequest(new { error = "Expected schemaVersion 1 and match.matchId." });
        var matchId = id.ToString();
        var isNew = matches.TryAdd((device, matchId), body["match"]!.DeepClone());
        var opened = string.Join(", ", body["match"]!["byType"]?.AsArray().Select(row => $"{row?["type"]}={row?["opened"]}") ?? []);
        Console.WriteLine($"Match {matchId} from {device}: opened {opened}{(isNew ? "" : " (again)")}");
        return Results.Json(new { matchId }, statusCode: isNew ? 201 : 200);
    }
});

app.Run();
