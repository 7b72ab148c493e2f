// Stands in for the product's cloud servers: one local process serving
//   Azure Files (REST subset used by Azure.Storage.Files.Shares)      /{account}/{share}/{path}   AzureFiles.cs
//   the product's Azure Functions (debug-tunnel)                       /api/debug-tunnel            Functions.cs
//   Log Analytics query API + its AAD token endpoint                   /v1/workspaces/..., /{tenant}/oauth2/token   LogAnalytics.cs
//   Azure Web PubSub hub (client websocket + REST send)                /client/hubs/..., /api/hubs/...             WebPubSubHub.cs
//   Google Cloud Storage JSON API subset + its OAuth token endpoint    /storage/v1/..., /upload/..., /download/..., /token   Gcs.cs
// Start (from the repo root):
//   dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:7071 --data <folder>
//   or: dotnet stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll --urls http://127.0.0.1:7071 --data <folder>
// --urls defaults to http://127.0.0.1:7071; --data defaults to stubs/CloudStandIn/data (the shipped sample data,
// which uploads then change: give a copy with --data for test runs).
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:7071");
var app = builder.Build();

var data = Path.GetFullPath(app.Configuration["data"] ?? DefaultDataFolder());
Directory.CreateDirectory(data);
Console.WriteLine($"CloudStandIn data folder: {data}");

app.UseWebSockets();
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});
Functions.Map(app, data);
LogAnalytics.Map(app, data);
WebPubSubHub.Map(app, data);
Gcs.Map(app, Path.Combine(data, "gcs"));
AzureFiles.Map(app, Path.Combine(data, "files"));
app.Run();

// the "data" folder beside CloudStandIn.csproj, found upward from the dll (bin/<cfg>/net10.0/) or the current folder
static string DefaultDataFolder()
{
    foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "CloudStandIn.csproj"))) return Path.Combine(d.FullName, "data");
            else if (File.Exists(Path.Combine(d.FullName, "stubs", "CloudStandIn", "CloudStandIn.csproj")))
                return Path.Combine(d.FullName, "stubs", "CloudStandIn", "data");
    return "data";
}
