/*
 * Replaces the launcher's own executable with a newer build named in the manifest. Evaluate
 * compares the running version with the manifest's latest and minimum versions. UpdateAsync calls
 * DownloadVerifiedAsync, which streams to a .part file, checks its SHA-256 and renames it to
 * .new.exe beside the executable. UpdateAsync then moves the running file to .old.exe, moves the
 * new one into its place and optionally starts it. CleanupOld, run on a later start, removes what
 * these steps leave behind.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace SollaVan.Core;

/// <summary>
/// Launcher self-update.
/// Download → sha256 → rename away the running exe → rename in → start new process.
/// On the next startup the old one is deleted.
/// </summary>
public sealed class SelfUpdater
{
    private readonly HttpClient _http;
    private readonly LauncherOptions _o;

    public SelfUpdater(HttpClient http, LauncherOptions o) { _http = http; _o = o; }

    /// <summary>
    /// manifest'in launcher bloğu → güncelleme var mı + en düşük kabul edilen sürüm.
    /// </summary>
    public static LauncherUpdateInfo Evaluate(Manifest m, Version current)
    {
        current = VersionUtil.Normalize(current);
        Version? latest = null, min = null;
        if (m.Launcher is not null && VersionUtil.TryParse(m.Launcher.Version, out var l)) latest = l;
        if (VersionUtil.TryParse(m.MinLauncher, out var x)) min = x;

        // Example: current 1.2, latest 1.3 and minimum 1.2.5 give an update that is both available
        // and forced. If either manifest version fails to parse, its flag stays false.
        bool has = latest is not null && latest > current;
        bool forced = min is not null && current < min;
        return new LauncherUpdateInfo(current, latest, min, has, forced);
    }

    /// <summary>Çalışan exe'nin yolu (Environment.ProcessPath).</summary>
    public static string? CurrentExePath => Environment.ProcessPath;

    /// <summary>Önceki sürümün bıraktığı .old.exe.</summary>
    public static void CleanupOld(string? exePath = null)
    {
        exePath ??= CurrentExePath;
        if (exePath is null) return;
        // Covers a finished swap (.old.exe), an unused download (.new.exe) and an interrupted one
        // (.new.exe.part).
        foreach (var p in new[] { OldPath(exePath), NewPath(exePath), NewPath(exePath) + ".part" })
        {
            // Up to five tries, 200 ms apart, because the previous process may still hold the
            // file. The loop stops once the file is deleted or no longer exists.
            for (int i = 0; i < 5 && File.Exists(p); i++)
            {
                try { File.Delete(p); break; }
                catch { Thread.Sleep(200); }
            }
        }
    }

    internal static string OldPath(string exe) => Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileNameWithoutExtension(exe) + ".old.exe");
    internal static string NewPath(string exe) => Path.Combine(Path.GetDirectoryName(exe)!, Path.GetFileNameWithoutExtension(exe) + ".new.exe");

    /// <summary>targetExe: hangi dosya değiştirilecek ve hangisi başlatılacak (null = ProcessPath).</summary>
    public async Task UpdateAsync(Manifest m, IProgress<ProgressInfo>? progress, CancellationToken ct,
                                  bool restart = true, string? targetExe = null)
    {
        // The URL must pass UrlRules before any file is touched, and DownloadVerifiedAsync checks
        // it again.
        var l = m.Launcher ?? throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "manifestte launcher yok");
        if (!UrlRules.IsAllowed(l.Url, _o.RequireHttps)) throw new LauncherException(LauncherErrorCode.InsecureUrl, l.Url);

        var exe = targetExe ?? CurrentExePath ?? throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "exe yolu yok");
        var dest = NewPath(exe);
        var old = OldPath(exe);

        await DownloadVerifiedAsync(l.Url, l.Sha256, dest, progress, ct).ConfigureAwait(false);

        // Any .old.exe from an earlier update must be gone before the move. The executable is
        // moved aside rather than deleted, and CleanupOld removes it later.
        try { TryDelete(old); File.Move(exe, old); }
        catch (Exception e)
        {
            TryDelete(dest);   // inmiş ama kullanılmayacak .new.exe her güncellemede birikiyordu
            throw new LauncherException(e is UnauthorizedAccessException ? LauncherErrorCode.AccessDenied : LauncherErrorCode.SelfUpdateFailed, e.Message, e);
        }
        try { File.Move(dest, exe); }
        catch (Exception e)
        {
            // Moves the original back so the executable path is not left empty. A failure here is
            // ignored, and the move error is what gets reported.
            try { File.Move(old, exe); } catch { }   // geri al — aksi hâlde exe yok
            throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, e.Message, e);
        }

        if (restart)
        {
            try
            {
                // The new process gets --updated. It is not waited for, and its handle is released
                // at once.
                var psi = new ProcessStartInfo { FileName = exe, Arguments = "--updated", UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) };
                Process.Start(psi)?.Dispose();
            }
            catch (Exception e)
            {
                throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "yeniden başlatılamadı: " + e.Message, e);
            }
        }
    }

    /// <summary>URL'den indirir, sha256'yı doğrular ve dest'e taşır.</summary>
    public async Task DownloadVerifiedAsync(string url, string sha256, string dest, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        if (!UrlRules.IsAllowed(url, _o.RequireHttps)) throw new LauncherException(LauncherErrorCode.InsecureUrl, url);

        var part = dest + ".part";
        var tracker = new ProgressTracker(progress, LauncherPhase.SelfUpdating, 0L, 1);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, $"HTTP {(int)resp.StatusCode}");
            // Without a Content-Length header the total stays 0.
            tracker.BytesTotal = resp.Content.Headers.ContentLength ?? 0;

            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buf = new byte[64 * 1024];
                long total = 0;
                while (true)
                {
                    // Restarting the timer before each read makes StallTimeout a limit on one
                    // silent read, not on the whole download. When it fires, the cancellation does
                    // not come from ct, so it is wrapped as an update failure below.
                    cts.CancelAfter(_o.StallTimeout);
                    int n = await src.ReadAsync(buf, cts.Token).ConfigureAwait(false);
                    if (n == 0) break;
                    total += n;
                    // kötü niyetli/bozuk launcher_url (örn. Content-Length:0) sınırsız diski doldurmasın
                    if (total > 512L * 1024 * 1024)
                        throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "dosya çok büyük");
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    tracker.AddBytes(n);
                }
            }

            // The comparison ignores case, so upper- or lower-case hex in the manifest both match.
            var got = await FileHasher.Sha256Async(part, null, ct).ConfigureAwait(false);
            if (!string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "sha256 tutmuyor");

            // Only a complete file whose hash matches reaches dest, replacing any earlier file
            // there.
            File.Move(part, dest, overwrite: true);
        }
        catch (Exception e) when (e is not LauncherException && !(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            // Unexpected errors, a stall among them, are wrapped into LauncherException; launcher
            // errors and the caller's cancellation pass through unchanged in the next clause, and
            // both paths remove the partial file.
            TryDelete(part);
            throw new LauncherException(e is UnauthorizedAccessException ? LauncherErrorCode.AccessDenied : LauncherErrorCode.SelfUpdateFailed, e.Message, e);
        }
        catch { TryDelete(part); throw; }
        finally { tracker.FileDone(); tracker.Report(force: true); }
    }

    /// <summary>
    /// Best-effort delete: errors are swallowed so that cleanup never replaces the original
    /// failure.
    /// </summary>
    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
}
