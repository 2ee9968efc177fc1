// Stands in for the SafetyJSA web service (jsa.asmx, SafetyDocs.asmx and the files it serves) and for the Microsoft
// sign-in (login.microsoftonline.com/common/oauth2), which the app calls and which cannot be had here.
// The contract is the client code: 001_SafetyJSA/src/Services/RestService.cs.
// Usage: dotnet run --project stubs/JsaServer [-- PORT [DATA_FOLDER]]   (or JSA_SERVER_PORT / JSA_SERVER_DATA)
using JsaServer;

var port = args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("JSA_SERVER_PORT") ?? "5080";
var data = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("JSA_SERVER_DATA") ?? "data";
var app = JsaApp.Create($"http://127.0.0.1:{port}", data);
Console.WriteLine($"JSA server stand-in on http://127.0.0.1:{port}, data in {Path.GetFullPath(data)}");
app.Run();

namespace JsaServer
{
    public static class JsaApp
    {
        /// <summary>Builds the server on its store in dataDir; the Store is in app.Services.</summary>
        public static WebApplication Create(string url, string dataDir)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var store = new Store(dataDir);
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            var api = new Api(store);
            app.Use(async (ctx, next) => { if (!await api.ServeFile(ctx)) await next(ctx); });
            app.MapMethods("/{service}.asmx/{method}", ["GET", "POST"], (HttpContext ctx, string service, string method) => api.Handle(ctx, service, method));
            app.MapGet("/{tenant}/oauth2/authorize", api.Authorize);
            app.MapPost("/{tenant}/oauth2/token", (Delegate)api.Token);
            app.MapGet("/approve/{id:int}", api.Approve);
            return app;
        }
    }
}
