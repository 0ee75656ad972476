/*
 * Downloads the manifest files a caller selects into part files under the work folder's tmp
 * directory, resuming from bytes already on disk, then checks each part's SHA-256 and moves it
 * onto its final path. DownloadAsync credits existing parts to one shared ProgressTracker and runs
 * several files at once. For each file it calls DownloadOneAsync, which handles retries and hash
 * checks and calls FetchAsync for the HTTP transfer. Every step that creates, discards or grows a
 * part adjusts the tracker, so its byte count keeps matching what the parts hold.
 */
using System.Buffers;

namespace SollaVan.Core;

internal sealed class Downloader
{
    private readonly HttpClient _http;
    private readonly LauncherOptions _o;
    public Downloader(HttpClient http, LauncherOptions o) { _http = http; _o = o; }

    public static string TempDir(string root) => Path.Combine(root, LauncherInfo.WorkDirName, "tmp");
    /// <summary>
    /// The name joins the expected content hash with the first 12 characters of a hash of the
    /// lowercased path. Two entries with equal content but different paths get separate parts,
    /// while paths that differ only in letter case share one.
    /// </summary>
    public static string PartPath(string root, ManifestFile f)
        => Path.Combine(TempDir(root), f.Sha256 + "-" + FileHasher.Sha256(System.Text.Encoding.UTF8.GetBytes(f.Path.ToLowerInvariant()))[..12] + ".part");

    /// <summary>Kuyrukta kaç bayt kaldı (doğrulama dahil değil).</summary>
    public static long RemainingBytes(string root, IEnumerable<ManifestFile> files)
    {
        long rem = 0;
        foreach (var f in files)
        {
            try
            {
                var fi = new FileInfo(PartPath(root, f));
                // A part longer than the expected size counts as holding nothing. For example, a
                // 1000-byte file with a 400-byte part adds 600, and with a 1200-byte part it adds
                // 1000.
                long have = fi.Exists && fi.Length <= f.Size ? fi.Length : 0;
                rem += f.Size - have;
            }
            catch { rem += f.Size; }
        }
        return rem;
    }

    public async Task DownloadAsync(string root, Manifest m, IReadOnlyList<ManifestFile> files,
        Action<ManifestFile, string>? onFileDone, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        if (files.Count == 0) return;
        Directory.CreateDirectory(TempDir(root));

        // Bytes in usable parts are credited before any transfer, using the same size rule as
        // RemainingBytes, so a resumed download starts its progress where it left off.
        long already = 0;
        foreach (var f in files)
            try { var fi = new FileInfo(PartPath(root, f)); if (fi.Exists && fi.Length <= f.Size) already += fi.Length; }
            catch { }

        var totalBytes = files.Sum(f => f.Size);
        var tracker = new ProgressTracker(progress, LauncherPhase.Downloading, totalBytes, files.Count);
        tracker.AddBytes(already);
        tracker.Report(force: true);

        // Kritik önce (ikili indirilsin, gerisi sonra), sonra küçük olanlar (hızlı ilerleme göstergesi)
        var ordered = files.OrderByDescending(f => f.Critical).ThenBy(f => f.Size).ToList();

        // For the parallel limit, a setting of 0 runs one file at a time and 40 runs 16. When one
        // file fails, Parallel.ForEachAsync cancels the remaining iterations and rethrows.
        await Parallel.ForEachAsync(ordered,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(_o.MaxParallelDownloads, 1, 16), CancellationToken = ct },
            async (f, token) =>
            {
                var dest = SafePath.Combine(root, f.Path);
                // DownloadOneAsync returns only once the part's hash matches, so a destination is
                // overwritten only by verified content; the callback and FileDone run after the
                // move.
                await DownloadOneAsync(root, m, f, tracker, token).ConfigureAwait(false);
                // tamamlanan parça yerine atomik yaz (kilitliyse serbest bırakılmayı bekle)
                await FileIo.ReplaceAsync(PartPath(root, f), dest, _o.LockedFileRetryWindow, f.Path, token).ConfigureAwait(false);
                onFileDone?.Invoke(f, dest);
                tracker.FileDone(f.Path);
            }).ConfigureAwait(false);

