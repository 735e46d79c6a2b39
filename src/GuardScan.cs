/*
 * Matches a loaded module or running process name against the lower-case names the guard server
 * lists. A name matches when, lower-cased and without its ".exe"/".dll" ending, it equals a listed
 * name.
 */
namespace AlmeRen;

static class GuardScan {
    /// <summary>Whether name is one of mods (already trimmed and lower-case).</summary>
    public static bool Hit(string name, string[] mods) {
        var n = name.ToLowerInvariant();
        if (n.EndsWith(".exe", StringComparison.Ordinal) || n.EndsWith(".dll", StringComparison.Ordinal)) n = n[..^4];
        return mods.Contains(n);
    }
}
