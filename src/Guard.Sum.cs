/*
 * Guard's file sums for the beat proof: the SHA-256 of a game file named by the server, cached by
 * size and modification time so an unchanged file is not read again.
 */
using System.Security.Cryptography;

namespace AlmeRen;

sealed partial class Guard {
    /// <summary>
    /// Lower-case hex SHA-256 of gameDir/file, or null when the file cannot be read. The cache in
    /// sums is used while the file's size and write time stay the same.
    /// </summary>
    string? Sum(string file) {
        try {
            var fi = new FileInfo(Path.Combine(gameDir, file));
            if (sums.TryGetValue(file, out var c) && c.Size == fi.Length && c.Mtime == fi.LastWriteTimeUtc) return c.Sum;
            using var st = fi.OpenRead();
            using var sha = SHA256.Create();
            var sum = Convert.ToHexString(sha.ComputeHash(st)).ToLowerInvariant();
            sums[file] = (fi.Length, fi.LastWriteTimeUtc, sum);
            return sum;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }
}
