/*
 * Downloads the manifest and its signature file together and verifies the signature with the
 * configured or built-in public key. The manifest is parsed only after that check passes. If
 * verification fails, FetchAsync retries once with a cache-busting query parameter on both URLs
 * and then throws SignatureInvalid. VerifyAndParse applies the same check to bytes the caller
 * already holds.
 */
namespace SollaVan.Core;

/// <summary>Manifest'i indirir ve .sig dosyasıyla imzasını doğrular.</summary>
public sealed class ManifestClient
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly LauncherOptions _o;
    private readonly byte[] _key;

    public ManifestClient(System.Net.Http.HttpClient http, LauncherOptions options)
    {
        _http = http;
        _o = options;
        // When PublicKeyOverride is set, it replaces the built-in key for every verification this
        // instance does.
        _key = options.PublicKeyOverride ?? TrustedKeys.ManifestPublicKey;
    }

    /// <summary>Son doğrulanan manifestin ham baytları. Başarılı <see cref="FetchAsync"/>'ten sonra dolu.</summary>
    public byte[]? LastRawManifest { get; private set; }

    public const int MaxManifestBytes = 32 * 1024 * 1024;

    public async Task<Manifest> FetchAsync(CancellationToken ct)
    {
        // Both URLs are checked before any request is sent; if either fails, InsecureUrl is raised
        // with the manifest URL as the detail.
        if (!UrlRules.IsAllowed(_o.ManifestUrl, _o.RequireHttps) ||
            !UrlRules.IsAllowed(_o.ResolvedSignatureUrl, _o.RequireHttps))
            throw new LauncherException(LauncherErrorCode.InsecureUrl, _o.ManifestUrl);

        // The loop runs at most twice: attempt 0 either returns or continues, and attempt 1 either
        // returns or throws. Download errors are not retried; they escape from the awaits below.
        for (var attempt = 0; ; attempt++)
        {
            // İkinci denemede önbelleği atlatmak için adrese sorgu parametresi eklenir.
            var bust = attempt == 0
                ? ""
                : (_o.ManifestUrl.Contains('?') ? "&" : "?") + "nc=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var bustSig = attempt == 0
                ? ""
                : (_o.ResolvedSignatureUrl.Contains('?') ? "&" : "?") + "nc=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Manifest ve imza eşzamanlı indirilir.
            var mTask = HttpFactory.GetBytesAsync(_http, _o.ManifestUrl + bust, MaxManifestBytes,
                TimeSpan.FromSeconds(60), noCache: true, ct);
            var sTask = HttpFactory.GetBytesAsync(_http, _o.ResolvedSignatureUrl + bustSig, 4096,
                TimeSpan.FromSeconds(30), noCache: true, ct);
            try
            {
                // WhenAll: ikisi de tamamlanana dek bekler.
                await Task.WhenAll(mTask, sTask).ConfigureAwait(false);
            }
            catch { /* hatalar aşağıdaki await'lerde yeniden fırlatılır */ }
            // Awaiting each task on its own surfaces that task's LauncherException rather than
            // WhenAll's combined failure; the manifest's error wins when both downloads fail.
            var mBytes = await mTask.ConfigureAwait(false);
            var sigBytes = await sTask.ConfigureAwait(false);

            var sig = SignatureVerifier.ParseSignatureFile(sigBytes);
            if (sig is not null && SignatureVerifier.Verify(_key, mBytes, sig))
            {
                // This is only assigned here, after verification, so it holds only verified bytes.
                LastRawManifest = mBytes;
                return Manifest.Parse(mBytes, _o.RequireHttps);
            }
            if (attempt >= 1)
                throw new LauncherException(LauncherErrorCode.SignatureInvalid,
                    sig is null ? "imza dosyası bozuk" : "imza tutmuyor");
        }
    }

    public static Manifest VerifyAndParse(
        byte[] manifestBytes, byte[] sigFileBytes, byte[] publicKey, bool requireHttps)
    {
        var sig = SignatureVerifier.ParseSignatureFile(sigFileBytes);
        if (sig is null || !SignatureVerifier.Verify(publicKey, manifestBytes, sig))
            throw new LauncherException(LauncherErrorCode.SignatureInvalid);
        return Manifest.Parse(manifestBytes, requireHttps);
    }
}
