/*
 * Mutable settings for a launcher session: endpoints, download and hashing limits, retry and
 * timeout values, the data folder and the HTTP handler. Defaults are set here, and a few derived
 * values are resolved each time they are read.
 */
using System.Net.Http;

namespace SollaVan.Core;

public sealed class LauncherOptions
{
    public string ManifestUrl { get; set; } = LauncherInfo.DefaultManifestUrl;
    public string ApiBaseUrl { get; set; } = LauncherInfo.DefaultApiBaseUrl;
    public string? SignatureUrl { get; set; }
    public byte[]? PublicKeyOverride { get; set; }
    public int MaxParallelDownloads { get; set; } = 5;
    public int MaxDownloadAttempts { get; set; } = 6;
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public int MaxParallelHashes { get; set; } // 0 → CPU sayısı (2..8)
    public TimeSpan FullVerifyInterval { get; set; } = TimeSpan.FromDays(7);
    public string? DataDirectory { get; set; }
    public HttpMessageHandler? HttpHandler { get; set; }
    /// <summary>
    /// 200 &lt;&lt; 20 bytes is 200 MiB of headroom.
    /// </summary>
    public long DiskSpaceMarginBytes { get; set; } = 200L << 20;
    public bool RequireHttps { get; set; } = true;
    public Version CurrentLauncherVersion { get; set; } = LauncherInfo.Version;
    public TimeSpan LockedFileRetryWindow { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Without an explicit signature URL, the signature is expected next to the manifest, at the
    /// manifest URL plus .sig.
    /// </summary>
    internal string ResolvedSignatureUrl => !string.IsNullOrWhiteSpace(SignatureUrl) ? SignatureUrl! : ManifestUrl + ".sig";

    public string ResolvedDataDirectory => !string.IsNullOrWhiteSpace(DataDirectory)
        ? DataDirectory!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SollaVan");

    /// <summary>
    /// With MaxParallelHashes at 0 or below, the processor count is clamped to 2..8. For example,
    /// 16 cores give 8 and 1 core gives 2.
    /// </summary>
    internal int ResolvedHashParallelism
        => MaxParallelHashes > 0 ? MaxParallelHashes : Math.Clamp(Environment.ProcessorCount, 2, 8);
}
