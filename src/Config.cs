/*
 * The launcher's settings: the launcher.json embedded in the exe, overlaid field by field with the
 * launcher.json in the install folder. Load also brings up the saved language. SaveField writes one
 * field back into the install folder's file, and SetupJson merges an earlier install's file into the
 * embedded default at install time. All three go through Merge.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlmeRen;

/// <summary>런처 설정. 주소는 내장 기본값, 사용자 값(렐름·언어·마지막 플레이)은 설치 폴더의 launcher.json.</summary>
public sealed class Config
{
    /// <summary>실행 중인 런처 exe가 있는 폴더.</summary>
    public static readonly string InstallDir = Path.GetDirectoryName(Environment.ProcessPath!)!;

    /// <summary>The launcher assembly's version.</summary>
    public static readonly Version LauncherVersion = typeof(Config).Assembly.GetName().Version!;

    static string UserFile => Path.Combine(InstallDir, "launcher.json");

    public string SiteUrl { get; private init; } = "";
    public string ApiUrl { get; private init; } = "";
    public string LoginUrl { get; private init; } = "";
    public string DlUrl { get; private init; } = "";
    /// <summary>받을 판의 갈래. "live", 시험판은 "stash".</summary>
    public string Branch { get; private init; } = "";
    public string Realm { get; set; } = "";
    /// <summary>마지막 플레이 시각(유닉스 초), 0 은 기록 없음.</summary>
    public long LastPlay { get; set; }
    /// <summary>저장된 언어 코드, "" 는 기본(한국어).</summary>
    public string Lang { get; private init; } = "";

    /// <summary>내장 기본값 위에 설치 폴더의 launcher.json을 덮어 읽고, 저장된 언어를 불러온다.</summary>
    public static Config Load()
    {
        JsonObject o;
        try { o = Merge(Embedded(), File.Exists(UserFile) ? File.ReadAllText(UserFile) : null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            Log.W($"launcher.json 을 읽지 못해 기본 설정으로 시작: {e.Message}");
            o = Merge(Embedded(), null);
        }
        // A value that is not a JSON string or number reads as "".
        string S(string k) => o[k] is JsonValue v ? v.ToString() : "";
        var c = new Config
        {
            SiteUrl = S("site_url"), ApiUrl = S("api_url"), LoginUrl = S("login_url"), DlUrl = S("dl_url"),
            Branch = S("branch"), Realm = S("realm"), Lang = S("lang"),
            // last_play is a number in the default and a string once SaveField has written it.
            LastPlay = long.TryParse(S("last_play"), out var lp) ? lp : 0,
        };
        if (c.Lang != "")
            L.Load(c.Lang, Path.Combine(InstallDir, "game", "i18n"), Updater.I18nPublicKeyPem, L.BuildCopy);
        return c;
    }

    /// <summary>설치 폴더의 launcher.json에 한 칸만 써 넣는다. 다른 칸은 그대로 둔다.</summary>
    public static void SaveField(string key, string value)
    {
        JsonObject o;
        try { o = Merge(File.Exists(UserFile) ? File.ReadAllText(UserFile) : "{}", null); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { o = new JsonObject(); } // 읽을 수 없는 파일은 새로 쓴다
        o[key] = value;
        try { File.WriteAllText(UserFile, o.ToJsonString(Indented)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.W($"launcher.json {key} 저장 실패: {e.Message}"); }
    }

    /// <summary>설치 때 쓸 launcher.json: 내장 기본값에 기존 파일의 칸을 모두 덮어 사용자 값을 지킨다.</summary>
    public static string SetupJson(string? existing, string embedded)
    {
        try { return Merge(embedded, existing).ToJsonString(Indented); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return Merge(embedded, null).ToJsonString(Indented); }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    static string Embedded()
    {
        using var s = typeof(Config).Assembly.GetManifestResourceStream("launcher.json");
        return s == null ? "{}" : new StreamReader(s).ReadToEnd();
    }

    /// <summary>The object in baseJson with every top-level field of overJson (when given) put over it.
    /// Throws JsonException on invalid JSON and InvalidOperationException on a root that is not an object.</summary>
    static JsonObject Merge(string baseJson, string? overJson)
    {
        var o = JsonNode.Parse(baseJson)?.AsObject() ?? new JsonObject();
        if (overJson != null)
            foreach (var p in JsonNode.Parse(overJson)?.AsObject() ?? new JsonObject())
                o[p.Key] = p.Value?.DeepClone();
        return o;
    }
}
