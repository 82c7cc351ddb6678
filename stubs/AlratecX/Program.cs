/*
 * Stand-in for the AlratecX notification gateway, which cannot be had here. It sends nothing: it
 * checks each POST to /api/notifications as the gateway would (the x-api-key header, a JSON body
 * with a known providerId and the fields that provider's kind needs) and appends every accepted
 * request as one JSON line to the outbox file.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
var app = builder.Build();

var apiKey = app.Configuration["ApiKey"];
var outbox = app.Configuration["Outbox"]!;
var kinds = app.Configuration.GetSection("Providers").GetChildren().ToDictionary(p => p.Key, p => p.Value);
var outboxLock = new object();

app.MapPost("/api/notifications", async (HttpRequest request) =>
{
    if (request.Headers["x-api-key"] != apiKey)
        return Results.Text("missing or wrong x-api-key", statusCode: 401);

    JsonObject? body;
    try
    {
        body = (await JsonNode.ParseAsync(request.Body)) as JsonObject;
    }
    catch (JsonException ex)
    {
        return Results.BadRequest($"body is not JSON: {ex.Message}");
    }

    var providerId = body?["providerId"]?.ToString();
    if (providerId is null || !kinds.TryGetValue(providerId, out var kind))
        return Results.BadRequest($"unknown providerId {providerId}");
    if (body!["data"] is not JsonObject data)
        return Results.BadRequest("no data");

    var reason = kind switch
    {
        "email" => Missing(data, "from", "to", "subject", "html")
            ?? (data["attachments"] as JsonArray)?.Select(a => Missing(a as JsonObject, "filename", "content")).FirstOrDefault(r => r != null),
        "whatsapp" => Missing(data, "to") ?? Missing(data["template"] as JsonObject, "name"),
        "push" => Missing(data, "target")
            ?? (new[] { "GCM", "APNS", "APNS_SANDBOX" }.Any(p => data["message"]?[p] is not null) ? null : "message needs GCM, APNS or APNS_SANDBOX"),
        _ => $"provider {providerId} has no known kind {kind}"
    };
    if (reason is not null)
        return Results.BadRequest(reason);

    var line = body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    lock (outboxLock)
        File.AppendAllText(outbox, line + Environment.NewLine);
    Console.WriteLine($"ACCEPTED {kind} to {data["to"] ?? data["target"]}: {line}");
    return Results.Accepted();
});

app.Run();

static string? Missing(JsonObject? node, params string[] fields)
{
    var missing = fields.Where(f => string.IsNullOrWhiteSpace(node?[f]?.ToString())).ToArray();
    return missing.Length == 0 ? null : $"missing {string.Join(", ", missing)}";
}
