// Stands in for Azure Log Analytics (api.loganalytics.io) and the AAD token endpoint it is reached through
// (login.microsoftonline.com), as AdminTools._AzLogQueryContext_ calls them.
//   POST /{tenant}/oauth2/token  form grant_type=client_credentials, client_id, client_secret, resource
//        -> {"access_token":...,"token_type":"Bearer","expires_in":3599}  (tokens live in this process, 1 hour)
//   POST /v1/workspaces/{workspace}/query  Authorization: Bearer <token from above>, body {"query":"..."}
//        -> {"tables":[{"name":"PrimaryResult","columns":[TimeGenerated, OperationId, OperationName, SeverityLevel, Message],"rows":[...]}]}
// A plain stand-in, no KQL engine: the query text is not evaluated, the rows are all the rows of
// <data>/loganalytics/<workspace>.json (a JSON array of row arrays in the column order above).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

static class LogAnalytics
{
    static readonly ConcurrentDictionary<string, DateTime> Tokens = new();

    static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public static void Map(WebApplication app, string data)
    {
        app.MapPost("/{tenant}/oauth2/token", async (HttpRequest req, string tenant) =>
        {
            if (!req.HasFormContentType) return Results.Json(new { error = "invalid_request", error_description = "form body expected" }, statusCode: 400);
            var form = await req.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                return Results.Json(new { error = "invalid_request", error_description = "grant_type=client_credentials, client_id and client_secret are required" }, statusCode: 400);
            var token = "cloudstandin." + Guid.NewGuid().ToString("N");
            Tokens[token] = DateTime.UtcNow.AddSeconds(3599);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3599, resource = form["resource"].ToString() });
        });

        app.MapPost("/v1/workspaces/{workspace}/query", async (HttpRequest req, string workspace) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !Tokens.TryGetValue(auth[7..].Trim(), out var exp) || exp < DateTime.UtcNow)
                return Error(401, "InvalidTokenError", "The provided authentication is not valid for this resource.");
            string? query = null;
            try { query = (await JsonNode.ParseAsync(req.Body))?["query"]?.GetValue<string>(); } catch (Exception e) when (e is JsonException or InvalidOperationException) { }
            if (string.IsNullOrWhiteSpace(query)) return Error(400, "BadArgumentError", "The request had some invalid properties: query is missing.");
            var file = Path.Combine(data, "loganalytics", workspace + ".json");
            if (Path.GetFileName(workspace) != workspace || !File.Exists(file)) return Error(404, "WorkspaceNotFoundError", $"Workspace {workspace} not found.");
            var rows = JsonNode.Parse(await File.ReadAllTextAsync(file)) ?? new JsonArray();
            var columns = new JsonArray(
                Col("TimeGenerated", "datetime"), Col("OperationId", "string"), Col("OperationName", "string"),
                Col("SeverityLevel", "int"), Col("Message", "string"));
            var result = new JsonObject { ["tables"] = new JsonArray(new JsonObject { ["name"] = "PrimaryResult", ["columns"] = columns, ["rows"] = rows }) };
            return Results.Text(result.ToJsonString(), "application/json");
        });
    }

    static JsonObject Col(string name, string type) => new() { ["name"] = name, ["type"] = type };
}
