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
