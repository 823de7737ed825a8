// Stand-in for the game's server: the launcher's part of its API (see ../../README.md).
// Accounts, maps, modes, news and promo codes come from data.json beside it; tokens, avatars
// and used codes live in memory. Builds for /launcher/version are files in the folder given
// by --builds. Address: http://localhost:5080, another by --urls.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BatlaStubs;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:5080");
        var app = builder.Build();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var builds = app.Configuration["builds"] ?? "builds";
        var tokens = new ConcurrentDictionary<string, (string Login, DateTime Until)>();
        var avatars = new ConcurrentDictionary<string, (string Path, byte[] Bytes)>();
        var used = new ConcurrentDictionary<string, bool>();

        // the password, or a token this server issued to that login
        JsonNode? SignedIn(JsonNode body)
        {
            var login = (string?)body["login"] ?? "";
            var account = data["accounts"]!.AsArray().FirstOrDefault(a => (string?)a!["login"] == login);
            var password = (string?)body["password"] ?? "";
            if (account != null && password.Length > 0 && password == (string?)account["password"]) return account;
            return account != null && tokens.TryGetValue((string?)body["token"] ?? "", out var t) && t.Login == login && t.Until > DateTime.UtcNow ? account : null;
        }

        void Post(string path, Func<JsonNode, string, object> answer) => app.MapPost(path, async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) ?? new JsonObject();
            var account = SignedIn(body);
            return Results.Json(account == null ? new { ok = false, error = "Неверный логин или пароль." } : answer(body, (string)account["login"]!));
        });

        string Avatar(string login) => avatars.TryGetValue(login, out var a) ? a.Path : "";

        Post("/launcher/login", (body, login) =>
        {
            var token = (string?)body["token"] ?? "";
            if (!tokens.ContainsKey(token)) token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            tokens[token] = (login, DateTime.UtcNow.AddDays(30));
            return new { ok = true, token, avatar = Avatar(login) };
        });

        Post("/launcher/matches", (body, login) =>
        {
            var all = data["accounts"]!.AsArray().First(a => (string?)a!["login"] == login)!["matches"]!.AsArray();
            var matches = all.OrderByDescending(m => (double)m!["ts"]!).Take((int?)body["limit"] ?? 50).ToList();
            var done = matches.Where(m => (bool?)m!["live"] != true).ToList();
            int Sum(string key) => done.Sum(m => (int?)m![key] ?? 0);
            var totals = new { games = done.Count, wins = done.Count(m => (bool?)m!["won"] == true), kills = Sum("kills"), deaths = Sum("deaths"), damage = Sum("damage") };
            return new { ok = true, totals, matches, maps = data["maps"], modes = data["modes"] };
        });

        Post("/launcher/avatar", (body, login) =>
        {
            var bytes = Convert.FromBase64String((string?)body["data"] ?? "");
            if (bytes.Length == 0) avatars.TryRemove(login, out _);
            else avatars[login] = ($"/avatars/{login}-{Guid.NewGuid():N}{Path.GetExtension((string?)body["name"])}", bytes);
            return new { ok = true, avatar = Avatar(login) };
        });

        app.MapGet("/avatars/{name}", (string name) =>
            avatars.Values.FirstOrDefault(a => a.Path == "/avatars/" + name) is { Bytes: not null } a ? Results.File(a.Bytes, "application/octet-stream") : Results.NotFound());

        Post("/launcher/promo", (body, login) =>
        {
            var code = ((string?)body["code"] ?? "").Trim().ToUpperInvariant();
            if ((string?)data["promo"]![code] is not { } message) return new { ok = false, error = "Такого промокода нет." };
            if (!used.TryAdd(login + "\n" + code, true)) return new { ok = false, error = "Этот промокод уже активирован." };
            return new { ok = true, message };
        });

        app.MapGet("/launcher/news", () => Results.Json(new { ok = true, news = data["news"]!.AsArray().OrderByDescending(n => (double)n!["ts"]!) }));

        app.MapGet("/launcher/version", (string? os) =>
        {
            var name = os == "mac" ? "Batla-mac.zip" : "BatlaLauncher.exe";
            var file = Path.Combine(builds, name);
            if (!File.Exists(file)) return Results.Json(new { ok = false, error = "Нет сборки для " + os });
            return Results.Json(new { ok = true, md5 = os == "mac" ? MacMd5(file) : Md5(File.OpenRead(file)), url = "/" + name });
        });
        foreach (var name in new[] { "BatlaLauncher.exe", "Batla-mac.zip" })
            app.MapGet("/" + name, () => File.Exists(Path.Combine(builds, name)) ? Results.File(Path.GetFullPath(Path.Combine(builds, name))) : Results.NotFound());
        return app;
    }

    static string Md5(Stream s)
    {
        using (s) return Convert.ToHexStringLower(MD5.HashData(s));
    }

    // the launcher compares the BatlaLauncher.dll inside the bundle, not the zip
    static string MacMd5(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        var dll = archive.Entries.First(e => e.FullName.EndsWith(".app/Contents/MacOS/BatlaLauncher.dll"));
        return Md5(dll.Open());
    }
}
