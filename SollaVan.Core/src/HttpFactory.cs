/*
 * Builds the HttpClient the launcher shares and reads small response bodies into memory under a
 * size cap and a per-call time limit. Create puts proxy, connection limits and redirects into a
 * SocketsHttpHandler unless the options supply their own handler. It leaves the client timeout
 * infinite so that GetBytesAsync can bound each request with its own linked cancellation source.
 * GetBytesAsync turns bad status codes, oversized bodies, timeouts and request failures into
 * LauncherException codes.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace SollaVan.Core;

/// <summary>Launcher'ın paylaştığı HttpClient'ı kurar ve küçük dosya indirme yardımcılarını sunar.</summary>
internal static class HttpFactory
{
    public static HttpClient Create(LauncherOptions o)
    {
        // The connection limit is 8 or two above the parallel download count, whichever is larger;
        // 10 parallel downloads give 12 connections per server.
        HttpMessageHandler handler = o.HttpHandler ?? new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = WebRequest.DefaultWebProxy ?? HttpClient.DefaultProxy,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = Math.Max(8, o.MaxParallelDownloads + 2),
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        // A handler supplied by the caller is not disposed with the client; only a handler built
        // here is owned by the client.
        var http = new HttpClient(handler, disposeHandler: o.HttpHandler is null)
        {
            // Zaman aşımı her istekte ayrı bir cts ile sınırlanır.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(LauncherInfo.UserAgent);
        return http;
    }

    /// <summary>Küçük dosyayı belleğe al; <see cref="HttpRequestException"/> LauncherException olarak sarılır.</summary>
    public static async Task<byte[]> GetBytesAsync(
        HttpClient http, string url, int maxBytes, TimeSpan timeout, bool noCache, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linking to ct keeps the caller's cancellation working, while CancelAfter adds this
        // call's own time limit.
        cts.CancelAfter(timeout);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (noCache) req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var resp = await http
                .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Status 500 and above maps to ServerError; every other non-success status, including
            // 4xx, maps to NetworkError.
            if (!resp.IsSuccessStatusCode)
                throw new LauncherException(
                    resp.StatusCode >= HttpStatusCode.InternalServerError
                        ? LauncherErrorCode.ServerError
                        : LauncherErrorCode.NetworkError,
                    $"HTTP {(int)resp.StatusCode} {url}");
            // Rejects early when the declared length exceeds the cap; a missing length compares as
            // false and falls through to the streaming check.
            if (resp.Content.Headers.ContentLength > maxBytes)
                throw new LauncherException(LauncherErrorCode.ManifestInvalid, "yanıt çok büyük: " + url);
            await using var s = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            int r;
            while ((r = await s.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
            {
                ms.Write(buf, 0, r);
                // Checked after each chunk, so the cap also holds when the length header is absent
                // or understated; with maxBytes 4096, a first read of 5000 bytes already throws.
                if (ms.Length > maxBytes)
                    throw new LauncherException(LauncherErrorCode.ManifestInvalid, "yanıt çok büyük: " + url);
            }
            return ms.ToArray();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller's token is not cancelled; a
            // caller cancellation propagates unchanged as OperationCanceledException.
            throw new LauncherException(LauncherErrorCode.NetworkError, "zaman aşımı: " + url);
        }
        catch (HttpRequestException ex)
        {
            throw new LauncherException(LauncherErrorCode.NetworkError, ex.Message, ex);
        }
    }
}
