/*
 * Combines per-file hashes into one digest. Entries are sorted by the ordinal order of their UTF-8
 * path bytes, and their lowercased hashes are concatenated. That text is then hashed again with
 * SHA-256, so the order the caller supplies files in does not change the result.
 */
using System.Security.Cryptography;
using System.Text;

namespace SollaVan.Core;

public static class FilesDigest
{
    public static string Compute(IEnumerable<(string Path, string Sha256)> criticalFiles)
    {
        var ordered = criticalFiles.Select(t => (Key: Encoding.UTF8.GetBytes(t.Path), Lower: t.Sha256.ToLowerInvariant())).ToList();
        ordered.Sort((a, b) => a.Key.AsSpan().SequenceCompareTo(b.Key));
        var sb = new StringBuilder(ordered.Count * 64);
        foreach (var (_, h) in ordered) sb.Append(h);
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}
