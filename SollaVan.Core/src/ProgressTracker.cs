/*
 * Carries progress and status data to the UI and computes it from concurrent download work. Worker
 * threads call AddBytes, FileDone and SetCurrent, which update counters atomically and then call
 * Report. Report sends at most one update per 100 ms unless forced and records a (time, bytes)
 * sample. It takes speed from the oldest sample kept in a 5 s window and ETA from the bytes still
 * remaining. The resulting ProgressInfo goes to the sink outside the lock.
 */
using System.Diagnostics;

namespace SollaVan.Core;

public sealed record ProgressInfo
{
    public LauncherPhase Phase { get; init; }
    public string? CurrentFile { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public double BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }

    /// <summary>
    /// Byte progress takes precedence; file counts are used only when no byte total is known, and
    /// the result is 0 when neither is set. For example, 3 of 4 files with no byte total gives 75.
    /// </summary>
    public double Percent =>
        BytesTotal > 0 ? Math.Clamp(100.0 * BytesDone / BytesTotal, 0, 100)
        : FilesTotal > 0 ? Math.Clamp(100.0 * FilesDone / FilesTotal, 0, 100)
        : 0;

    public string PhaseText(string lang) => Messages.Phase(Phase, lang);
}

public sealed class StatusEventArgs : EventArgs
{
    public LauncherPhase Phase { get; }
    public string TextTr { get; }
    public string TextEn { get; }
    public StatusEventArgs(LauncherPhase phase, string tr, string en) { Phase = phase; TextTr = tr; TextEn = en; }
    public string Text(string lang) => string.Equals(lang, "tr", StringComparison.OrdinalIgnoreCase) ? TextTr : TextEn;
}

public sealed class LauncherErrorEventArgs : EventArgs
{
    public LauncherException Error { get; }
    public LauncherErrorEventArgs(LauncherException error) => Error = error;
    public string Text(string lang) => Error.GetUserMessage(lang);
}

/// <summary>100ms kısma + 5sn kayan pencereyle hız ve ETA hesaplayıp ilerlemeyi bildirir.</summary>
internal sealed class ProgressTracker
{
    private static readonly long Window = TimeSpan.FromSeconds(5).Ticks;
    private static readonly long Throttle = TimeSpan.FromMilliseconds(100).Ticks;

    private readonly object _lock = new();
    private readonly Queue<(long T, long B)> _samples = new();
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly IProgress<ProgressInfo>? _sink;
    private readonly LauncherPhase _phase;

    private long _bytesDone;
    private int _filesDone;
    private volatile string? _current;
    /// <summary>
    /// Starting at half of long.MinValue lets the first Report pass the throttle check without the
    /// subtraction overflowing.
    /// </summary>
    private long _lastReportTicks = long.MinValue / 2;

    public long BytesTotal { get; set; }
    public int FilesTotal { get; set; }
    public long BytesDone => Interlocked.Read(ref _bytesDone);
    public int FilesDone => Volatile.Read(ref _filesDone);

    public ProgressTracker(IProgress<ProgressInfo>? sink, LauncherPhase phase, long bytesTotal, int filesTotal)
    {
        _sink = sink; _phase = phase; BytesTotal = bytesTotal; FilesTotal = filesTotal;
    }

    public void AddBytes(long n, string? file = null)
    {
        Interlocked.Add(ref _bytesDone, n);
        if (file is not null) _current = file;
        Report(false);
    }

    public void FileDone(string? file = null)
    {
        Interlocked.Increment(ref _filesDone);
        if (file is not null) _current = file;
        Report(false);
    }

    public void SetCurrent(string file) { _current = file; Report(false); }

    public void Report(bool force)
    {
        if (_sink is null) return;
        var now = _sw.Elapsed.Ticks;
        double speed;
        long done;
        lock (_lock)
        {
            // The throttle is checked and updated under the lock, so callers arriving within 100
            // ms of each other produce a single report.
            if (!force && now - _lastReportTicks < Throttle) return;
            _lastReportTicks = now;
            done = BytesDone;
            _samples.Enqueue((now, done));
            while (_samples.Count > 2 && now - _samples.Peek().T > Window) _samples.Dequeue();
            var s = _samples.Peek();
            var dt = (now - s.T) / 10_000_000.0;
            // Speed needs more than 0.2 s between samples; on the first report the only sample is
            // the current one, so speed is 0. E.g. 0 bytes at t=0 and 4 MB at t=2 s give 2 MB/s.
            speed = dt > 0.2 ? Math.Max(0, (done - s.B) / dt) : 0;
        }
        // ETA is zero once the total is reached, and null while speed is at most 1 byte/s or the
        // total is unknown; with 10 MB total, 4 MB done and 2 MB/s it is 3 s.
        TimeSpan? eta = BytesTotal > 0 && done >= BytesTotal
            ? TimeSpan.Zero
            : speed > 1 && BytesTotal > done
                ? TimeSpan.FromSeconds((BytesTotal - done) / speed)
                : null;
        _sink.Report(new ProgressInfo
        {
            Phase = _phase, CurrentFile = _current,
            FilesDone = FilesDone, FilesTotal = FilesTotal,
            BytesDone = done, BytesTotal = BytesTotal,
            BytesPerSecond = speed, Eta = eta,
        });
    }
}
