/*
 * Resolves the manifest URL, API base URL and public key override, checking command-line arguments
 * first, then environment variables, then built-in defaults. It then turns the result into core
 * LauncherOptions. Any supplied public key is discarded with a warning. URLs are normalised so the
 * manifest ends in .json and the API base ends in a slash.
 */
using System;
using SollaVan.Core;

namespace SollaVan.App.Services
{
    /// <summary>Manifest/API/pub anahtarı: önce --patch-url/--api-url/--pubkey argümanları,
    /// sonra TELDEREN_* ortam değişkenleri, yoksa gömülü varsayılanlar.</summary>
    public sealed class Endpoints
    {
        public string ManifestUrl { get; private init; } = "https://patch.launcher.example/pc/manifest.json";
        public string ApiBaseUrl { get; private init; } = "https://launcher.example/api/launcher/";
        public string? PubKeyB64 { get; private init; }   // null → gömülü global anahtar
        public bool Overridden { get; private init; }
        public string? Warning { get; private init; }

        public static Endpoints From(string[] args)
        {
            var patch = Arg(args, "--patch-url") ?? Env("TELDEREN_PATCH_URL");
            var api = Arg(args, "--api-url") ?? Env("TELDEREN_API_URL");
            var pub = Arg(args, "--pubkey") ?? Env("TELDEREN_PUBKEY");
            string? warn = null;
            // A key from either source is dropped here and Warning is set, so PubKeyB64 always
            // leaves From as null.
            if (pub != null)
            {
                // Release derlemede yalnız gömülü anahtar kullanılır.
                warn = "--pubkey Release derlemede yok sayıldı (yalnız gömülü anahtar).";
                pub = null;
            }
            // Dizin verilmişse manifest.json eklenir.
            if (patch != null && !patch.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                patch = patch.TrimEnd('/') + "/manifest.json";
            if (api != null && !api.EndsWith('/')) api += "/";
            return new Endpoints
            {
                ManifestUrl = patch ?? "https://patch.launcher.example/pc/manifest.json",
                ApiBaseUrl = api ?? "https://launcher.example/api/launcher/",
                PubKeyB64 = pub,
                Overridden = patch != null || api != null || pub != null,
                Warning = warn,
            };
        }

        /// <summary>Argümanın ardındaki değer; yoksa null.</summary>
        private static string? Arg(string[] args, string name)
        {
            // Only the first occurrence counts. A flag given as the last argument yields null, so
            // ["--api-url"] gives null.
            int i = Array.IndexOf(args, name);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        private static string? Env(string n)
        {
            var v = System.Environment.GetEnvironmentVariable(n);
            // Blank variables count as unset, and values are trimmed.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        /// <summary>Loopback (yerel test sunucusu) adresi mi.</summary>
        private static bool IsLoopback(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u)
               && (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

        public LauncherOptions ToOptions() => new()
        {
            ManifestUrl = ManifestUrl,
            ApiBaseUrl = ApiBaseUrl,
            PublicKeyOverride = PubKeyB64 is null ? null : PublicKeyParser.Parse(PubKeyB64),
            RequireHttps = !IsLoopback(ManifestUrl) || !IsLoopback(ApiBaseUrl),
        };
    }
}
