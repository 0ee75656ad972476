/*
 * Turns launcher error codes and phases into user text in Turkish or English, and formats byte
 * counts and remaining time for progress display. Every method picks its language through En, so
 * any value other than "tr" (compared case-insensitively) yields English. Error and Phase are
 * plain switch lookups, each with a fallback for values they do not name. The formatting helpers
 * reduce a number to its largest fitting unit and use the language's culture or wording.
 */
namespace SollaVan.Core;

/// <summary>Hata kodundan ve aşamadan Türkçe/İngilizce kullanıcı metni üretir.</summary>
public static class Messages
{
    /// <summary>
    /// Null, empty or unknown language codes all count as English; "TR" and "tr" both select
    /// Turkish.
    /// </summary>
    private static bool En(string lang) => !string.Equals(lang, "tr", StringComparison.OrdinalIgnoreCase);

    public static string Error(LauncherErrorCode code, string lang, string? file = null)
    {
        var en = En(lang);
        // Only the file-related messages (FileLocked, AccessDenied, DownloadFailed, HashMismatch)
        // embed this tail; a file "data.pak" adds " (data.pak)", while a null or empty file adds
        // nothing.
        var fileTail = string.IsNullOrEmpty(file) ? "" : $" ({file})";
        // Any enum value not named below falls to the generic unexpected-error text in the chosen
        // language.
        return code switch
        {
            LauncherErrorCode.Cancelled => en ? "Cancelled." : "İptal edildi.",
            LauncherErrorCode.NetworkError => en
                ? "Could not reach the update server. Check your internet connection and try again."
                : "Güncelleme sunucusuna ulaşılamadı. İnternet bağlantını kontrol edip tekrar dene.",
            LauncherErrorCode.ManifestInvalid => en
                ? "The update list from the server is corrupted. Please try again later."
                : "Sunucudan gelen güncelleme listesi bozuk. Biraz sonra tekrar dene.",
            LauncherErrorCode.SignatureInvalid => en
                ? "The update list could not be verified (invalid signature). For your safety the game will not start."
                : "Güncelleme listesi doğrulanamadı (imza geçersiz). Güvenliğin için oyun başlatılmayacak.",
            LauncherErrorCode.ManifestSchemaUnsupported => en
                ? "This launcher is too old for the current update. Please download the latest launcher from the website."
                : "Bu launcher güncel yama için çok eski. Siteden en yeni launcher'ı indir.",
            LauncherErrorCode.LauncherTooOld => en
                ? "A launcher update is required before playing."
                : "Oynamadan önce launcher güncellenmeli.",
            LauncherErrorCode.SelfUpdateFailed => en
                ? "The launcher could not update itself. Please download it again from the website."
                : "Launcher kendini güncelleyemedi. Siteden yeniden indir.",
            LauncherErrorCode.GameFolderInvalid => en
                ? "The selected game folder is not valid. Please choose another folder."
                : "Seçilen oyun klasörü geçerli değil. Başka bir klasör seç.",
            LauncherErrorCode.GameFolderNotWritable => en
                ? "The launcher cannot write to the game folder. Choose a folder outside Program Files or run the launcher as administrator."
                : "Launcher oyun klasörüne yazamıyor. Program Files dışında bir klasör seç ya da launcher'ı yönetici olarak çalıştır.",
            LauncherErrorCode.DiskFull => en
                ? "Not enough free disk space for the update."
                : "Güncelleme için diskte yeterli boş yer yok.",
            LauncherErrorCode.FileLocked => en
                ? $"A game file is in use{fileTail}. Close the game (and any program using it) and try again."
                : $"Bir oyun dosyası kullanımda{fileTail}. Oyunu (ve dosyayı kullanan programı) kapatıp tekrar dene.",
            LauncherErrorCode.AccessDenied => en
                ? $"Access denied{fileTail}. Your antivirus may be blocking the launcher, or the folder needs administrator rights."
                : $"Erişim reddedildi{fileTail}. Antivirüs launcher'ı engelliyor olabilir ya da klasör yönetici izni istiyor.",
            LauncherErrorCode.DownloadFailed => en
                ? $"Download failed{fileTail}. Please try again."
                : $"İndirme başarısız{fileTail}. Tekrar dene.",
            LauncherErrorCode.HashMismatch => en
                ? $"A downloaded file was corrupted{fileTail}. Please try again."
                : $"İndirilen dosya bozuk geldi{fileTail}. Tekrar dene.",
            LauncherErrorCode.CriticalFilesInvalid => en
                ? "Game files are modified or damaged. Press Repair; the game cannot start with modified files."
                : "Oyun dosyaları değiştirilmiş ya da bozuk. \"Onar\"a bas; değiştirilmiş dosyayla oyun açılmaz.",
            LauncherErrorCode.GameExeMissing => en
                ? "The game program was not found. Press Repair."
                : "Oyun programı bulunamadı. \"Onar\"a bas.",
            LauncherErrorCode.GameStartFailed => en
                ? "The game could not be started. Your antivirus may be blocking it."
                : "Oyun başlatılamadı. Antivirüs engelliyor olabilir.",
            LauncherErrorCode.LoginFailed => en
                ? "The server did not allow the game to start. Please try again in a moment."
                : "Sunucu oyunun başlatılmasına izin vermedi. Biraz sonra tekrar dene.",
            LauncherErrorCode.ServerError => en
                ? "The server returned an error. Please try again in a moment."
                : "Sunucu hata verdi. Biraz sonra tekrar dene.",
            LauncherErrorCode.InsecureUrl => en ? "Insecure connection refused." : "Güvensiz bağlantı reddedildi.",
            _ => en ? "An unexpected error occurred." : "Beklenmeyen bir hata oluştu.",
        };
    }

