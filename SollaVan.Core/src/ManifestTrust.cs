/*
 * Supplies and checks the ed25519 key and signatures used to trust a downloaded manifest.
 * TrustedKeys reads the public key once from an embedded resource and passes it through
 * PublicKeyParser. The parser accepts hex, Base64 or DER-wrapped text and reduces it to 32 raw
 * bytes. SignatureVerifier then checks a 64-byte signature over the manifest's raw bytes with
 * BouncyCastle. LaunchTicket only computes its own expiry.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace SollaVan.Core;

/// <summary>
/// Gömülü ed25519 manifest açık anahtarı (PROTOCOL.md §5.1).
/// </summary>
public static class TrustedKeys
{
    /// <summary>
    /// Lazy with default settings resolves once across threads. If Resolve throws, that exception
    /// is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<(byte[] Key, string Source)> Resolved = new(Resolve);

    /// <summary>
    /// Cloned so callers cannot change the cached key bytes.
    /// </summary>
    public static byte[] ManifestPublicKey => (byte[])Resolved.Value.Key.Clone();

    /// <summary>Anahtarın geldiği kaynak.</summary>
    public static string Source => Resolved.Value.Source;

    /// <summary>Geliştirici test anahtarı etkin mi.</summary>
    public static bool IsDevKey => Source == "dev-test";

    public const string DevPublicKeyBase64 = "l6DbGAIU0lr4189ywM2GuhwaxgHhdeQ/j0m+otReF8U=";

    private static (byte[] Key, string Source) Resolve()
    {
        using var stream = typeof(TrustedKeys).Assembly.GetManifestResourceStream("SollaVan.launcher_pub.txt");
        if (stream is not null)
        {
            using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
            return (PublicKeyParser.Parse(sr.ReadToEnd()), "embedded");
        }
        throw new InvalidOperationException("Gömülü manifest açık anahtarı yok (Release).");
    }
}

/// <summary>launcher_pub.txt formatını parse eder (PROTOCOL.md §5.1).</summary>
public static class PublicKeyParser
{
    public static byte[] Parse(string text)
    {
        // Drops blank lines, dashed PEM-style lines and # comment lines, then joins the rest into
        // one string.
        var s = string.Concat(text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("-----") && !l.StartsWith('#')));
        s = s.Replace(" ", "");
        if (s.StartsWith("ed25519:", StringComparison.OrdinalIgnoreCase)) s = s[8..];

        if (Hex.IsHex(s, 64)) return Convert.FromHexString(s);

        byte[] raw;
        try { raw = Convert.FromBase64String(s); } catch (FormatException) { throw new FormatException($"Açık anahtar biçimi tanınmadı."); }
        if (raw.Length == 32) return raw;
        // 44 bytes is the 12-byte SPKI header plus the 32 key bytes, and only the key part is
        // returned.
        if (raw.Length == 44 && raw.AsSpan(0, 12).SequenceEqual(SpkiPrefix)) return raw[12..];
        throw new FormatException($"Açık anahtar 32 bayt değil ({raw.Length}).");
    }

    /// <summary>DER: 30 2A 30 05 06 03 2B 65 70 03 21 00 — ed25519 SPKI öneki.</summary>
    private static readonly byte[] SpkiPrefix = [0x30, 0x2A, 0x30, 0x05, 0x06, 0x03, 0x2B, 0x65, 0x70, 0x03, 0x21, 0x00];
}

/// <summary>manifest.sig doğrulaması (PROTOCOL.md §5.1). Manifest'in *ham bayt*ları imzalanır.</summary>
public static class SignatureVerifier
{
    public static bool Verify(byte[] publicKey, ReadOnlySpan<byte> data, byte[] signature)
    {
        // Wrong key or signature sizes return false instead of throwing, and so does any library
        // exception below.
        if (publicKey is null || publicKey.Length != 32 || signature is null || signature.Length != 64) return false;
        try
        {
            var msg = data.ToArray(); // BC overload'u ReadOnlySpan almıyor
            return Ed25519.Verify(signature, 0, publicKey, 0, msg, 0, msg.Length);
        }
        catch { return false; }
    }

    /// <summary>manifest.sig içeriğini 64 ham bayta çevirir: 128 karakter hex veya Base64.</summary>
    public static byte[]? ParseSignatureFile(ReadOnlySpan<byte> sigFile)
    {
        var text = System.Text.Encoding.ASCII.GetString(sigFile).Trim();
        // 64 signature bytes are 128 hex digits. Base64 input must also decode to exactly 64
        // bytes, otherwise null is returned.
        if (Hex.IsHex(text, 128)) return Convert.FromHexString(text);
        try { var raw = Convert.FromBase64String(text); return raw.Length == 64 ? raw : null; }
        catch (FormatException) { return null; }
    }
}

/// <summary>
/// Oyuna verilen kısa ömürlü giriş biletinin şeması (PROTOCOL.md §6.7).
/// </summary>
public sealed record LaunchTicket(string Ticket, int ExpiresInSeconds, DateTime IssuedUtc)
{
    /// <summary>
    /// Expires 5 seconds early, but never sooner than 5 seconds after issue: 60 gives 55 s, and 8
    /// gives max(5, 3) = 5 s.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > IssuedUtc.AddSeconds(Math.Max(5, ExpiresInSeconds - 5));
}