        tracker.Report(true);
    }

    private async Task DownloadOneAsync(string root, Manifest m, ManifestFile f, ProgressTracker tracker, CancellationToken ct)
    {
        var part = PartPath(root, f);
        var url = m.FileUrl(f);
        Exception? last = null;
        int hashFailures = 0;

        for (int attempt = 0; attempt < Math.Max(1, _o.MaxDownloadAttempts); attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 0) await Task.Delay(Backoff(attempt, last), ct).ConfigureAwait(false);
            // Cancellation of the caller's token and disk-full errors end the loop at once. A
            // permanent HTTP error stops the loop after attempt index 2 fails. Other listed errors
            // are recorded and retried, including HttpClient timeouts that surface as
            // OperationCanceledException while ct is not cancelled.
            try
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // An oversized part cannot be resumed; its bytes were never credited up front, so
                // it is only deleted.
                if (have > f.Size) { File.Delete(part); have = 0; }
                // An empty file needs no request, and writing an empty part sends it through the
                // same hash check. A part that is already full length skips the fetch and is only
                // hashed.
                if (f.Size == 0)
                {
                    await File.WriteAllBytesAsync(part, Array.Empty<byte>(), ct).ConfigureAwait(false);
                }
                else if (have < f.Size)
                    await FetchAsync(url, part, have, f, tracker, ct).ConfigureAwait(false);

                var hash = await FileHasher.Sha256Async(part, null, ct).ConfigureAwait(false);
                if (hash == f.Sha256) return;
                hashFailures++;
                // bozuk: temiz sayacı sayma, dosyayı sil, baştan
                tracker.AddBytes(-new FileInfo(part).Length);
                File.Delete(part);
                last = new LauncherException(LauncherErrorCode.HashMismatch, $"sha256 {hash} != {f.Sha256}", filePath: f.Path);
                if (hashFailures >= 3) throw last;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (LauncherException ex) when (ex.Code == LauncherErrorCode.DiskFull || (ex.Code == LauncherErrorCode.HashMismatch && hashFailures >= 3)) { throw; }
            catch (PermanentHttpError ph) { last = ph; if (attempt >= 2) break; }
            catch (IOException io) when (FileIo.IsDiskFull(io)) { throw new LauncherException(LauncherErrorCode.DiskFull, io.Message, io, filePath: f.Path); }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or LauncherException or UnauthorizedAccessException or TransientHttpError or TimeoutException)
            { last = ex; }
        }
        // A recorded LauncherException keeps its own code unless that code is NetworkError.
        // Anything else is wrapped as DownloadFailed, with the last error as the inner exception.
        if (last is LauncherException le && le.Code != LauncherErrorCode.NetworkError) throw le;
        throw new LauncherException(LauncherErrorCode.DownloadFailed, last?.Message, last, filePath: f.Path);
    }

    /// <summary>Yeniden denemeler artan tıkanmayı aşsın diye giderek artan + küçük jitter.</summary>
    private TimeSpan Backoff(int attempt, Exception? last)
    {
        // A server's Retry-After hint under 60 seconds is used as given.
        if (last is TransientHttpError { RetryAfter: { } ra } && ra < TimeSpan.FromSeconds(60)) return ra;
        // Otherwise the delay doubles with each attempt, is scaled by a factor from 0.85 to 1.15,
        // and is capped at 30 s. With a 1 s base, attempt 3 gives 4 s, which becomes 3.4 to 4.6 s.
        double ms = _o.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        double jitter = (Random.Shared.NextDouble() * 0.3) + 0.85;
        return TimeSpan.FromMilliseconds(Math.Min(30_000, ms * jitter));
    }

    private sealed class PermanentHttpError(string m) : Exception(m);
    private sealed class TransientHttpError(string m, TimeSpan? ra) : Exception(m) { public TimeSpan? RetryAfter { get; } = ra; }

    private async Task FetchAsync(string url, string part, long have, ManifestFile f, ProgressTracker tracker, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) req.Headers.Range = new(have, null);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_o.StallTimeout); // başlıklar için üst sınır (akış boyunca sıfırlanır)
        HttpResponseMessage res;
        // If the linked source fires while the caller's token is not cancelled, the wait counts as
        // a stall and becomes a TimeoutException, which DownloadOneAsync retries.
        try { res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"yanıt gelmedi: {url}"); }
        using (res)
        {
            var code = (int)res.StatusCode;
            // A 416 answer means the stored offset can't be served, so the part is uncredited and
            // deleted. The IOException then sends DownloadOneAsync into a fresh attempt from zero.
            if (res.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) // dosya değişmiş/bozuk → baştan
            { tracker.AddBytes(-have); File.Delete(part); throw new IOException("416, baştan indirilecek"); }
            if (code is 401 or 403 or 404 or 410) throw new PermanentHttpError($"HTTP {code} {url}");
            if (code == 429 || code >= 500) throw new TransientHttpError($"HTTP {code}", res.Headers.RetryAfter?.Delta);
            if (!res.IsSuccessStatusCode) throw new TransientHttpError($"HTTP {code}", null);

            // CDN aralık isteğini yok saydıysa (200) parçaya ekleme yapmıyoruz — Create
            // dosyayı sıfırlar, eski üzerine yazmadan önce sayacı geri çek.
            bool resume = false;
            // The part is appended to only when the server answers 206 with a range starting
            // exactly at the part length. A 200 answer, or a range starting elsewhere, rewrites
            // the part from zero.
            if (have > 0 && res.StatusCode == System.Net.HttpStatusCode.PartialContent
                && res.Content.Headers.ContentRange is { From: var from } && from == have)
                resume = true;
            if (have > 0 && !resume) { tracker.AddBytes(-have); have = 0; }

            await using var net = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var fs = new FileStream(part, new FileStreamOptions
            {
                Mode = resume ? FileMode.Append : FileMode.Create,
                Access = FileAccess.Write, Share = FileShare.Read,
                Options = FileOptions.Asynchronous, BufferSize = 0,
                PreallocationSize = resume ? 0 : f.Size,
            });

            var buf = ArrayPool<byte>.Shared.Rent(256 * 1024);
            try
            {
                long wrote = have;
                while (true)
                {
                    // Each read re-arms the stall timer, so only a single read that waits longer
                    // than StallTimeout aborts, not a long but steady download.
                    cts.CancelAfter(_o.StallTimeout);
                    int n;
                    try { n = await net.ReadAsync(buf.AsMemory(0, 256 * 1024), cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException($"indirme durdu: {url}"); }
                    if (n == 0) break;
                    // For example, with a 1000-byte file and 900 bytes already written, a 200-byte
                    // chunk is refused before it is written.
                    if (wrote + n > f.Size) throw new IOException("sunucu beklenenden fazla veri gönderdi");
                    await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    wrote += n;
                    tracker.AddBytes(n, f.Path);
                }
                await fs.FlushAsync(ct).ConfigureAwait(false);
                // A stream that ends early leaves its bytes in the part, so the next attempt
                // resumes from there.
                if (wrote < f.Size) throw new IOException($"bağlantı erken kapandı ({wrote}/{f.Size})");
            }
            catch (IOException io) when (FileIo.IsDiskFull(io)) { throw new LauncherException(LauncherErrorCode.DiskFull, io.Message, io, filePath: f.Path); }
            finally { ArrayPool<byte>.Shared.Return(buf); }
        }
    }
}
