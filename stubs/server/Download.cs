/*
 * Stand-in for the game's download server (/dl/...): for each branch folder under
 * stubs/.run/dl/<branch>/files the manifest with every file's size and SHA-256, signed with
 * data/sign_private.pem (RSA PKCS#1 v1.5, SHA-256, base64 in "<name>.sig"); the files themselves;
 * the launcher binary for the self-update when one sits in stubs/.run/launcher/; and the signed
 * i18n files. The manifest is rebuilt whenever a file in the folder changes, so editing
 * files/version.json (its "app" is the game version) publishes a new game version.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

static class Download
{
    static readonly RSA key = RSA.Create();
    static readonly Dictionary<string, (long, DateTime, string)> sums = new();
    static string dlDir = "", launcherDir = "";
    static string[] i18nDirs = [];

    public static string Sign(byte[] data) => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>Lower-hex SHA-256, cached by size and time.</summary>
    static string Sha(string path)
    {
        var fi = new FileInfo(path);
        lock (sums)
        {
            if (sums.TryGetValue(path, out var c) && c.Item1 == fi.Length && c.Item2 == fi.LastWriteTimeUtc) return c.Item3;
            var h = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            sums[path] = (fi.Length, fi.LastWriteTimeUtc, h);
            return h;
        }
    }

    static object Entry(string root, string path)
        => new { path = Path.GetRelativePath(root, path).Replace('\\', '/'), size = new FileInfo(path).Length, sha256 = Sha(path) };

    /// <summary>The launcher offered for self-update and its version (version.txt beside it, else the assembly's).</summary>
    static (string? File, string Version) Launcher()
    {
        var exe = Path.Combine(launcherDir, "VALVINIX.exe");
        if (!File.Exists(exe)) return (null, Site.MinLauncher);
        var vt = Path.Combine(launcherDir, "version.txt");
        var v = File.Exists(vt) ? File.ReadAllText(vt).Trim() : AssemblyName.GetAssemblyName(exe).Version?.ToString(3) ?? "0.0.0";
        return (exe, v);
    }

    static byte[]? Manifest(string branch)
    {
        var files = Path.Combine(dlDir, branch, "files");
        if (branch.Contains("..") || !Directory.Exists(files)) return null;
        var version = "0.0.0";
        try { version = JsonDocument.Parse(File.ReadAllText(Path.Combine(files, "version.json"))).RootElement.GetProperty("app").GetString()!; }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException) { }
        var (exe, lv) = Launcher();
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            min_launcher = Site.MinLauncher,
            launcher_version = lv,
            launcher = exe == null ? null : Entry(launcherDir, exe),
            args = (string?)null,
            files = Directory.GetFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(f => Entry(files, f)),
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    static IResult Send(string root, string rel)
    {
        var p = Path.GetFullPath(Path.Combine(root, rel));
        if (!p.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) || !File.Exists(p)) return Results.NotFound();
        return Results.File(p, new FileExtensionContentTypeProvider().TryGetContentType(p, out var ct) ? ct : "application/octet-stream", enableRangeProcessing: true);
    }

    /// <summary>i18n/&lt;code&gt;.json: the launcher's own copy in src/i18n when present, else data/i18n.</summary>
    static byte[]? I18n(string code)
        => code.All(char.IsAsciiLetterLower) && i18nDirs.Select(d => Path.Combine(d, code + ".json")).FirstOrDefault(File.Exists) is { } f
           ? File.ReadAllBytes(f) : null;

    public static void Map(WebApplication app, string privatePem, string dl, string launcher, params string[] i18n)
    {
        key.ImportFromPem(File.ReadAllText(privatePem));
        dlDir = dl; launcherDir = launcher; i18nDirs = i18n;

        app.MapGet("/dl/{branch}/manifest.json", (string branch)
            => Manifest(branch) is { } m ? Results.Bytes(m, "application/json") : Results.NotFound());
        app.MapGet("/dl/{branch}/manifest.json.sig", (string branch)
            => Manifest(branch) is { } m ? Results.Text(Sign(m)) : Results.NotFound());
        app.MapGet("/dl/{branch}/files/{**path}", (string branch, string path) => Send(Path.Combine(dlDir, branch, "files"), path));
        app.MapGet("/dl/{branch}/launcher/{**path}", (string branch, string path) => Send(launcherDir, path));
        app.MapGet("/dl/i18n/{name}", (string name) =>
        {
            var sig = name.EndsWith(".json.sig");
            var code = name.EndsWith(".json") ? name[..^5] : sig ? name[..^9] : "";
            if (I18n(code) is not { } data) return Results.NotFound();
            return sig ? Results.Text(Sign(data)) : Results.Bytes(data, "application/json");
        });
    }
}
