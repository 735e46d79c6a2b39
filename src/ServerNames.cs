/*
 * Holds Korean server and realm names keyed by id. Parse extracts them from a names document, Set
 * installs one map for servers and one for realms, and the label methods look an id up and pass
 * its Korean text to the caller's translator. Until Set runs, labels fall back to the raw id.
 */
using System.Text.Json;

namespace AlmeRen;

/// <summary>Server and realm names, kept apart from the launcher's own language. Only the Korean
/// entries are stored; the text shown is produced by the caller's translator.</summary>
public static class ServerNames
{
    private static volatile Dictionary<string, string>? serverKo;
    private static volatile Dictionary<string, string>? realmKo;

    public static bool Loaded => serverKo != null && realmKo != null;

    /// <summary>The non-empty Korean entries out of a names document, keyed by id.</summary>
    public static Dictionary<string, string> Parse(string json)
    {
        // Invalid JSON or a non-object root throws here, because nothing is caught.
        using var doc = JsonDocument.Parse(json);
        var map = new Dictionary<string, string>();
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.Object) continue;
            if (p.Value.TryGetProperty("ko", out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                // A repeated id keeps the later entry, because the indexer overwrites.
                if (s != null && s.Length > 0) map[p.Name] = s;
            }
        }
        return map;
    }

    /// <summary>Install the parsed documents.</summary>
    public static void Set(Dictionary<string, string> servers, Dictionary<string, string> realms)
    {
        serverKo = servers;
        realmKo = realms;
    }

    /// <summary>The display name for a server, the Korean name passed through the translator, falling
    /// back to the id when unknown.</summary>
    public static string Label(string id, Func<string, string> tr)
        => serverKo != null && serverKo.TryGetValue(id, out var s) ? tr(s) : id;

    /// <summary>
    /// An unknown id is returned untranslated, so tr only ever receives Korean names.
    /// </summary>
    public static string RealmLabel(string id, Func<string, string> tr)
        => realmKo != null && realmKo.TryGetValue(id, out var s) ? tr(s) : id;
}
