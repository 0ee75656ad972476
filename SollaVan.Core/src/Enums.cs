namespace SollaVan.Core;

/// <summary>Tüm işlemlerin ortak beyan ettiği durum akışı. GUI ilerleme göstergesi bu değere göre
/// güncellenir.</summary>
public enum LauncherPhase
{
    /// <summary>
    /// Idle is the first member, so default(LauncherPhase) is Idle.
    /// </summary>
    Idle,                   // hazır / boşta
    FetchingManifest,       // manifest indiriliyor ve doğrulanıyor
    Scanning,               // istemci dosyaları taranıyor (hash)
    Quarantining,           // yabancı/şüpheli dosyalar karantinaya alınıyor
    Downloading,            // eksik/hatalı dosyalar paket sunucularından indiriliyor
    SelfUpdating,           // başlatıcının kendisi güncelleniyor
    LoggingIn,              // oturum bileti alınıyor
    Launching,              // oyun süreci başlatılıyor
    Done,                   // oyun başlatıldı, işlem tamamlandı
    Failed                  // işlem hatayla bitti
}

/// <summary>Dosya başına doğrulama durumu (rapor satırları ve repair kuyruğu).</summary>
public enum FileState
{
    Ok,
    Missing,
    SizeMismatch,
    HashMismatch,
    Unreadable
}

/// <summary>Hataların kodlanmış listesi: <see cref="Cancelled"/> (iptal), <see cref="NetworkError"/> (ağ hatası),
/// <see cref="AccessDenied"/>/<see cref="FileLocked"/>/<see cref="DiskFull"/> (dosya sistemi) vb.</summary>
public enum LauncherErrorCode
{
    /// <summary>
    /// Values are numbered explicitly, so reordering members keeps each code's number. Unknown is
    /// 0, which makes default(LauncherErrorCode) Unknown.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Run treats Cancelled like a token cancellation: status returns to Idle and no ErrorOccurred
    /// is raised.
    /// </summary>
    Cancelled = 1,
    NetworkError = 2,
    ManifestInvalid = 3,
    SignatureInvalid = 4,
    ManifestSchemaUnsupported = 5,
    LauncherTooOld = 6,
    SelfUpdateFailed = 7,
    GameFolderInvalid = 8,
    GameFolderNotWritable = 9,
    DiskFull = 10,
    FileLocked = 11,
    AccessDenied = 12,
    DownloadFailed = 13,
    HashMismatch = 14,
    CriticalFilesInvalid = 15,
    GameExeMissing = 16,
    GameStartFailed = 17,
    LoginFailed = 18,
    ServerError = 19,
    InsecureUrl = 20
}
