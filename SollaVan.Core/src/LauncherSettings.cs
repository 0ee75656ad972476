/*
 * Holds the launcher's user preferences and round-trips them through a JSON file, by default under
 * the roaming application data folder. Load always returns an object: a missing or invalid file
 * gives defaults, and an unsupported language is reset. Unknown JSON fields ride in Extra and are
 * written back by Save, which first clears stored credentials when RememberLogin is off. The
 * password is kept only as DPAPI-protected, Base64-encoded bytes via SetPassword and GetPassword.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SollaVan.Core;

/// <summary>
/// Kullanıcı tercihleri. Şema: docs/PROTOCOL.md §6.
/// Dosya: %APPDATA%\SollaVan\settings.json.
/// Orjinal ayarları **ezme** — bilmediğimiz alanları <see cref="Extra"/> taşır.
/// </summary>
public sealed class LauncherSettings
{
    public static readonly string[] SupportedLanguages = ["tr", "en", "de", "it", "pl", "hu", "cs", "ro"];

    /// <summary>Sistem arayüz dili destekleniyorsa o, değilse "en".</summary>
    public static string DefaultLanguage()
    {
        // Example: a de-DE interface gives "de", which is supported. fr-FR gives "fr", which is
        // not, so "en" is returned.
        var two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Array.IndexOf(SupportedLanguages, two) >= 0 ? two : "en";
    }

    [JsonPropertyName("game_folder")] public string? GameFolder { get; set; }
    [JsonPropertyName("language")] public string Language { get; set; } = DefaultLanguage();

    [JsonPropertyName("auto_update")] public bool AutoUpdate { get; set; } = true;
    [JsonPropertyName("remember_login")] public bool RememberLogin { get; set; }
    [JsonPropertyName("login")] public string? Login { get; set; }
    /// <summary>DPAPI(CurrentUser) ile korunmuş; Base64.</summary>
    [JsonPropertyName("password_dpapi")] public string? ProtectedPassword { get; set; }

    /// <summary>
    /// Older flag that is still read. EffectiveOnLaunch falls back to it when OnLaunch is missing
    /// or not one of minimize, tray, close or keep. For example, OnLaunch "exit" with this flag
    /// false gives "tray".
    /// </summary>
    [JsonPropertyName("close_on_launch")] public bool CloseOnLaunch { get; set; }
    /// <summary>Oynat sonrası davranış.</summary>
    [JsonPropertyName("on_launch")] public string? OnLaunch { get; set; }
    /// <summary>Geçerli on_launch yoksa eski close_on_launch'a göre "close" ya da "tray".</summary>
    [JsonIgnore] public string EffectiveOnLaunch => OnLaunch is "minimize" or "tray" or "close" or "keep" ? OnLaunch! : (CloseOnLaunch ? "close" : "tray");
    [JsonPropertyName("reduce_motion")] public bool ReduceMotion { get; set; }
    [JsonPropertyName("theme")] public int Theme { get; set; } = 3;
    [JsonPropertyName("theme_sha256")] public string? ThemeSha256 { get; set; }
    [JsonPropertyName("migrate_attempts")] public int MigrateAttempts { get; set; }
    [JsonPropertyName("migrate_last")] public DateTime? MigrateLast { get; set; }

    /// <summary>Aktif yerleşim.</summary>
    [JsonPropertyName("layout")] public string? Layout { get; set; }

    /// <summary>
    /// Captures every JSON property with no matching member, so Save writes it back unchanged.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public string? FilePath { get; private set; }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SollaVan", "settings.json");

    /// <summary>Yoksa/bozuksa varsayılan — ilk açılış bu yoldan geçer.</summary>
    public static LauncherSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        var s = TryDeserialize(path);
        s.FilePath = path;
        if (Array.IndexOf(SupportedLanguages, s.Language) < 0) s.Language = DefaultLanguage();
        return s;
    }

    private static LauncherSettings TryDeserialize(string path)
    {
        // A file holding just null falls back to defaults, and so does any read or parse
        // exception. A corrupt file is therefore silently replaced on the next Save. Properties
        // absent from the JSON keep their initializer values.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new() : new(); }
        catch { return new(); }
    }

    /// <summary>Atomik yaz (PROTOCOL.md §6.1). RememberLogin false → şifre ve kullanıcı adı taşınmaz.</summary>
    public void Save(string? path = null)
    {
        path ??= FilePath ?? DefaultPath;
        FilePath = path;
        // This clears the fields on the live object too, not only in the written file.
        if (!RememberLogin) { ProtectedPassword = null; Login = null; }
        FileIo.WriteAllTextAtomic(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>DPAPI entropy PROTOCOL.md §6.2 ile aynı dize.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SollaVan.Password.v1");

    public void SetPassword(string? password)
    {
        if (string.IsNullOrEmpty(password)) { ProtectedPassword = null; return; }
        ProtectedPassword = Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(password), Entropy));
    }

    public string? GetPassword()
    {
        if (string.IsNullOrEmpty(ProtectedPassword)) return null;
        // Bad Base64, or a blob DPAPI cannot decrypt (such as one protected under another Windows
        // user), yields null rather than an exception.
        try { return Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(ProtectedPassword), Entropy)); }
        catch { return null; }
    }
}
