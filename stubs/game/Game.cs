/*
 * Stand-in for the game, Dreadwend.exe. Logs its arguments (to --log-file and stdout), redeems
 * its --handoff code at the --login server as the game does (POST /auth/handoff/redeem), then
 * stays up until it is ended or ten minutes have passed.
 * Arguments from the launcher: --log-file <path> -- [game args] --handoff <code> --login <url>
 *   [+realm <id>] [+party <key> +server <id>] --lang <code>
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

static class Game
{
    static string logFile;

    static void Log(string s)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [Dreadwend {System.Diagnostics.Process.GetCurrentProcess().Id}] {s}";
        Console.WriteLine(line);
        if (logFile != null) try { File.AppendAllText(logFile, line + Environment.NewLine); } catch (IOException) { }
    }

    static string After(string[] a, string flag) { int i = Array.IndexOf(a, flag); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }

    static int Main(string[] args)
    {
        logFile = After(args, "--log-file");
        if (logFile != null) try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))); } catch (IOException) { }
        // the handoff code is secret: logged only by its length
        var code = After(args, "--handoff");
        Log("args: " + string.Join(" ", Array.ConvertAll(args, x => x == code ? $"<code {x.Length}>" : x.Contains(" ") ? "\"" + x + "\"" : x)));
        Log($"realm={After(args, "+realm") ?? "-"} party={After(args, "+party") ?? "-"} server={After(args, "+server") ?? "-"} lang={After(args, "--lang") ?? "-"} cwd={Environment.CurrentDirectory}");
        var login = After(args, "--login");
        if (code != null && login != null)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var body = "{\"code\":\"" + code.Replace("\\", "").Replace("\"", "") + "\",\"game\":\"dw\",\"audience\":\"game\"}";
                var res = http.PostAsync(login.TrimEnd('/') + "/auth/handoff/redeem", new StringContent(body, Encoding.UTF8, "application/json")).Result;
                var text = res.Content.ReadAsStringAsync().Result;
                var user = text.IndexOf("\"user\"", StringComparison.Ordinal);
                Log($"handoff redeem {(int)res.StatusCode} {(res.IsSuccessStatusCode ? "signed in " + (user >= 0 ? text.Substring(user) : "") : text)}");
                if (!res.IsSuccessStatusCode) return 2;
            }
            catch (Exception e) when (e is HttpRequestException or AggregateException)
            {
                Log("handoff redeem failed: " + e.Message);
                return 2;
            }
        }
        else Log("no --handoff/--login: offline start");
        Log("running (until ended, at most 10 minutes)");
        Thread.Sleep(TimeSpan.FromMinutes(10));
        Log("10 minutes passed: exit");
        return 0;
    }
}
