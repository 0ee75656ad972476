/*
 * Reads a JSON update manifest into typed objects and validates it in one pass before any field is
 * used. Manifest.Parse deserializes with strict options, then Validate checks the schema, base URL
 * and every file entry. Validate rewrites paths to their normalized form and hashes to lower case
 * in place, so callers see only canonical values afterward. It relies on SafePath, FilesDigest,
 * UrlRules, Hex and VersionUtil, the last three of which are defined here. Launcher and installer
 * entries may be cleared to null instead of failing the whole manifest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SollaVan.Core;

/// <summary>Update manifest with forward-slash relative paths; paths, hashes and URLs are validated on parse.</summary>
public sealed class Manifest
{
    /// <summary>
    /// A manifest with a higher schema is rejected as unsupported; a missing "schema" deserializes
    /// to 0 and is rejected as invalid.
    /// </summary>
    public const int SupportedSchema = 1;
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("game_version")] public string GameVersion { get; set; } = "";
    [JsonPropertyName("created")] public string? Created { get; set; }
    [JsonPropertyName("base_url")] public string BaseUrl { get; set; } = "";
    [JsonPropertyName("launcher")] public ManifestLauncher? Launcher { get; set; }
    [JsonPropertyName("installer")] public ManifestLauncher? Installer { get; set; }
    [JsonPropertyName("min_launcher")] public string? MinLauncher { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
    [JsonPropertyName("args")] public string? Args { get; set; }
    [JsonPropertyName("defaults")] public List<ManifestFile>? Defaults { get; set; }
    [JsonPropertyName("dirs")] public List<string>? Dirs { get; set; }
    /// <summary>Digest over the paths and SHA-256 hashes of the critical files.</summary>
    [JsonPropertyName("critical_digest")] public string? CriticalDigest { get; set; }
    [JsonPropertyName("theme_packs")] public List<ManifestThemePack>? ThemePacks { get; set; }
    [JsonPropertyName("themes")] public Dictionary<string, ManifestThemePack>? Themes { get; set; }

    /// <summary>
    /// Sums only Files; sizes of Defaults entries are not counted.
    /// </summary>
    [JsonIgnore] public long TotalSize => Files.Sum(f => f.Size);
    [JsonIgnore] public IEnumerable<ManifestFile> CriticalFiles => Files.Where(f => f.Critical);

    /// <summary>Percent-encoded URL for a file.</summary>
    public string FileUrl(ManifestFile f) => (BaseUrl.EndsWith('/') ? BaseUrl : BaseUrl + "/") +
        string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));

    public static Manifest Parse(ReadOnlySpan<byte> utf8, bool requireHttps)
    {
        Manifest? m;
        // Property names must match exactly, and comments or trailing commas make the JSON fail
        // with ManifestInvalid.
        try { m = JsonSerializer.Deserialize<Manifest>(utf8, JsonOpts); }
        catch (JsonException e) { throw new LauncherException(LauncherErrorCode.ManifestInvalid, "JSON: " + e.Message, e); }
        // A literal JSON null deserializes to null instead of throwing, so it is caught here.
        if (m == null) throw new LauncherException(LauncherErrorCode.ManifestInvalid, "boş manifest");
        m.Validate(requireHttps);
        return m;
    }

    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = false, ReadCommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false };

    internal void Validate(bool requireHttps)
    {
        if (Schema > SupportedSchema) throw new LauncherException(LauncherErrorCode.ManifestSchemaUnsupported, $"schema {Schema}");
        if (Schema < 1) throw new LauncherException(LauncherErrorCode.ManifestInvalid, "schema eksik");
        if (string.IsNullOrWhiteSpace(GameVersion)) throw Bad("game_version eksik");
        if (!UrlRules.IsAllowed(BaseUrl, requireHttps)) throw Bad("base_url geçersiz/güvensiz");
        if (Files == null || Files.Count == 0) throw Bad("files boş");

        // Case-insensitive, so two entries that differ only in letter case, such as "Pack/a.eix"
        // and "pack/A.eix", count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (f == null) throw Bad("files içinde null");
            if (!SafePath.TryNormalize(f.Path, out var norm)) throw Bad("güvensiz yol: " + f.Path);
            f.Path = norm; // store normalized path
            // Normalization runs before the duplicate check, so two spellings that normalize to
            // the same path collide.
            if (!seen.Add(norm)) throw Bad("yinelenen yol: " + norm);
            if (f.Size < 0) throw Bad("negatif boyut: " + norm);
            if (!Hex.IsSha256(f.Sha256)) throw Bad("sha256 geçersiz: " + norm);
            // Stored in lower case so that later hash comparisons and the critical digest see a
            // single form.
            f.Sha256 = f.Sha256.ToLowerInvariant();
            if (SafePath.IsReservedForLauncher(norm)) throw Bad("ayrılmış yol: " + norm);
        }

        if (!SafePath.TryNormalize(Exe, out var exe)) throw Bad("exe geçersiz");
        Exe = exe;
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw Bad("exe .exe değil");
        // At this point seen holds only Files paths, because Defaults are added further down. The
        // exe must therefore be a regular file entry, and this guarantees that First below finds a
        // match.
        if (!seen.Contains(exe)) throw Bad("exe dosya listesinde yok");
        // Uses the same case-insensitive comparison as seen, so the entry found is the one that
        // passed the check above.
        if (!Files.First(f => string.Equals(f.Path, exe, StringComparison.OrdinalIgnoreCase)).Critical)
            throw Bad("exe kritik işaretli değil");

        if (Defaults != null)
        {
            foreach (var d in Defaults)
            {
                if (d == null || !SafePath.TryNormalize(d.Path, out var np)) throw Bad("güvensiz defaults yolu");
                d.Path = np;
                // Sharing seen with Files means a default path may not repeat a file path or
                // another default.
                if (!seen.Add(np)) throw Bad("defaults yolu files ile çakışıyor: " + np);
                if (d.Size < 0 || !Hex.IsSha256(d.Sha256) || SafePath.IsReservedForLauncher(np))
                    throw Bad("bozuk defaults kaydı: " + np);
                d.Sha256 = d.Sha256.ToLowerInvariant();
            }
        }
        if (Dirs != null)
        {
            // Entries are replaced in place with their normalized form; the first bad entry fails
            // the whole manifest.
            for (int i = 0; i < Dirs.Count; i++)
                if (!SafePath.TryNormalize(Dirs[i], out var nd) || SafePath.IsReservedForLauncher(nd))
                    throw Bad("güvensiz dirs yolu");
                else Dirs[i] = nd;
        }

        if (!string.IsNullOrEmpty(CriticalDigest))
        {
            // Runs after the files loop, so the digest is built from normalized paths and
            // lower-cased hashes; only entries with Critical set contribute. The stored value is
            // compared ignoring case.
            string computed = FilesDigest.Compute(CriticalFiles.Select(f => (f.Path, f.Sha256)));
            if (!string.Equals(CriticalDigest, computed, StringComparison.OrdinalIgnoreCase))
                throw Bad("critical_digest tutmuyor");
        }
        // Only checks that the value parses; no comparison against a running version happens here.
        if (MinLauncher != null && !VersionUtil.TryParse(MinLauncher, out _)) throw Bad("min_launcher geçersiz");
        // A launcher entry with a blank hash or URL is cleared before the checks below, so it
        // disables self-update instead of failing. A non-blank but malformed entry still throws.
        if (Launcher != null && (string.IsNullOrWhiteSpace(Launcher.Sha256) || string.IsNullOrWhiteSpace(Launcher.Url)))
            Launcher = null; // no hash -> auto self-update disabled
        if (Installer != null)
        {
            // An installer entry without a valid hash or URL is dropped.
            if (!Hex.IsSha256(Installer.Sha256) || !UrlRules.IsAllowed(Installer.Url, requireHttps))
                Installer = null;
        }
        // Reached only when both hash and URL are non-blank, so each failure here rejects the
        // manifest.
        if (Launcher != null)
        {
            if (!VersionUtil.TryParse(Launcher.Version, out _)) throw Bad("launcher.version geçersiz");
            if (!UrlRules.IsAllowed(Launcher.Url, requireHttps)) throw Bad("launcher.url geçersiz/güvensiz");
            if (!Hex.IsSha256(Launcher.Sha256)) throw Bad("launcher.sha256 geçersiz");
            Launcher.Sha256 = Launcher.Sha256.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Shared factory so that every content error carries ManifestInvalid.
    /// </summary>
    static LauncherException Bad(string d) => new(LauncherErrorCode.ManifestInvalid, d);
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("critical")] public bool Critical { get; set; }
}

public sealed class ManifestLauncher
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>Tema paketi kaydı; <see cref="Theme"/>, "themes" sözlüğünden gelirse anahtardan yazılır.</summary>
public sealed class ManifestThemePack
{
    [JsonPropertyName("theme")] public int Theme { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
}

internal static class UrlRules
{
    public static bool IsAllowed(string? url, bool requireHttps)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // HTTPS is always accepted, and plain HTTP only when requireHttps is false. Any other
        // scheme, a relative URL or a blank string returns false.
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        return !requireHttps && u.Scheme == Uri.UriSchemeHttp;
    }
}

internal static class Hex
{
    /// <summary>
    /// Accepts either letter case; 64 hex characters is the length of a SHA-256 digest.
    /// </summary>
    public static bool IsSha256(string? s) => s != null && s.Length == 64 && s.All(Uri.IsHexDigit);

    public static bool IsHex(string? s, int len) => s != null && s.Length == len && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Convert.ToHexString emits upper case, so the result is lowered to match the stored manifest
    /// hashes.
    /// </summary>
    public static string Lower(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
}

public static class VersionUtil
{
    /// <summary>1.2.3 / v1.2.3 -> 1.2.3.0. A single number is read as major.0; missing parts become 0.</summary>
    public static bool TryParse(string? s, out Version v)
    {
        // Keeps the out value defined when parsing fails.
        v = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Trim().TrimStart('v', 'V');
        // A bare number gets ".0" appended because Version.TryParse needs at least two parts, for
        // example "v5" -> "5" -> "5.0" -> 5.0.0.0.
        if (!Version.TryParse(t.Contains('.') ? t : t + ".0", out var parsed)) return false;
        v = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }

    /// <summary>Fills missing build/revision parts with 0.</summary>
    public static Version Normalize(Version x) => new(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));
}
