/*
 * Stand-in for the game company's account database: the seed accounts from data/accounts.json,
 * held in memory for the run. The login part (Program.cs) and the social hub (SocialHub.cs) read
 * and change the same records; nothing is written back to disk.
 */
using System.Text.Json;

/// <summary>One account. Password, flags and the Steam link change during a run.</summary>
public sealed record Account
{
    public string Id { get; init; } = "";
    public string Email { get; init; } = "";
    public string Password { get; set; } = "";
    public string Nick { get; init; } = "";
    public string CharName { get; init; } = "";
    public string SocialId { get; init; } = "";      // "name#1234"
    public bool Verified { get; set; }
    public bool Banned { get; set; }
    public bool BannedMachine { get; set; }
    public long BanUntil { get; set; }               // unix seconds, 0 = no end
    public string? Steam { get; set; }               // linked Steam id
}

public static class Store
{
    public static readonly object Gate = new();
    public static List<Account> Accounts { get; } = new();

    public static void Load(string file)
    {
        var list = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        lock (Gate) { Accounts.Clear(); Accounts.AddRange(list); }
    }

    public static Account? ById(string id) { lock (Gate) return Accounts.FirstOrDefault(a => a.Id == id); }

    /// <summary>By email, social id ("name#1234") or character name, case-insensitive.</summary>
    public static Account? Find(string q)
    {
        q = q.Trim();
        lock (Gate) return Accounts.FirstOrDefault(a => string.Equals(a.Email, q, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.SocialId, q, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.CharName, q, StringComparison.OrdinalIgnoreCase));
    }
}
