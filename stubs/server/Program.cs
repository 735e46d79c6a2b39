/*
 * Stand-in for all of the game's servers, one ASP.NET Core app with in-memory state seeded from
 * data/: plain HTTP on 127.0.0.1:18080 for the site and API ("/"), login ("/auth/...", Login.cs)
 * and download ("/dl/...", Download.cs); HTTPS on 127.0.0.1:18443 for the meta servers
 * (https://<id>.gameworld.example, Meta.cs) and the social hub (wss://hub.chat-relay.example/social,
 * SocialHub.cs), with the certificate that stubs/start.sh makes in stubs/.run/.
 * Test controls: POST /stub/site?maintenance=true|false[&msg=]&minLauncher=X.Y.Z, POST /stub/kick?why=18xx
 * (Meta.cs), and the social ones in SocialHub.cs. Logs one line per request to stdout.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var stubs = Environment.GetEnvironmentVariable("STUBS_DIR") ?? Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, ".."));
string Data(string f) => Path.Combine(stubs, "server", "data", f);
var run = Path.Combine(stubs, ".run");
var crt = Path.Combine(run, "server.crt");
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 18080);
    if (File.Exists(crt)) k.Listen(IPAddress.Loopback, Realms.Port, l => l.UseHttps(X509Certificate2.CreateFromPemFile(crt, Path.Combine(run, "server.key"))));
    else Console.WriteLine($"{crt} missing (stubs/start.sh makes it): no HTTPS, no meta or social");
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
    o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
var app = builder.Build();

Store.Load(Data("accounts.json"));
Realms.Load(Data("realms.json"));
Site.Load(Data("site.json"), Data("news.json"));

app.Use(async (c, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Host}{c.Request.Path} {c.Response.StatusCode}");
});
app.UseWebSockets();

Site.Map(app);
Login.Map(app);
Download.Map(app, Data("sign_private.pem"), Path.Combine(run, "dl"), Path.Combine(run, "launcher"),
             Path.Combine(stubs, "..", "src", "i18n"), Data("i18n"));
Meta.Map(app, Data("guard.json"), Path.Combine(run, "dl", "live", "files"));
SocialHub.UserOfToken = tok => Login.UserOf(tok, "social");
SocialHub.Map(app);
app.Run();

/// <summary>Stand-in for the game's website and its API: status, news, article pages, sign-up.</summary>
static class Site
{
    static JsonObject status = new();
    static JsonArray news = new();
    public static string MinLauncher => status["minLauncher"]?.GetValue<string>() ?? "1.0.0";
    static readonly Dictionary<string, string> verify = new();
    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };   // e-mail check code → account id

    public static void Load(string siteFile, string newsFile)
    {
        status = JsonNode.Parse(File.ReadAllText(siteFile))!.AsObject();
        news = JsonNode.Parse(File.ReadAllText(newsFile))!.AsArray();
    }

    static string Lang(string? l) => l == "en" ? "en" : "ko";
    static string Txt(JsonNode n, string lang, string k) => n[lang]?[k]?.GetValue<string>() ?? n["ko"]?[k]?.GetValue<string>() ?? "";
    static IResult Html(string title, string body) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body style=\"font-family:sans-serif;max-width:720px;margin:40px auto\"><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>", "text/html; charset=utf-8");

    public static void Map(WebApplication app)
    {
        // /launcher.json under the API root: "/" in a stub run, "/api" with the shipped addresses' shape
        foreach (var path in new[] { "/launcher.json", "/api/launcher.json" })
            app.MapGet(path, () => { lock (status) return Results.Content(status.ToJsonString(Json), "application/json; charset=utf-8"); });

        app.MapGet("/api/news", (int? page, string? lang) =>
        {
            const int per = 10;
            var l = Lang(lang);
            var p = Math.Max(1, page ?? 1);
            var items = news.Skip((p - 1) * per).Take(per).Select(n => new
            {
                id = n!["id"]!.GetValue<string>(), type = n["type"]!.GetValue<string>(), title = Txt(n, l, "title"),
                summary = Txt(n, l, "summary"), pin = n["pin"]?.GetValue<bool>() ?? false, at = n["at"]!.GetValue<string>()
            });
            return Results.Json(new { page = p, pages = (news.Count + per - 1) / per, items });
        });

        app.MapGet("/", (string? lang) => Html("Dreadwend", Lang(lang) == "en"
            ? "<p>The stand-in home page.</p><p><a href=\"/news?lang=en\">News</a> · <a href=\"/download?lang=en\">Download</a> · <a href=\"/signup?lang=en\">Sign up</a></p>"
            : "<p>스탠드인 홈페이지입니다.</p><p><a href=\"/news\">소식</a> · <a href=\"/download\">받기</a> · <a href=\"/signup\">가입</a></p>"));
        app.MapGet("/news", (string? lang) => Html(Lang(lang) == "en" ? "News" : "소식", "<ul>" + string.Concat(news.Select(n =>
            $"<li><a href=\"/news/{n!["id"]}?lang={Lang(lang)}\">{WebUtility.HtmlEncode(Txt(n, Lang(lang), "title"))}</a> {n["at"]}</li>")) + "</ul>"));
        app.MapGet("/news/{id}", (string id, string? lang) => news.FirstOrDefault(n => n!["id"]!.GetValue<string>() == id) is { } n
            ? Html(Txt(n, Lang(lang), "title"), $"<p><i>{n["at"]}</i></p><p>{WebUtility.HtmlEncode(Txt(n, Lang(lang), "summary"))}</p><p>{WebUtility.HtmlEncode(Txt(n, Lang(lang), "body"))}</p>")
            : Results.NotFound());
        app.MapGet("/download", () => Html("Download", "<p><a href=\"/dl/live/launcher/VALVINIX.exe\">VALVINIX.exe</a> (when the stand-in offers one)</p>"));

        app.MapGet("/signup", () => Html("Sign up", "<form method=\"post\"><p>E-mail <input name=\"email\"></p><p>Password <input name=\"password\" type=\"password\"></p>" +
            "<p>Nick <input name=\"nick\"></p><p>Character <input name=\"char\"></p><button>Sign up</button></form>"));
        app.MapPost("/signup", (HttpRequest r) =>
        {
            var f = r.Form;
            string email = f["email"].ToString().Trim(), nick = f["nick"].ToString().Trim(), ch = f["char"].ToString().Trim();
            if (!email.Contains('@') || f["password"].ToString().Length < 8 || nick == "" || ch == "" || Store.Find(email) != null || Store.Find(ch) != null)
                return Html("Sign up", "<p>Not accepted: e-mail taken or malformed, password under 8, nick or character empty or taken.</p>");
            Account a;
            lock (Store.Gate)
            {
                var n = Store.Accounts.Count + 1001;
                a = new Account { Id = "u" + n, Email = email, Password = f["password"].ToString(), Nick = nick, CharName = ch, SocialId = $"{nick.ToLowerInvariant()}#{n}" };
                Store.Accounts.Add(a);
            }
            var code = Guid.NewGuid().ToString("N");
            lock (verify) verify[code] = a.Id;
            return Html("Sign up", $"<p>Account {a.Id} made. The mail this stand-in does not send: <a href=\"/verify?code={code}\">verify the e-mail</a>.</p>");
        });
        app.MapGet("/verify", (string code) =>
        {
            string? id;
            lock (verify) verify.Remove(code, out id);
            if (id == null) return Html("Verify", "<p>Unknown code.</p>");
            lock (Store.Gate) Store.ById(id)!.Verified = true;
            return Html("Verify", "<p>E-mail verified. You can log in from the launcher.</p>");
        });

        // test control: change the status document (and the manifest's min_launcher) while running
        app.MapPost("/stub/site", (bool? maintenance, string? msg, string? minLauncher) =>
        {
            lock (status)
            {
                if (maintenance is { } m) { status["maintenance"] = m; status["maintenanceMsg"] = msg ?? ""; }
                if (minLauncher != null) status["minLauncher"] = minLauncher;
                return Results.Content(status.ToJsonString(Json), "application/json; charset=utf-8");
            }
        });
    }
}
