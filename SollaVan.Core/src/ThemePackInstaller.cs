using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace SollaVan.Core;

/// <summary>Tema paketi zip'i (resource pack + arka plan görselleri): manifest'teki sha256 ile doğrular, {cacheRoot}/ltema{N}-{8hex}/ altına açar.
/// Kurulum akışı: imzalı manifest → hash kontrolü → zip-slip korumalı açılım.
/// Sadece seçilen tema indirilir ve buraya açılır.</summary>
public sealed class ThemePackInstaller
{
    private readonly HttpClient _http;
    private readonly LauncherOptions _o;

    /// <summary>En büyük tema paketi indirme boyutu (96 MB).</summary>
    public const int MaxZipBytes = 96 * 1024 * 1024;
    /// <summary>Tema paketi zip'i açıldığında en büyük toplam boyut (256 MB).</summary>
    public const long MaxUnpackedBytes = 256L * 1024 * 1024;
    /// <summary>Tema paketi zip'indeki en büyük dosya sayısı.</summary>
    public const int MaxEntries = 300;

    public ThemePackInstaller(HttpClient http, LauncherOptions o) { _http = http; _o = o; }

    /// <summary>Temanın yerel klasör adı — manifest'teki sha256'in ilk 8 karakteri (ltema{N}-{8hex}).</summary>
    public static string FolderName(int theme, string sha256)
        => $"ltema{theme}-{sha256[..Math.Min(8, sha256.Length)].ToLowerInvariant()}";

    /// <summary>Seçili tema için güvenilen ManifestThemePack (yoksa null): önce düz ThemePacks listesi,
    /// sonra dict-tabanlı Themes["N"] aranır.</summary>
    public static ManifestThemePack? Trusted(Manifest verified, int theme, ThemePackRef pack)
        => (verified.ThemePacks ?? new()).Concat((verified.Themes ?? new()).Select(kv =>
           { if (int.TryParse(kv.Key, out var n)) kv.Value.Theme = n; return kv.Value; }))
           .FirstOrDefault(p => p.Theme == theme && Hex.IsHex(p.Sha256, 64)
                                && string.Equals(p.Sha256, pack.Sha256, StringComparison.OrdinalIgnoreCase));

    /// <summary>Tema paketi hazır dizin ({cacheRoot}/ltema{N}-{8hex}) — zaten varsa indirmeden döner.</summary>
    public async Task<string> EnsureAsync(Manifest verified, LauncherConfig cfg, string cacheRoot,
        CancellationToken ct = default)
    {
        if (cfg.ThemePack is null)
            throw new LauncherException(LauncherErrorCode.ManifestInvalid, "tema paketi yok");
        var entry = Trusted(verified, cfg.Theme, cfg.ThemePack)
            ?? throw new LauncherException(LauncherErrorCode.SignatureInvalid, $"tema {cfg.Theme} paketi imzalı manifestte yok");
        var dir = Path.Combine(cacheRoot, FolderName(cfg.Theme, entry.Sha256));
        // The folder name carries the first 8 hex characters of the hash, so a new package hash
        // gets its own folder instead of reusing an older one.
        if (File.Exists(Path.Combine(dir, ".tamam"))) return dir;            // zaten açılmış ve hash'i doğrulanmış

        // İNDİRME: URL güvenliği + hash kontrolü.
        var url = string.IsNullOrWhiteSpace(entry.Url) ? cfg.ThemePack.Url : entry.Url;
        if (!UrlRules.IsAllowed(url, _o.RequireHttps)) throw new LauncherException(LauncherErrorCode.InsecureUrl, url);
        var bytes = await HttpFactory.GetBytesAsync(_http, url, MaxZipBytes, TimeSpan.FromMinutes(5), false, ct).ConfigureAwait(false);
        var got = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The hash is checked against the signed manifest entry, not against the hash in the
        // config; Trusted has already required the two to match.
        if (!string.Equals(got, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException(LauncherErrorCode.HashMismatch, "tema paketi sha256 tutmadı", filePath: url);

        // AÇ: {cacheRoot}/ltema{N}-{8hex}/ — atomik (geçici dizine aç, sonunda taşı).
        Directory.CreateDirectory(cacheRoot);
        // The random suffix keeps concurrent installs of the same theme from sharing one temporary
        // folder; the finally block removes it if extraction or the move fails.
        var tmp = dir + ".yeni-" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            Extract(bytes, tmp, cfg.Theme);
            // The marker is written last inside the temporary folder, so a folder without it was
            // never fully extracted and verified, and the early return above skips only completed
            // installs.
            File.WriteAllText(Path.Combine(tmp, ".tamam"), entry.Version);
            // Directory.Move fails when the target exists, so a stale folder with no marker is
            // deleted first.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.Move(tmp, dir);
        }
        finally { try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { } }
        return dir;
    }

    private static readonly HashSet<string> AllowedExt = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".json", ".txt", ".mcmeta" };     // resource pack + görseller + meta

    /// <summary>Zip'i güvenli yol politikasıyla aç. ltema{N}/ önekli yollar soyulur (ltema{N}/pack.mcmeta → pack.mcmeta).
    /// Politika: SafePath.TryNormalize + hedef dizin dışına çıkış kontrolü + toplam boyut tavanı + giriş sayısı.</summary>
    public static void Extract(byte[] zip, string dest, int theme)
    {
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        // The count includes entries that are skipped later, such as directories and disallowed
        // types.
        if (archive.Entries.Count > MaxEntries) throw new LauncherException(LauncherErrorCode.ManifestInvalid, "tema paketinde çok fazla dosya");
        long total = 0;
        Directory.CreateDirectory(dest);
        var destFull = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        var displayPrefix = $"ltema{theme}/";
        foreach (var e in archive.Entries)
        {
            // Directory entries end with '/', and empty files add nothing, so neither counts
            // toward the size limit.
            if (e.FullName.EndsWith('/') || e.Length == 0) continue;          // dizin girişi veya boş dosya
            var name = e.FullName.Replace('\\', '/');
            // For theme 3, "ltema3/pack.mcmeta" becomes "pack.mcmeta", so packages with or without
            // the wrapper folder unpack the same way.
            if (name.StartsWith(displayPrefix, StringComparison.OrdinalIgnoreCase)) name = name[displayPrefix.Length..];
            if (name.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)) continue;
            if (!AllowedExt.Contains(Path.GetExtension(name))) continue;     // sadece görsel/metin dosyaları
            if (!SafePath.TryNormalize(name, out var rel))
                throw new LauncherException(LauncherErrorCode.ManifestInvalid, "tema paketinde geçersiz yol: " + e.FullName);
            // The limit adds up the declared uncompressed lengths of entries that are actually
            // written, so skipped extensions do not count.
            total += e.Length;
            if (total > MaxUnpackedBytes) throw new LauncherException(LauncherErrorCode.ManifestInvalid, "tema paketi çok büyük");
            var dst = Path.GetFullPath(Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator on destFull means a sibling such as "dest-x" does not pass
            // the prefix test.
            if (!dst.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException(LauncherErrorCode.ManifestInvalid, "tema paketi klasör dışına yazmak istedi");  // zip-slip son kapısı
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using var inS = e.Open(); using var outS = File.Create(dst);
            inS.CopyTo(outS);                                                // akışla kopyala
        }
    }
}