    /// <summary>
    /// Unknown phases map to an empty string rather than a generic label, so no status text is
    /// shown for them.
    /// </summary>
    public static string Phase(LauncherPhase phase, string lang) => phase switch
    {
        LauncherPhase.Idle => En(lang) ? "Ready" : "Hazır",
        LauncherPhase.FetchingManifest => En(lang) ? "Checking for updates…" : "Güncellemeler denetleniyor…",
        LauncherPhase.Scanning => En(lang) ? "Verifying game files…" : "Oyun dosyaları doğrulanıyor…",
        LauncherPhase.Quarantining => En(lang) ? "Removing unknown files…" : "Tanınmayan dosyalar kaldırılıyor…",
        LauncherPhase.Downloading => En(lang) ? "Downloading updates…" : "Güncellemeler indiriliyor…",
        LauncherPhase.SelfUpdating => En(lang) ? "Updating the launcher…" : "Launcher güncelleniyor…",
        LauncherPhase.LoggingIn => En(lang) ? "Signing in…" : "Giriş yapılıyor…",
        LauncherPhase.Launching => En(lang) ? "Starting the game…" : "Oyun başlatılıyor…",
        LauncherPhase.Done => En(lang) ? "Ready to play" : "Oynamaya hazır",
        LauncherPhase.Failed => En(lang) ? "Error" : "Hata",
        _ => "",
    };

    /// <summary>Bayt sayısını 1024 tabanlı birimle biçimlendirir; TR'de tr-TR, aksi halde değişmez kültür kullanılır.</summary>
    public static string FormatBytes(long bytes, string lang)
    {
        // The culture sets the decimal separator: 1536 bytes print as "1.5 KB" in English and "1,5
        // KB" in Turkish.
        var culture = En(lang)
            ? System.Globalization.CultureInfo.InvariantCulture
            : System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int u = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB, the last one; larger
        // values stay in TB, e.g. "2048.0 TB". Negative counts never enter the loop and print in
        // bytes.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        // Plain bytes print without decimals, so 1023 gives "1023 B"; every larger unit shows one
        // decimal place.
        return (u == 0 ? v.ToString("0", culture) : v.ToString("0.0", culture)) + " " + units[u];
    }

    /// <summary>Kalan süreyi en büyük uygun birimle (saat, dakika, saniye) biçimlendirir.</summary>
    public static string FormatEta(TimeSpan? eta, string lang)
    {
        // A null ETA renders as an empty string.
        if (eta is not { } e) return "";
        var en = En(lang);
        // TotalHours is truncated and can exceed 24, so 26.5 hours gives "26 h 30 min"; e.Minutes
        // is the minute part, so 3725 s gives "1 h 02 min".
        if (e.TotalHours >= 1) return en
            ? $"{(int)e.TotalHours} h {e.Minutes:00} min"
            : $"{(int)e.TotalHours} sa {e.Minutes:00} dk";
        // The span is under an hour here, so e.Minutes is the whole minute count; 75 s gives "1
        // min 15 s".
        if (e.TotalMinutes >= 1) return en
            ? $"{e.Minutes} min {e.Seconds:00} s"
            : $"{e.Minutes} dk {e.Seconds:00} sn";
        // Negative spans fall through to here and clamp to "0 s"; 59.9 s prints "59 s" because
        // Seconds truncates.
        return en
            ? $"{Math.Max(0, e.Seconds)} s"
            : $"{Math.Max(0, e.Seconds)} sn";
    }
}
