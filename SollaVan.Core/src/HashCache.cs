/*
 * Persists a cache of file SHA-256 values for one game folder, keyed by relative path, along with
 * the time of the last full verification. Load accepts the JSON file only if its version, root and
 * HMAC all match. Save snapshots the entries under the lock, signs them and writes the file
 * atomically. Callers read and update entries through TryGet, Set and Remove. Relocate copies a
 * cache into the file for another root. Load, Save and Relocate swallow errors, so a failure just
 * leaves the cache empty or unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SollaVan.Core;

internal sealed class HashCache
{
    // (size, mtime) eşleşirse dosya içeriği değişmemiş kabul edilir.
    internal sealed class Entry
    {
        [JsonPropertyName("s")] public long Size { get; set; }
        [JsonPropertyName("m")] public long MtimeTicks { get; set; }
        [JsonPropertyName("h")] public string Sha256 { get; set; } = "";
    }

    private sealed class Persisted
    {
        [JsonPropertyName("v")] public int Version { get; set; } = 1;
        [JsonPropertyName("root")] public string Root { get; set; } = "";
        [JsonPropertyName("last_full")] public DateTime LastFullVerifyUtc { get; set; }
        [JsonPropertyName("entries")] public Dictionary<string, Entry> Entries { get; set; } = new();
        [JsonPropertyName("mac")] public string? Mac { get; set; }
    }

    private readonly object _lock = new();
    private readonly string _file;
    private readonly string _root;
    /// <summary>
    /// Keys are relative paths compared case-insensitively. The lock guards this dictionary and
    /// LastFullVerifyUtc during loads, snapshots and updates.
    /// </summary>
    private Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public DateTime LastFullVerifyUtc { get; set; }

    public string FilePath => _file;

    public HashCache(string dataDir, string gameRoot)
    {
        _root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
        // The file name uses the first 16 hex digits of the SHA-256 of the upper-cased root. The
        // same folder spelled with different letter case therefore maps to the same cache file,
        // while each distinct root gets its own file.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_root.ToUpperInvariant()))).Substring(0, 16).ToLowerInvariant();
        _file = Path.Combine(dataDir, "hashcache-" + key + ".json");
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var p = JsonSerializer.Deserialize<Persisted>(File.ReadAllBytes(_file));
            // A missing file, a different version or a root that does not match leaves the current
            // entries untouched.
            if (p is null || p.Version != 1 || !string.Equals(p.Root, _root, StringComparison.OrdinalIgnoreCase)) return;
            // MAC yoksa (eski format) veya kök / içerik değiştirilmişse önbellek güvenilmez — güvenli tarafta yeniden hash'le.
            if (p.Mac is null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(p.Mac), ComputeMac(p))) return;
            // Entries are copied into a case-insensitive dictionary. If the file holds two keys
            // that differ only by case, the copy throws and the catch leaves the current entries
            // unchanged.
            lock (_lock) { _entries = new Dictionary<string, Entry>(p.Entries, StringComparer.OrdinalIgnoreCase); LastFullVerifyUtc = p.LastFullVerifyUtc; }
        }
        catch { /* bozuk önbellek — güvenli tarafta yeniden hash'le */ }
    }

    public void Save()
    {
        try
        {
            Persisted p;
            // The copy is taken under the lock, but the MAC and the file write run outside it, so
            // callers updating entries are not held up by disk I/O.
            lock (_lock) { p = new Persisted { Root = _root, LastFullVerifyUtc = LastFullVerifyUtc, Entries = new Dictionary<string, Entry>(_entries) }; }
            p.Mac = Convert.ToHexString(ComputeMac(p)).ToLowerInvariant();
            FileIo.WriteAllTextAtomic(_file, JsonSerializer.Serialize(p));
        }
        catch { }
    }

    /// <summary>
    /// Oyun klasörü değişince hash önbelleğini de yeni kökle eşleyen dosyaya taşı.
    /// </summary>
    public static bool Relocate(string dataDir, string oldRoot, string newRoot)
    {
        try
        {
            var old = new HashCache(dataDir, oldRoot);
            old.Load();
            // An old cache that is empty, or that Load rejected, has nothing to move and returns
            // false.
            if (old._entries.Count == 0) return false;
            var nw = new HashCache(dataDir, newRoot);
            lock (old._lock)
            {
                nw._entries = new Dictionary<string, Entry>(old._entries, StringComparer.OrdinalIgnoreCase);
                nw.LastFullVerifyUtc = old.LastFullVerifyUtc;
            }
            nw.Save(); // root+MAC yeni köke göre yeniden yazılır
            // Save swallows its own errors, so success is judged by whether the new file exists.
            return File.Exists(nw._file);
        }
        catch { return false; }
    }

    public bool TryGet(string rel, out Entry e) { lock (_lock) return _entries.TryGetValue(rel, out e!); }
    public void Set(string rel, long size, DateTime mtimeUtc, string sha)
    {
        lock (_lock) _entries[rel] = new Entry { Size = size, MtimeTicks = mtimeUtc.Ticks, Sha256 = sha };
    }
    public void Remove(string rel) { lock (_lock) _entries.Remove(rel); }
    public void Clear() { lock (_lock) { _entries.Clear(); LastFullVerifyUtc = default; } }

    /// <summary>HWID anahtarlı HMAC: önbelleği düzenlenmiş dosya başka bir makinede (backup/roaming profil) geçerli sayılmaz.</summary>
    private static byte[] ComputeMac(Persisted p)
    {
        // The HMAC key is derived from the machine id. Entries are fed in ordinal key order, so
        // the same content always yields the same MAC whatever the dictionary order. Any change to
        // the root, the verify time or an entry's size, mtime or hash changes the MAC.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(
            "SollaVan.HashCache.v1|" + Hwid.Get()));
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        h.AppendData(Encoding.UTF8.GetBytes($"{p.Version}|{p.Root.ToUpperInvariant()}|{p.LastFullVerifyUtc.Ticks}\n"));
        foreach (var kv in p.Entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            h.AppendData(Encoding.UTF8.GetBytes($"{kv.Key}|{kv.Value.Size}|{kv.Value.MtimeTicks}|{kv.Value.Sha256}\n"));
        return h.GetHashAndReset();
    }
}
