// Stand-in for the cloud document service, which can't be reached from here: a small in-memory
// replacement of the data-management (JSON:API), object-storage, docs (custom attributes) and
// dm/v3 (extended properties, batch-get) endpoints that the client calls. HTTPS on loopback only,
// with the certificate make-cert.sh makes; every call but a signed download needs a bearer token.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using AccServer;
using Microsoft.AspNetCore.Hosting.Server.Features;

AccServerHost.Create(args).Run();

namespace AccServer
{
    public static class AccServerHost
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var certificate = X509Certificate2.CreateFromPemFile(
                builder.Configuration["Certificate:Path"] ?? "/usr/local/share/ca-certificates/accserver-localhost.crt",
                builder.Configuration["Certificate:KeyPath"] ?? "/etc/ssl/private/accserver-localhost.key");
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
            // Loopback only, whatever --urls says.
            builder.WebHost.UseUrls((builder.Configuration["urls"] ?? "https://127.0.0.1:5001").Split(';')
                .Select(url => new UriBuilder(url) { Scheme = "https", Host = "127.0.0.1" }.Uri.ToString().TrimEnd('/')).ToArray());
            var app = builder.Build();
            var store = Store.FromSeed(builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            // Any bearer token with at least one character after the prefix is let through, and
            // its value is never checked, unlike the real service, which rejects tokens it does
            // not accept.
            app.Use(async (context, next) =>
            {
                var authorization = context.Request.Headers.Authorization.ToString();
                if (!context.Request.Path.StartsWithSegments("/signed")
                    && (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7))
                {
                    await Api.Flat(401, "AUTH-001", "Unauthorized", "A bearer token is required.").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });
            DataRoutes.Map(app, store);
            DocsRoutes.Map(app, store);
            return app;
        }

        /// <summary>The address the started server listens on.</summary>
        public static string Address(WebApplication app)
            => app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    internal static class Api
    {
        public static JsonObject Version() => new() { ["version"] = "1.0" };

        public static IResult JsonApi(JsonNode body, int status = 200)
            => Results.Content(body.ToJsonString(), "application/vnd.api+json", statusCode: status);

        public static IResult Json(JsonNode body, int status = 200)
            => Results.Content(body.ToJsonString(), "application/json", statusCode: status);

        /// <summary>A JSON:API error document.</summary>
        public static IResult Error(int status, string code, string title, string detail)
            => JsonApi(new JsonObject
            {
                ["jsonapi"] = Version(),
                ["errors"] = new JsonArray(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["status"] = status.ToString(CultureInfo.InvariantCulture),
                    ["code"] = code, ["title"] = title, ["detail"] = detail
                })
            }, status);

        /// <summary>The flat error body of the docs and dm/v3 endpoints.</summary>
        public static IResult Flat(int status, string code, string title, string detail)
            => Json(new JsonObject { ["code"] = code, ["title"] = title, ["detail"] = detail }, status);

        public static IResult NotFound(string what) => Error(404, "NOT_FOUND", "Not Found", $"The {what} was not found.");

        public static JsonObject Href(HttpContext context, string pathAndQuery)
            => new() { ["href"] = $"{context.Request.Scheme}://{context.Request.Host}/{pathAndQuery.TrimStart('/')}" };

        public static async Task<JsonNode?> Body(HttpContext context)
        {
            try
            {
                return await JsonNode.ParseAsync(context.Request.Body);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>One page of a listing, with a next link while more remain.</summary>
        public static JsonObject Page(HttpContext context, IReadOnlyList<JsonNode> all, int defaultLimit, string self)
        {
            var query = context.Request.Query;
            var number = int.TryParse(query["page[number]"], out var n) && n > 0 ? n : 0;
            var limit = int.TryParse(query["page[limit]"], out var l) && l > 0 ? l : defaultLimit;
            var links = new JsonObject { ["self"] = Href(context, self + context.Request.QueryString) };
            if ((number + 1) * limit < all.Count)
            {
                var next = query.ToDictionary(q => q.Key, q => (string?)q.Value.ToString());
                next["page[number]"] = (number + 1).ToString(CultureInfo.InvariantCulture);
                links["next"] = Href(context, self + QueryString.Create(next));
            }
            return new JsonObject
            {
                ["jsonapi"] = Version(),
                ["links"] = links,
                ["data"] = new JsonArray(all.Skip(number * limit).Take(limit).Select(node => node.DeepClone()).ToArray())
            };
        }

        public static string Time(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }
}
