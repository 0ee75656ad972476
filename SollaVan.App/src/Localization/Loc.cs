using System.ComponentModel;
using System.Globalization;
using SollaVan.Core;

namespace SollaVan.App.Localization;

/// <summary>
/// Arayüz metinleri. Türkçe ve İngilizce metin vardır; desteklenen diğer diller İngilizce metni
/// kendi kültürüyle (tarih, sayı) gösterir. Dil değişince PropertyChanged tüm [anahtar]
/// bağlarını yeniler. Metni olmayan anahtar kendisini döndürür.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc I { get; } = new();

    /// <summary>Desteklenen diller (kod, kendi dilindeki adı), LauncherSettings.SupportedLanguages sırasıyla.</summary>
    public static IReadOnlyList<(string, string)> Languages { get; } =
    [
        ("tr", "Türkçe"), ("en", "English"), ("de", "Deutsch"), ("it", "Italiano"),
        ("pl", "Polski"), ("hu", "Magyar"), ("cs", "Čeština"), ("ro", "Română"),
    ];

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Lang { get; private set; } = "tr";
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("tr-TR");

    public string this[string key] => (Lang == "tr" ? Tr : En).TryGetValue(key, out var v) ? v : key;

    public string F(string key, params object[] args) => string.Format(Culture, this[key], args);

    /// <summary>Desteklenmeyen kod İngilizceye düşer.</summary>
    public void SetLanguage(string code)
    {
        Lang = Array.IndexOf(LauncherSettings.SupportedLanguages, code) >= 0 ? code : "en";
        Culture = CultureInfo.GetCultureInfo(Lang);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Sistem arayüz dili destekleniyorsa o, değilse "en".</summary>
    public static string Detect() => LauncherSettings.DefaultLanguage();

    private static readonly Dictionary<string, string> Tr = new()
    {
        ["nav.home"] = "Ana sayfa", ["nav.register"] = "Kayıt", ["nav.news"] = "Haberler",
        ["nav.shop"] = "Market", ["nav.support"] = "Destek", ["nav.settings"] = "Ayarlar",
        ["btn.connecting"] = "Bağlanıyor…", ["btn.verifying"] = "Denetleniyor {0}", ["btn.updating"] = "Güncelleniyor {0}",
        ["btn.starting"] = "Başlatılıyor…", ["btn.update"] = "GÜNCELLE", ["btn.play"] = "OYNA",
        ["btn.running"] = "OYUN AÇIK", ["btn.retry"] = "TEKRAR DENE", ["btn.repair"] = "Onar", ["btn.open"] = "Aç",
        ["phase.connecting"] = "Sunucuya bağlanılıyor…", ["phase.verifying"] = "Oyun dosyaları doğrulanıyor…",
        ["phase.downloading"] = "Güncellemeler indiriliyor…", ["phase.applying"] = "Tanınmayan dosyalar kaldırılıyor…",
        ["phase.selfupdate"] = "Launcher güncelleniyor…", ["phase.migrate"] = "Oyun klasörü taşınıyor…",
        ["phase.login"] = "Giriş yapılıyor…", ["phase.launching"] = "Oyun başlatılıyor…",
        ["phase.ready"] = "Oynamaya hazır", ["phase.running"] = "Oyun çalışıyor",
        ["phase.updateavail"] = "Güncelleme var: {0} dosya, {1}", ["phase.accountready"] = "Hesabın hazır: {0}. İyi oyunlar!",
        ["phase.error.net"] = "Sunucuya ulaşılamadı. İnternet bağlantını kontrol et.", ["phase.error.generic"] = "Hata: {0}",
        ["status.checking"] = "Sunucu durumu alınıyor…", ["status.unknown"] = "Sunucu durumu bilinmiyor",
        ["status.online"] = "Sunucu açık", ["status.offline"] = "Sunucu kapalı", ["status.players"] = "{0} oyuncu",
        ["status.updated"] = "Güncellendi: {0}",
        ["ch.name"] = "Kanal {0}", ["ch.off"] = "Kapalı", ["ch.low"] = "Sakin", ["ch.mid"] = "Normal",
        ["ch.high"] = "Yoğun", ["ch.full"] = "Dolu",
        ["eta.sec"] = "{0} sn kaldı", ["eta.min"] = "{0} dk kaldı",
        ["news.open"] = "Haberi aç", ["shop.open"] = "Marketi aç", ["support.open"] = "Destek sayfasını aç",
        ["reg.email"] = "E-posta", ["reg.social"] = "Karakter silme kodu (7 hane)", ["reg.accept"] = "Kuralları kabul ediyorum",
        ["reg.again"] = "Yeni hesap", ["reg.done"] = "Hesabın oluşturuldu: {0}",
        ["reg.err.login_invalid"] = "Kullanıcı adı 4–16 harf ya da rakam olmalı.",
        ["reg.err.password_invalid"] = "Şifre 6–32 karakter olmalı.", ["reg.err.password_mismatch"] = "Şifreler aynı değil.",
        ["reg.err.email_invalid"] = "E-posta adresi geçersiz.", ["reg.err.social_invalid"] = "Karakter silme kodu 7 rakam olmalı.",
        ["reg.err.accept_required"] = "Kuralları kabul etmelisin.", ["reg.err.login_taken"] = "Bu kullanıcı adı alınmış.",
        ["reg.err.server"] = "Kayıt şu an yapılamadı. Biraz sonra tekrar dene.",
        ["settings.folder"] = "Oyun klasörü", ["settings.language"] = "Dil", ["settings.onplay"] = "Oyun açılınca",
        ["settings.onplay.tray"] = "Tepsiye gizle", ["settings.onplay.minimize"] = "Küçült",
        ["settings.onplay.close"] = "Launcher'ı kapat", ["settings.onplay.keep"] = "Açık bırak",
        ["settings.autoupdate"] = "Güncellemeleri otomatik indir", ["settings.reducemotion"] = "Animasyonları azalt",
        ["settings.version"] = "Sürüm {0}", ["install.pick"] = "Oyunun kurulacağı klasörü seç",
        ["tray.running"] = "Oyun çalışıyor", ["tray.open"] = "Launcher'ı aç", ["tray.exit"] = "Çıkış",
    };

    private static readonly Dictionary<string, string> En = new()
    {
        ["nav.home"] = "Home", ["nav.register"] = "Register", ["nav.news"] = "News",
        ["nav.shop"] = "Shop", ["nav.support"] = "Support", ["nav.settings"] = "Settings",
        ["btn.connecting"] = "Connecting…", ["btn.verifying"] = "Checking {0}", ["btn.updating"] = "Updating {0}",
        ["btn.starting"] = "Starting…", ["btn.update"] = "UPDATE", ["btn.play"] = "PLAY",
        ["btn.running"] = "GAME RUNNING", ["btn.retry"] = "RETRY", ["btn.repair"] = "Repair", ["btn.open"] = "Open",
        ["phase.connecting"] = "Connecting to the server…", ["phase.verifying"] = "Verifying game files…",
        ["phase.downloading"] = "Downloading updates…", ["phase.applying"] = "Removing unknown files…",
        ["phase.selfupdate"] = "Updating the launcher…", ["phase.migrate"] = "Moving the game folder…",
        ["phase.login"] = "Signing in…", ["phase.launching"] = "Starting the game…",
        ["phase.ready"] = "Ready to play", ["phase.running"] = "The game is running",
        ["phase.updateavail"] = "Update available: {0} files, {1}", ["phase.accountready"] = "Your account is ready: {0}. Have fun!",
        ["phase.error.net"] = "Could not reach the server. Check your internet connection.", ["phase.error.generic"] = "Error: {0}",
        ["status.checking"] = "Checking server status…", ["status.unknown"] = "Server status unknown",
        ["status.online"] = "Server online", ["status.offline"] = "Server offline", ["status.players"] = "{0} players",
        ["status.updated"] = "Updated: {0}",
        ["ch.name"] = "Channel {0}", ["ch.off"] = "Offline", ["ch.low"] = "Quiet", ["ch.mid"] = "Normal",
        ["ch.high"] = "Busy", ["ch.full"] = "Full",
        ["eta.sec"] = "{0} s left", ["eta.min"] = "{0} min left",
        ["news.open"] = "Open article", ["shop.open"] = "Open the shop", ["support.open"] = "Open the support page",
        ["reg.email"] = "E-mail", ["reg.social"] = "Character deletion code (7 digits)", ["reg.accept"] = "I accept the rules",
        ["reg.again"] = "New account", ["reg.done"] = "Your account was created: {0}",
        ["reg.err.login_invalid"] = "The user name must be 4–16 letters or digits.",
        ["reg.err.password_invalid"] = "The password must be 6–32 characters.", ["reg.err.password_mismatch"] = "The passwords do not match.",
        ["reg.err.email_invalid"] = "The e-mail address is not valid.", ["reg.err.social_invalid"] = "The deletion code must be 7 digits.",
        ["reg.err.accept_required"] = "You must accept the rules.", ["reg.err.login_taken"] = "This user name is taken.",
        ["reg.err.server"] = "Registration is not possible right now. Please try again later.",
        ["settings.folder"] = "Game folder", ["settings.language"] = "Language", ["settings.onplay"] = "When the game starts",
        ["settings.onplay.tray"] = "Hide to tray", ["settings.onplay.minimize"] = "Minimize",
        ["settings.onplay.close"] = "Close the launcher", ["settings.onplay.keep"] = "Keep open",
        ["settings.autoupdate"] = "Download updates automatically", ["settings.reducemotion"] = "Reduce motion",
        ["settings.version"] = "Version {0}", ["install.pick"] = "Choose the folder to install the game in",
        ["tray.running"] = "The game is running", ["tray.open"] = "Open the launcher", ["tray.exit"] = "Exit",
    };
}
