/*
 * The guard's proof and machine value, shared with the stand-in server, which compiles this file
 * into itself to check proofs (so it uses nothing but the base library).
 * Proof = lower hex HMAC-SHA256, key = UTF-8 nonce, message = UTF-8 of
 *   gid "\n" seq "\n" then per file, in the server's order: path "\t" sum "\n";
 * "" when any sum is missing. Machine = lower hex SHA-256 of UTF-8 (machineGuid "\n" machineName).
 */
using System.Security.Cryptography;
using System.Text;

namespace AlmeRen;

static class GuardProof {
    /// <summary>The beat's proof over the file sums (lower hex SHA-256), or "" when a sum is missing.</summary>
    public static string ProofOf(IEnumerable<(string File, string? Sum)> rows, string nonce, string gid, uint seq) {
        var sb = new StringBuilder().Append(gid).Append('\n').Append(seq).Append('\n');
        foreach (var (file, sum) in rows) {
            if (sum is null) return "";
            sb.Append(file).Append('\t').Append(sum).Append('\n');
        }
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(nonce));
        return Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>이 PC 를 가리키는 값 — MachineGuid 와 이름을 그대로 보내지 않고 해시로 보낸다.</summary>
    public static string Machine(string machineGuid, string machineName) {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + "\n" + machineName)));
    }

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}
