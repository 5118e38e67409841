// Stand-in for the servers that the launcher calls, on one loopback address. The game portal's web
// API (a game server with sign-in and billing) is a plain stand-in: accounts and tokens live in
// memory and billing answers unpaid (battle_pay is 0 unless a test sets it in-process). The release
// API is a small working replacement: releases/latest of the one repository in PortalData.json and
// the download of its asset, a zip of the release folder (--release, by default the launcher's build).
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalreRia.Stubs
{
    public class Portal
    {
        private readonly List<PortalAccount> _accounts = new List<PortalAccount>();
        private readonly Dictionary<string, PortalAccount> _tokens = new Dictionary<string, PortalAccount>();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<Portal>();
            var app = builder.Build();

            JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "PortalData.json")));
            string releaseFolder = app.Configuration["release"]
                ?? Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net10.0-windows");

            app.MapPost("/api/register", async (HttpRequest req, Portal portal) =>
            {
                var fields = await ReadFieldsAsync(req);
                string email = fields.GetValueOrDefault("email"), password = fields.GetValueOrDefault("password");
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                    return Failure(422, "The email and password fields are required.");

                PortalAccount account = portal.Register(email, password);
                return account == null ? Failure(409, "The email has already been taken.") : Results.Json(portal.SignIn(account));
            });

            app.MapPost("/api/login", async (HttpRequest req, Portal portal) =>
            {
                var fields = await ReadFieldsAsync(req);
                PortalAccount account = portal.Find(fields.GetValueOrDefault("username"), fields.GetValueOrDefault("password"));
                return account == null ? Failure(401, "Invalid username or password.") : Results.Json(portal.SignIn(account));
            });

            app.MapGet("/api/balance", (HttpRequest req, Portal portal) =>
            {
                string header = req.Headers.Authorization.ToString();
                string token = header.StartsWith("Bearer ") ? header.Substring(7) : req.Query["token"].ToString();
                PortalAccount account = portal.FindByToken(token);
                if (account == null)
                    return Failure(401, "Unauthenticated.");

                return Results.Json(new { success = true, account = new { account.id, account.username }, battle_pay = account.battle_pay });
            });

            app.MapGet("/api/online", (Portal portal) =>
            {
                List<PortalAccount> online = portal.Online();
                return Results.Json(new
                {
                    online_count = online.Count,
                    alliance = online.Count(a => a.id % 2 == 1),
                    horde = online.Count(a => a.id % 2 == 0)
                });
            });

            app.MapGet("/api/news", () =>
            {
                var posts = data["posts"].AsArray().OrderByDescending(p => (string)p["published_at"], StringComparer.Ordinal).ToArray();
                return Results.Json(new { count = posts.Length, latest = posts.FirstOrDefault(), posts });
            });

            app.MapGet("/repos/{owner}/{name}/releases/latest", (string owner, string name, HttpRequest req) =>
            {
                JsonNode release = data["release"];
                // Owner and name are compared case-sensitively against the one release in the data
                // file, unlike GitHub, which resolves repository names regardless of case.
                if (owner != (string)release["owner"] || name != (string)release["name"])
                    return Results.NotFound(new { message = "Not Found" });

                string download = $"{req.Scheme}://{req.Host}/download/CalreRia.zip";
                // The reply holds only tag_name and one asset with name and browser_download_url,
                // unlike GitHub's, which also carries fields such as id, name, body and
                // published_at and lists every uploaded asset.
                return Results.Json(new
                {
                    tag_name = (string)release["tag_name"],
                    assets = new[] { new { name = "CalreRia.zip", browser_download_url = download } }
                });
            });

            // The asset is zipped afresh from the release folder on each request and sent
            // directly, unlike GitHub, whose browser_download_url answers with a redirect to the
            // stored file.
            app.MapGet("/download/CalreRia.zip", () =>
            {
                if (!Directory.Exists(releaseFolder))
                    return Results.NotFound();

                var zip = new MemoryStream();
                ZipFile.CreateFromDirectory(releaseFolder, zip);
                return Results.Bytes(zip.ToArray(), "application/zip", "CalreRia.zip");
            });

            return app;
        }

        /// <summary>
        /// Billing answers unpaid; only a test's own in-process call gives an account a balance.
        /// </summary>
        public void SetBattlePay(string username, int amount)
        {
            lock (_accounts) _accounts.First(a => a.username == username).battle_pay = amount;
        }

        private PortalAccount Register(string email, string password)
        {
            lock (_accounts)
            {
                if (_accounts.Any(a => a.username == email))
                    return null;

                var account = new PortalAccount { id = _accounts.Count + 1, username = email, Password = password };
                _accounts.Add(account);
                return account;
            }
        }

        private PortalAccount Find(string username, string password)
        {
            lock (_accounts) return _accounts.FirstOrDefault(a => a.username == username && a.Password == password);
        }

        private PortalAccount FindByToken(string token)
        {
            lock (_accounts) return _tokens.GetValueOrDefault(token ?? "");
        }

        private List<PortalAccount> Online()
        {
            lock (_accounts) return _tokens.Values.Distinct().ToList();
        }

        private object SignIn(PortalAccount account)
        {
            string token = Guid.NewGuid().ToString("N");
            lock (_accounts) _tokens[token] = account;
            return new
            {
                success = true,
                token,
                token_type = "Bearer",
                expires_at = DateTime.UtcNow.AddDays(30).ToString("o"),
                account = new { account.id, account.username }
            };
        }

        private static IResult Failure(int status, string message)
        {
            return Results.Json(new { success = false, message }, statusCode: status);
        }

        private static async Task<Dictionary<string, string>> ReadFieldsAsync(HttpRequest req)
        {
            if (req.HasFormContentType)
                return (await req.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString());

            return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(req.Body) ?? new Dictionary<string, string>();
        }
    }

    internal class PortalAccount
    {
        public int id { get; set; }
        public string username { get; set; }
        public string Password { get; set; }
        public int battle_pay { get; set; }
    }
}
