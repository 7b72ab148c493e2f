// Stands in for the product's Azure Functions app: only POST {AzFuncEndpoint}/debug-tunnel (CMForm._DevelopersTunnel).
// Body {"uid":"..."}; answered from <data>/users.json, an object keyed by uid whose values are
// {"cc":"1","ma":"mail@example.com","acl":"16","acid":"123","tk":"token"}:
// a known uid gets {"suc":"ok", ...those fields}, anything else {"suc":"failed"}.
using System.Text.Json;
using System.Text.Json.Nodes;

static class Functions
{
    public static void Map(WebApplication app, string data) => app.MapPost("/api/debug-tunnel", async (HttpRequest req) =>
    {
        string? uid = null;
        try { uid = (await JsonNode.ParseAsync(req.Body))?["uid"]?.GetValue<string>(); } catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        var file = Path.Combine(data, "users.json");
        var users = File.Exists(file) ? JsonNode.Parse(await File.ReadAllTextAsync(file)) as JsonObject : null;
        if (string.IsNullOrEmpty(uid) || users?[uid] is not JsonObject user) return Results.Json(new { suc = "failed" });
        var answer = new JsonObject { ["suc"] = "ok" };
        foreach (var key in new[] { "cc", "ma", "acl", "acid", "tk" }) answer[key] = user[key]?.DeepClone();
        return Results.Text(answer.ToJsonString(), "application/json");
    });
}
