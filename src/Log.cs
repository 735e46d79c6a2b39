/*
 * Appends timestamped, thread-tagged lines to the launcher log under one lock, and moves the file
 * to a ".1" copy once it passes 4 MiB. Redact masks secret values in argument strings before they
 * are logged, and HookUnhandled routes app, task and UI exceptions through the same writer.
 */
namespace AlmeRen;

using System;
using System.Linq;

/// <summary>런처 진단 파일 로그. 쓰기 오류는 런타임 문제를 부수지 않고 조용히 실패한다.</summary>
internal static class Log
{
    const long MaxBytes = 4 * 1024 * 1024;

    public static readonly string File = System.IO.Path.Combine(Config.InstallDir, "launcher.log");
    public static readonly string GameLogDir = System.IO.Path.Combine(Config.InstallDir, "logs");

    static readonly object gate = new();
    static readonly string[] Secret = ["handoff", "party", "token", "ticket", "secret", "key", "pass", "auth", "sess"];

    public static void W(string line)
    {
        lock (gate)
        {
            try
            {
                System.IO.FileInfo fi = new(File);
                // The size check runs before each append, so the file can grow past the limit by
                // one line. Overwriting the ".1" file means only one older copy is kept.
                if (fi.Exists && fi.Length > MaxBytes) System.IO.File.Move(File, File + ".1", true);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Environment.CurrentManagedThreadId}] {line}{Environment.NewLine}");
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public static void Ex(string where, Exception ex) => W($"예외 {where}: {ex}");

    /// <summary>비밀 값은 로그에 남지 않게 가린다.</summary>
    public static string Redact(string args)
    {
        // Rejoining with single spaces collapses runs of spaces.
        string[] parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i++)
        {
            string f = parts[i].ToLowerInvariant();
            // For example, "--Auth-Token abc" becomes "--Auth-Token ***". Matching is by
            // substring, so "--keyboard" also masks the word after it. The loop bound leaves a
            // final flag with no value unchanged.
            if ((f.StartsWith("--") || f.StartsWith('+')) && Secret.Any(f.Contains)) parts[i + 1] = "***";
        }
        return string.Join(' ', parts);
    }

    public static void HookUnhandled()
    {
        // ExceptionObject can be a non-Exception, and then null is passed to Ex.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Ex("unhandled", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => Ex("task", e.Exception);
        System.Windows.Forms.Application.ThreadException += (_, e) => Ex("ui", e.Exception);
    }
}
