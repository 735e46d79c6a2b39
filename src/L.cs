/*
 * The launcher's language. Korean is the source text: T looks a Korean text up in the table of the
 * current language and returns it unchanged when the table lacks it. Load takes a language's file
 * from the i18n folder only when its signature verifies, and otherwise the copy built into the exe.
 */
using System.Text;
using System.Text.Json;

namespace AlmeRen;

/// <summary>화면 글의 언어. 한국어 원문이 열쇠이고, 다른 언어는 {"한국어": "번역"} 표 하나다.</summary>
public static class L
{
    static Dictionary<string, string> table = new();

    /// <summary>지금 언어의 코드, "ko" 또는 "en".</summary>
    public static string Code { get; private set; } = "ko";

    /// <summary>고를 수 있는 언어와 그 언어로 쓴 이름.</summary>
    public static readonly (string Code, string Name)[] Langs = [("ko", "한국어"), ("en", "English")];

    /// <summary>The Korean text in the current language; text the table lacks stays as it is.</summary>
    public static string T(string ko) => table.TryGetValue(ko, out var s) ? s : ko;

    /// <summary>The copy of a language built into the exe (embedded resource "&lt;code&gt;.json"), or null.</summary>
    public static string? BuildCopy(string code)
    {
        using var s = typeof(L).Assembly.GetManifestResourceStream(code + ".json");
        return s == null ? null : new StreamReader(s).ReadToEnd();
    }

    /// <summary>
    /// 언어를 바꾼다. dir/&lt;code&gt;.json 은 .sig 서명이 publicKeyPem 으로 맞을 때만 쓰고, 아니면
    /// buildCopy 의 내장본을 쓴다. "ko", 모르는 코드, 내장본도 없는 코드는 한국어가 된다.
    /// </summary>
    public static void Load(string code, string dir, string publicKeyPem, Func<string, string?> buildCopy)
    {
        string? json = null;
        if (code != "ko" && Langs.Any(la => la.Code == code))
        {
            string f = Path.Combine(dir, code + ".json");
            try
            {
                if (File.Exists(f) && File.Exists(f + ".sig"))
                {
                    byte[] bytes = File.ReadAllBytes(f);
                    if (Updater.Verify(publicKeyPem, bytes, File.ReadAllText(f + ".sig"))) json = Encoding.UTF8.GetString(bytes);
                    else Log.W($"언어 파일 {code}.json 서명 불일치, 내장본을 쓴다");
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            json ??= buildCopy(code);
        }
        if (json == null) { table = new(); Code = "ko"; return; }
        table = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        Code = code;
    }
}
