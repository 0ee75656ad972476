/*
 * Wraps the core launcher settings in flat properties for the UI, normalising values as they are
 * read and written. It also moves keys that an older layout left in the core's Extra bag into the
 * proper core fields. Load reads the core settings and runs that one-time migration, then saves at
 * once if anything moved, so the removed keys also disappear from disk. Save obeys the static
 * Volatile switch and swallows write errors. Saved legacy passwords are decoded with Windows DPAPI
 * through LegacyDpapi before they are passed to the core's password store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using SollaVan.Core;

namespace SollaVan.App.Services
{
    /// <summary>Arayüzün kullandığı düz özellikler; alanlar çekirdek
    /// <see cref="Core"/> ayarlarında tutulur.</summary>
    public sealed class AppSettings
    {
        public LauncherSettings Core { get; }
        private AppSettings(LauncherSettings core) { Core = core; }

        /// <summary>true ise Save() diske yazmaz.</summary>
        public static bool Volatile { get; set; }

        public static AppSettings Load(string? path = null)
        {
            var s = new AppSettings(LauncherSettings.Load(path));
            if (s.MigrateLegacy()) s.Save();   // taşınan eski anahtarlar diskten de silinsin
            return s;
        }

        /// <summary>Var olmayan geçici bir yoldan yüklenen, boş ayarlar.</summary>
        public static AppSettings InMemory()
        {
            var core = LauncherSettings.Load(
                Path.Combine(Path.GetTempPath(), "telderen-yok-" + Guid.NewGuid().ToString("N"), "s.json"));
            return new AppSettings(core);
        }

        public string GameDirectory
        {
            get => Core.GameFolder ?? "";
            // Blank or whitespace-only input is stored as null, and the getter turns null back
            // into "", so callers never see null.
            set => Core.GameFolder = string.IsNullOrWhiteSpace(value) ? null : value;
        }
        public string Language
        {
            get => Core.Language;
            set => Core.Language = value;
        }
        public bool AutoUpdate
        {
            get => Core.AutoUpdate;
            set => Core.AutoUpdate = value;
        }
        public bool ReduceMotion
        {
            get => Core.ReduceMotion;
            set => Core.ReduceMotion = value;
        }
        /// <summary>Aktif tema (1..5; bilinmeyen değer 3).</summary>
        public int Theme
        {
            // Out-of-range stored values fall back to 3 without rewriting the store: a stored 0 or
            // 9 reads as 3, while a stored 4 reads as 4.
            get { var t = Core.Theme; return t is < 1 or > 5 ? 3 : t; }
            set => Core.Theme = value;
        }
        /// <summary>Sunucunun seçtiği tema için indirilmiş paketin sha256'sı.</summary>
        public string? ThemeSha256
        {
            get => Core.ThemeSha256;
            set => Core.ThemeSha256 = value;
        }
        public bool RememberMe
        {
            get => Core.RememberLogin;
            set => Core.RememberLogin = value;
        }
        public string Login
        {
            get => Core.Login ?? "";
            // Only an empty string clears the login. A whitespace-only string is stored as it is,
            // unlike GameDirectory.
            set => Core.Login = string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>Oyun başlatılınca ne yapılacağı; bilinmeyen değer tepsi.</summary>
        public OnPlayAction OnPlay
        {
            // Reads EffectiveOnLaunch rather than OnLaunch. Any string other than the three
            // listed, including null, maps to Tray.
            get => Core.EffectiveOnLaunch switch
            {
                "minimize" => OnPlayAction.Minimize,
                "close" => OnPlayAction.Close,
                "keep" => OnPlayAction.KeepOpen,
                _ => OnPlayAction.Tray,
            };
            set
            {
                Core.OnLaunch = value switch
                {
                    OnPlayAction.Minimize => "minimize",
                    OnPlayAction.Close => "close",
                    OnPlayAction.KeepOpen => "keep",
                    _ => "tray",
                };
                // Both fields are written on every set, so CloseOnLaunch stays in step with
                // OnLaunch and is true only for Close.
                Core.CloseOnLaunch = value == OnPlayAction.Close;
            }
        }

        public string GetPassword() => Core.GetPassword() ?? "";
        public void SetPassword(string pw) => Core.SetPassword(pw);

        public void Save()
        {
            if (Volatile) return;           // yazım yapma; yokmuş gibi davran
            // Any exception from the core save is dropped, so a failed write leaves the values
            // only in memory and no error reaches the caller.
            try { Core.Save(null); }
            catch { }
        }

        // ---------- eski düzen göçü (tek seferlik) ----------

        static readonly string[] LegacyKeys =
            { "GameDirectory", "Language", "OnPlay", "AutoUpdate", "RememberMe", "Login",
              "PasswordProtected", "ReduceMotion" };

        /// <summary>Eski sürümün Extra'daki anahtarlarını çekirdek alanlara taşır ve
        /// siler; PasswordProtected DPAPI ile çözülüp çekirdeğe verilir.</summary>
        private bool MigrateLegacy()
        {
            var u = Core.Extra;
            // Returns false and touches nothing when Extra is missing or holds none of the legacy
            // keys, which keeps Load from saving on every start.
            if (u is null || !LegacyKeys.Any(u.ContainsKey)) return false;

            // Legacy values only fill gaps; the game folder is taken only when the core has none.
            if (string.IsNullOrEmpty(Core.GameFolder))
                if (GetStr("GameDirectory") is { Length: > 0 } gd) Core.GameFolder = gd;
            // The language is copied only if it appears in SupportedLanguages; otherwise it is
            // dropped along with its key.
            if (GetStr("Language") is { Length: > 0 } l &&
                Array.IndexOf(LauncherSettings.SupportedLanguages, l) >= 0)
                Core.Language = l;
            if (Core.OnLaunch is null && GetInt("OnPlay") is { } op)
                OnPlay = (OnPlayAction)Math.Clamp(op, 0, 3);
            if (GetBool("AutoUpdate") is { } au) Core.AutoUpdate = au;
            if (GetBool("ReduceMotion") is { } rm) Core.ReduceMotion = rm;
            // Login and password are carried over only when the legacy RememberMe value was a JSON
            // true. Otherwise they are removed below without being kept.
            if (GetBool("RememberMe") is true)
            {
                Core.RememberLogin = true;
                if (string.IsNullOrEmpty(Core.Login)) Core.Login = GetStr("Login");
                // The stored password is base64 of DPAPI-protected UTF-8 bytes. Bad base64 or a
                // DPAPI failure is ignored, and no password is set.
                if (Core.GetPassword() is null &&
                    GetStr("PasswordProtected") is { Length: > 0 } p)
                    try { Core.SetPassword(System.Text.Encoding.UTF8.GetString(
                              LegacyDpapi.Unprotect(Convert.FromBase64String(p)))); }
                    catch { }
            }

            // Every legacy key is removed whether or not its value was used, so the migration
            // cannot run a second time.
            foreach (var k in LegacyKeys) u.Remove(k);
            return true;
        }

        /// <summary>
        /// Each helper returns null when Extra is missing, the key is absent or the JSON kind
        /// differs. For example, "RememberMe": "true" stored as a string gives null from GetBool.
        /// </summary>
        private string? GetStr(string k)
            => Core.Extra is { } e && e.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        private bool? GetBool(string k)
            => Core.Extra is { } e && e.TryGetValue(k, out var v)
               && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? v.GetBoolean() : null;
        private int? GetInt(string k)
            => Core.Extra is { } e && e.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : null;
    }

    /// <summary>Eski sürümün DPAPI ile korunmuş verisini çözer.</summary>
    internal static class LegacyDpapi
    {
        [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob dataIn, nint desc, nint entropy,
            nint reserved, nint prompt, int flags, out Blob dataOut);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern nint LocalFree(nint h);

        public static byte[] Unprotect(byte[] data)
        {
            // The array is pinned so the garbage collector cannot move it while the native call
            // reads through pbData.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var input = new Blob { cbData = data.Length, pbData = pin.AddrOfPinnedObject() };
                // 1 = arayüz gösterme (CRYPTPROTECT_UI_FORBIDDEN)
                if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out var output))
                    throw new InvalidOperationException("DPAPI " + Marshal.GetLastWin32Error().ToString());
                // The plaintext is copied into a managed array, then the native buffer from
                // CryptUnprotectData is zeroed before LocalFree releases it.
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                for (int i = 0; i < output.cbData; i++)
                    Marshal.WriteByte(output.pbData, i, 0);   // çözülmüş kopyayı sil
                LocalFree(output.pbData);
                return result;
            }
            finally
            {
                // Releases the pin both on success and when an exception is thrown.
                pin.Free();
            }
        }

        /// <summary>
        /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer.
        /// </summary>
        private struct Blob
        {
            public int cbData;
            public nint pbData;
        }
    }
}
