/*
 * Computes lowercase hex SHA-256 digests, either by streaming a file through a pooled 1 MiB buffer
 * with optional progress callbacks, or in a single call over a byte array.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace SollaVan.Core;

public static class FileHasher
{
    private const int BufferSize = 1 << 20;

    public static async Task<string> Sha256Async(string path, Action<long>? onBytes, CancellationToken ct)
    {
        using var ih = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            await using var fs = FileIo.OpenRead(path);
            int n;
            // The rented array may be longer than requested, so each read is capped at BufferSize.
            // onBytes receives each chunk's length, not a running total.
            while ((n = await fs.ReadAsync(buf.AsMemory(0, BufferSize), ct).ConfigureAwait(false)) > 0)
            {
                ih.AppendData(buf, 0, n);
                onBytes?.Invoke(n);
            }
            return Convert.ToHexString(ih.GetHashAndReset()).ToLowerInvariant();
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
