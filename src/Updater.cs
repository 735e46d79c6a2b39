/*
 * Keeps the game under InstallDir/game in step with the signed manifest on the download server,
 * fetches the signed language files, and swaps in a newer launcher. The manifest and each i18n
 * file carry a sibling ".sig" (base64 RSA SHA-256 signature) checked with one public key. A small
 * state file (game/install_state.txt: the installed version, then one "path\tsize\tmtime\tsha256"
 * line per file last hashed) lets the cheap check skip hashing unchanged files. A launcher swap
 * keeps the old exe as ".old"; when the new one never writes its ".ok" marker the old exe comes
 * back, the failed one is left as ".bad" for the next start to delete, and its version goes into
 * launcher_state.json so it is not tried again.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using PemReader = Org.BouncyCastle.Utilities.IO.Pem.PemReader;

namespace AlmeRen;

/// <summary>게임 설치·업데이트·파일 검사, 언어 파일 받기, 런처 갈아 끼우기.</summary>
public sealed class Updater
{
    /// <summary>manifest 와 i18n 파일을 서명한 키.</summary>
    public const string I18nPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA5hs17hdmYS/EySGZEeKW
        hZS2U0hO2VNYaqnVLD7ZVaENAyG8zqY0W6Dl87ZZX6zezT5nrk/OxPU7QXWs0CRW
        WRRB3KxU66Fp0u0pPBuVeNR41MRChRS7OFcbCZurwAHX5f0XpXYHmv8UWh2dWh+m
        lBwXLSJYs0PnvjZ+VfTib/jnrn8jiWe82fkiI1raVmC5j/YUtJOs0XbXQmFI3r4u
        5n20c0bd9LU4HRT6dy1+/o7ICGSIbdIc15eVA0e7Oa0dsE1a9k+OjQUFQrfqvAxH
        jfIPJoArwiE5FmQLHS8KR/TFR+PjpEfh6dYRXOBnx53lPgW0C3CgkyqLB8M3c5N/
        HQIDAQAB
        -----END PUBLIC KEY-----
        """;

    /// <summary>받기와 공개키 확인의 흔적 (Program 이 Log.W 를 건다).</summary>
    public static Action<string>? Trace;

    /// <summary>이번 실행이 갈아 끼운 새 런처. 없으면 null.</summary>
    public static Swap? Swapped { get; private set; }

    public sealed record FileEntry(string Path, long Size, string Sha256);
    public sealed record Manifest(string Version, string MinLauncher, string LauncherVersion, FileEntry? Launcher, string? Args, List<FileEntry> Files);
    public sealed record Swap(Process Proc, string Exe, string Version);

    // 모든 받기가 쓰는 하나의 클라이언트. 시한은 응답 머리까지만 걸린다(본문은 조각마다 ct 로 끊는다)
    static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { UserAgent = { new("AlmeRen", Config.LauncherVersion.ToString()) } }
    };
    static readonly JsonSerializerOptions Jo = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    readonly Config cfg;
    readonly Dictionary<string, (long Size, long Time, string Sha)> known = new();
    static string GameDir => Path.Combine(Config.InstallDir, "game");
    static string StateFile => Path.Combine(GameDir, "install_state.txt");
    static string BadFile => Path.Combine(Config.InstallDir, "launcher_state.json");
    string Base => $"{cfg.DlUrl.TrimEnd('/')}/{cfg.Branch}";

    /// <summary>설치된 게임 판본. 설치 전에는 "".</summary>
    public string InstalledVersion { get; private set; } = "";

    public Updater(Config c)
    {
        cfg = c;
        if (!File.Exists(StateFile)) return;
        var lines = File.ReadAllLines(StateFile);
        InstalledVersion = lines.FirstOrDefault() ?? "";
        foreach (var p in lines.Skip(1).Select(l => l.Split('\t')))
            if (p.Length == 4 && long.TryParse(p[1], out var s) && long.TryParse(p[2], out var t)) known[p[0]] = (s, t, p[3]);
    }

    /// <summary>게임 실행 파일. 목록을 받기 전에도 같은 자리.</summary>
    public string GameExe(Manifest? m) => Path.Combine(GameDir, "Dreadwend.exe");

    /// <summary>서명을 확인한 목록. 닿지 못하면 HttpRequestException/TaskCanceledException, 받았지만 믿을 수 없으면 InvalidDataException.</summary>
    public async Task<Manifest> FetchAsync(CancellationToken ct = default)
    {
        var data = await Get($"{Base}/manifest.json", ct);
        var sig = Encoding.ASCII.GetString(await Get($"{Base}/manifest.json.sig", ct));
        if (!Verify(I18nPublicKeyPem, data, sig)) throw new InvalidDataException("manifest 서명이 맞지 않음");
        Manifest? m;
        try { m = JsonSerializer.Deserialize<Manifest>(data, Jo); }
        catch (JsonException e) { throw new InvalidDataException("manifest 를 읽지 못함 " + e.Message, e); }
        return m is { Version: not null, Files: not null } ? m : throw new InvalidDataException("manifest 에 판본·파일 목록이 없음");
    }

    /// <summary>받아야 할 파일과 그 크기. full 이면 모든 파일의 해시를 본다(검사); 아니면 크기와 기록된 해시로 본다.</summary>
    public (List<FileEntry> todo, long bytes) Plan(Manifest m, IProgress<(string, double)>? progress = null, bool full = false)
    {
        var todo = new List<FileEntry>();
        for (int i = 0; i < m.Files.Count; i++)
        {
            progress?.Report((string.Format(L.T("파일 확인 {0}/{1}"), i + 1, m.Files.Count), (double)i / m.Files.Count));
            if (!Good(m.Files[i], full)) todo.Add(m.Files[i]);
        }
        if (todo.Count == 0) InstalledVersion = m.Version;     // 파일이 모두 맞으면 그 판이 설치된 것
        Save();
        return (todo, todo.Sum(f => f.Size));
    }

    /// <summary>todo 를 받아 해시를 확인한 뒤 바꿔 넣는다. 멈추면 끝난 파일은 남아 다음 번에 건너뛴다.
    /// 게임 실행 파일은 맨 끝에 받는다: 그것이 있으면 설치된 것으로 본다.</summary>
    public async Task ApplyAsync(Manifest m, List<FileEntry> todo, IProgress<(string, double)> progress, CancellationToken ct = default)
    {
        todo = todo.OrderBy(f => Local(f.Path) == GameExe(m)).ToList();
        double total = Math.Max(1, todo.Sum(f => f.Size));
        long done = 0;
        try
        {
            for (int i = 0; i < todo.Count; i++)
            {
                var f = todo[i];
                ct.ThrowIfCancellationRequested();
                var text = string.Format(L.T("받는 중 {0} ({1}/{2})"), f.Path, i + 1, todo.Count);
                progress.Report((text, done / total));
                if (!Good(f, false))
                {
                    string dest = Local(f.Path), tmp = dest + ".part";
                    if (!await Download($"{Base}/files/{f.Path}", f, tmp, n => progress.Report((text, (done + n) / total)), ct))
                        throw new InvalidDataException(f.Path + " 해시가 맞지 않음");
                    File.Move(tmp, dest, true);
                    known[f.Path] = (f.Size, File.GetLastWriteTimeUtc(dest).Ticks, f.Sha256.ToLowerInvariant());
                }
                done += f.Size;
            }
            InstalledVersion = m.Version;
        }
        finally { Save(); }
    }

    /// <summary>ko 를 뺀 언어 파일과 서명을 받아 game/i18n 에 덮어쓴다. 확인은 L.Load 가 한다.</summary>
    public async Task SyncI18nAsync(string dlUrl, CancellationToken ct)
    {
        var dir = Path.Combine(GameDir, "i18n");
        Directory.CreateDirectory(dir);
        foreach (var (code, _) in L.Langs.Where(l => l.Code != "ko"))
            foreach (var name in new[] { code + ".json", code + ".json.sig" })
                File.WriteAllBytes(Path.Combine(dir, name), await Get($"{dlUrl.TrimEnd('/')}/i18n/{name}", ct));
    }

    /// <summary>새 런처를 받아 해시를 맞춰 보고 지금 exe 와 바꾼 뒤 --after-update 로 띄운다.
    /// 나쁜 판으로 기억된 판이거나 해시가 틀리면 false.</summary>
    public async Task<bool> SelfUpdateAsync(Manifest m, CancellationToken ct)
    {
        if (IsBad(m.LauncherVersion) || m.Launcher is not { } f) return false;
        string exe = Environment.ProcessPath!, tmp = exe + ".new";
        try { if (!await Download($"{Base}/launcher/{f.Path}", f, tmp, null, ct)) return false; }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new TimeoutException("새 런처 받기 시한 넘김", e); }
        File.Delete(OkMarker(exe));                 // 이 실행이 --after-update 였다면 남은 표식
        File.Move(exe, exe + ".old", true);
        File.Move(tmp, exe);
        Trace?.Invoke($"런처 {m.LauncherVersion} 로 교체 — 새 판을 띄운다");
        var p = Process.Start(new ProcessStartInfo(exe, "--after-update") { UseShellExecute = false, WorkingDirectory = Config.InstallDir })!;
        Swapped = new(p, exe, m.LauncherVersion);
        return true;
    }

    /// <summary>새 런처가 창을 띄운 뒤 남기는 표식.</summary>
    public static string OkMarker(string exe) => exe + ".ok";

    /// <summary>지난번에 뜨지 않아 되돌린 런처 판인가.</summary>
    public static bool IsBad(string version) => BadList().Contains(version);

    /// <summary>옛 창이 닫힌 뒤 새 런처의 표식을 60초까지 기다린다. 끝내 없으면 새 판을 끄고 옛 exe 를 되살려 띄우고, 그 판을 나쁜 판으로 적는다.</summary>
    public static void AwaitSwap(Swap sw)
    {
        var ok = OkMarker(sw.Exe);
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!File.Exists(ok) && !sw.Proc.HasExited && DateTime.UtcNow < until) Thread.Sleep(250);
        if (File.Exists(ok)) { Trace?.Invoke($"새 런처 {sw.Version} 떴음"); return; }
        Trace?.Invoke($"새 런처 {sw.Version} 가 뜨지 않음 — 옛 판으로 되돌린다");
        try { if (!sw.Proc.HasExited) { sw.Proc.Kill(); sw.Proc.WaitForExit(5000); } }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        File.Move(sw.Exe, sw.Exe + ".bad", true);
        File.Move(sw.Exe + ".old", sw.Exe);
        var bad = BadList();
        bad.Add(sw.Version);
        File.WriteAllText(BadFile, JsonSerializer.Serialize(new Dictionary<string, List<string>> { ["bad_launchers"] = bad }));
        Process.Start(new ProcessStartInfo(sw.Exe) { UseShellExecute = false, WorkingDirectory = Config.InstallDir });
    }

    /// <summary>publicKeyPem 의 RSA 키로 data 의 SHA-256 서명(base64)을 확인한다. 틀린 서명·base64 는 false.</summary>
    internal static bool Verify(string publicKeyPem, byte[] data, string sigBase64)
    {
        bool ok;
        try
        {
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(false, PublicKeyFactory.CreateKey(new PemReader(new StringReader(publicKeyPem)).ReadPemObject().Content));
            signer.BlockUpdate(data, 0, data.Length);
            ok = signer.VerifySignature(Convert.FromBase64String(sigBase64.Trim()));
        }
        catch (FormatException) { ok = false; }
        Trace?.Invoke($"공개키 서명 확인 {(ok ? "맞음" : "틀림")} ({data.Length} B)");
        return ok;
    }

    static List<string> BadList()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(BadFile))?.GetValueOrDefault("bad_launchers") ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    static string Local(string path) => Path.Combine(GameDir, path.Replace('/', Path.DirectorySeparatorChar));

    static Task<byte[]> Get(string url, CancellationToken ct)
    {
        Trace?.Invoke("받기 " + url);
        return http.GetByteArrayAsync(url, ct);
    }

    /// <summary>크기와 해시가 목록과 맞는가. 크기·시각이 기록과 같으면(검사가 아니면) 기록된 해시를 믿는다.</summary>
    bool Good(FileEntry f, bool full)
    {
        var fi = new FileInfo(Local(f.Path));
        if (!fi.Exists || fi.Length != f.Size) return false;
        long t = fi.LastWriteTimeUtc.Ticks;
        if (full || !known.TryGetValue(f.Path, out var k) || k.Size != fi.Length || k.Time != t)
        {
            using var s = fi.OpenRead();
            using var h = SHA256.Create();
            known[f.Path] = k = (fi.Length, t, Hex(h.ComputeHash(s)));
        }
        return string.Equals(k.Sha, f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>url 을 tmp 로 받으며 해시를 잰다. 맞으면 true, 틀리면 tmp 를 지우고 false.</summary>
    static async Task<bool> Download(string url, FileEntry f, string tmp, Action<long>? step, CancellationToken ct)
    {
        Trace?.Invoke($"받기 {url} ({f.Size} B)");
        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
        string sha;
        using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            using var src = await r.Content.ReadAsStreamAsync();
            using var dst = File.Create(tmp);
            using var h = SHA256.Create();
            var buf = new byte[81920];
            long n = 0;
            int k, last = Environment.TickCount;
            while ((k = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                h.TransformBlock(buf, 0, k, null, 0);
                await dst.WriteAsync(buf, 0, k, ct);
                n += k;
                if (Environment.TickCount - last >= 100) { step?.Invoke(n); last = Environment.TickCount; }
            }
            h.TransformFinalBlock(buf, 0, 0);
            sha = Hex(h.Hash!);
        }
        if (string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase)) return true;
        Trace?.Invoke($"해시 불일치 {url} 받은 {sha} 목록 {f.Sha256}");
        File.Delete(tmp);
        return false;
    }

    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

    /// <summary>지금 아는 해시 기록과 판본을 적는다.</summary>
    void Save()
    {
        Directory.CreateDirectory(GameDir);
        File.WriteAllLines(StateFile, known.Select(x => $"{x.Key}\t{x.Value.Size}\t{x.Value.Time}\t{x.Value.Sha}").Prepend(InstalledVersion));
    }
}
