namespace SollaVan.Core;

public sealed record CheckResult(Manifest Manifest, LauncherUpdateInfo? LauncherUpdate, bool IsInstalled)
{
    public string GameVersion => Manifest.GameVersion;
    /// <summary>
    /// Default files are added to the manifest total; a null Defaults list adds zero.
    /// </summary>
    public long TotalSize => Manifest.TotalSize + (Manifest.Defaults?.Sum(f => f.Size) ?? 0);
}

/// <summary>
/// Quarantined lists the paths of files set aside during the repair.
/// </summary>
public sealed record RepairResult(VerifyResult Before, VerifyResult After,
    int FilesDownloaded, long BytesDownloaded, IReadOnlyList<string> Quarantined);

public sealed record PlayResult(int ProcessId, VerifyResult Verify, bool Repaired);

/// <summary>Doğrulama satırı: sorunlu manifest dosyası ve durumu.</summary>
public sealed record VerifyIssue(ManifestFile File, FileState State);

/// <summary>
/// Tarama özeti. FilesDigest, kritik dosyaların diskte bulunan hash'lerinden hesaplanır (bilet isteği).
/// </summary>
public sealed record VerifyResult(string GameVersion, IReadOnlyList<VerifyIssue> Issues,
    IReadOnlyList<ManifestFile> MissingDefaults, IReadOnlyList<string> ExtraFiles, string FilesDigest, long BytesToDownload)
{
    /// <summary>Kritik dosyalarda sorun yoksa oyun açılabilir.</summary>
    public bool CanLaunch => !Issues.Any(i => i.File.Critical);
}

/// <summary>Required: çalışan sürüm min_launcher'ın altında.</summary>
public sealed record LauncherUpdateInfo(Version Current, Version? Latest, Version? Minimum, bool Available, bool Required);
