// Stand-in server for every server the app calls: the lecture backend (/api/...), the Pusher-style
// WebSocket with its /broadcasting/auth, Google sign-in and Docs, Deepgram and the app version.
// One ASP.NET Core app, state in memory from a seed file. Hosts do not matter: the client's
// STUB_SERVER setting sends every call here with its path and query.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace StubServer
{
    public static class App
    {
        public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, IncludeFields = true };

        public static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--seed");
            string seed = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(AppContext.BaseDirectory, "seed.json");
            Create(i < 0 ? args : args.Where((a, n) => n != i && n != i + 1).ToArray(), seed, out _).Run();
        }

        /// <summary>Builds the server; pass --urls in args. The tests start it in their own process.</summary>
        public static WebApplication Create(string[] args, string seedPath, out Store store)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            store = Store.Load(seedPath);
            var pusher = new Pusher(store);
            app.UseWebSockets();
            LectureApi.Map(app, store, pusher);
            pusher.Map(app);
            Google.Map(app, store);
            app.Map("/v1/listen", Deepgram.Listen);
            return app;
        }

        public static IResult Ok(object body, int status = 200) => Results.Json(body, Json, statusCode: status);

        public static async Task<JsonNode> Body(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            string text = await reader.ReadToEndAsync();
            try { return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        public static int Int(JsonNode n)
        {
            if (n == null) return 0;
            return n.GetValueKind() == JsonValueKind.String ? int.TryParse((string)n, out int v) ? v : 0 : (int)n;
        }
    }
}
