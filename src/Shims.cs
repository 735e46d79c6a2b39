/*
 * The few newer APIs that the sources call and that net48 and the Polyfill package lack.
 * Declared inside namespace AlmeRen so that they are found before Polyfill's.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace AlmeRen;

static class Shims
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic clock, as TickCount64 gives.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        /// <summary>The launcher's own exe, also under Mono, where the process is the Mono binary.</summary>
        public static string? ProcessPath => typeof(Shims).Assembly.Location;
    }

    extension(string s)
    {
        /// <summary>The Unicode scalar values of the string: a surrogate pair is one.</summary>
        public IEnumerable<int> EnumerateRunes()
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    yield return char.ConvertToUtf32(s[i], s[++i]);
                else yield return s[i];
            }
        }
    }

    extension(TcpListener l)
    {
        /// <summary>Stops the listener when ct fires, and throws OperationCanceledException then.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct)
        {
            using (ct.Register(l.Stop))
                try { return await l.AcceptTcpClientAsync(); }
                catch (Exception e) when (ct.IsCancellationRequested && e is ObjectDisposedException or SocketException or InvalidOperationException)
                { throw new OperationCanceledException(ct); }
        }
    }
}
