namespace SollaVan.Core;

/// <summary>Oyun klasörünü manifestle karşılaştırır: eksik, boyutu/hash'i tutmayan, okunamayan dosyalar ve yabancı dosyalar.</summary>
internal static class Scanner
{
    public static async Task<VerifyResult> ScanAsync(string root, Manifest m, HashCache cache, bool full,
        LauncherOptions o, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        var states = new FileState[m.Files.Count];
        var hashes = new string[m.Files.Count];
        var tracker = new ProgressTracker(progress, LauncherPhase.Scanning, m.TotalSize, m.Files.Count);
        tracker.Report(force: true);

        await Parallel.ForEachAsync(Enumerable.Range(0, m.Files.Count),
            new ParallelOptions { MaxDegreeOfParallelism = o.ResolvedHashParallelism, CancellationToken = ct },
            async (i, token) =>
            {
                var f = m.Files[i];
                (states[i], hashes[i]) = await CheckOneAsync(root, f, cache, full, tracker, token).ConfigureAwait(false);
                tracker.FileDone(f.Path);
            }).ConfigureAwait(false);

        if (full) cache.LastFullVerifyUtc = DateTime.UtcNow;
        cache.Save();
        tracker.Report(force: true);

        var issues = m.Files.Select((f, i) => new VerifyIssue(f, states[i])).Where(x => x.State != FileState.Ok).ToList();
        // Varsayılan dosyaları oyuncu düzenleyebilir: yalnız varlıkları denetlenir.
        var missingDefaults = (m.Defaults ?? []).Where(d => !File.Exists(SafePath.Combine(root, d.Path))).ToList();
        var digest = FilesDigest.Compute(m.Files.Select((f, i) => (f, i)).Where(x => x.f.Critical)
            .Select(x => (x.f.Path, hashes[x.i])));
        long bytes = Downloader.RemainingBytes(root, issues.Select(x => x.File).Concat(missingDefaults));
        return new VerifyResult(m.GameVersion, issues, missingDefaults, ExtraFiles(root, m), digest, bytes);
    }

    private static async Task<(FileState, string)> CheckOneAsync(string root, ManifestFile f, HashCache cache, bool full,
        ProgressTracker tracker, CancellationToken ct)
    {
        var path = SafePath.Combine(root, f.Path);
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) { cache.Remove(f.Path); tracker.AddBytes(f.Size); return (FileState.Missing, ""); }
            if (fi.Length != f.Size) { tracker.AddBytes(f.Size); return (FileState.SizeMismatch, ""); }
            string hash;
            // Hızlı taramada boyutu ve değişiklik zamanı tutan önbellek kaydı yeniden okunmaz.
            if (!full && cache.TryGet(f.Path, out var e) && e.Size == fi.Length && e.MtimeTicks == fi.LastWriteTimeUtc.Ticks)
            {
                hash = e.Sha256;
                tracker.AddBytes(f.Size);
            }
            else
            {
                hash = await FileHasher.Sha256Async(path, n => tracker.AddBytes(n), ct).ConfigureAwait(false);
                cache.Set(f.Path, fi.Length, fi.LastWriteTimeUtc, hash);
            }
            return (hash == f.Sha256 ? FileState.Ok : FileState.HashMismatch, hash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (FileState.Unreadable, "");
        }
    }

    /// <summary>Kritik dosya barındıran kök dışı klasörlerde doğrudan duran, manifestte olmayan dosyalar.</summary>
    private static List<string> ExtraFiles(string root, Manifest m)
    {
        var known = new HashSet<string>(m.Files.Select(f => f.Path).Concat((m.Defaults ?? []).Select(d => d.Path)),
            StringComparer.OrdinalIgnoreCase);
        var dirs = m.CriticalFiles.Where(f => f.Path.Contains('/'))
            .Select(f => f.Path[..f.Path.LastIndexOf('/')]).Distinct(StringComparer.OrdinalIgnoreCase);
        var extra = new List<string>();
        foreach (var d in dirs)
        {
            var dir = SafePath.Combine(root, d);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var rel = d + "/" + Path.GetFileName(file);
                if (!known.Contains(rel)) extra.Add(rel);
            }
        }
        return extra;
    }
}

/// <summary>Yabancı dosyaları silmeden <c>_karantina/&lt;zaman&gt;/</c> altına aynı göreli yolla taşır.</summary>
internal static class Quarantine
{
    public static async Task<IReadOnlyList<string>> MoveAsync(string root, IReadOnlyList<string> extraFiles,
        TimeSpan lockedWindow, CancellationToken ct)
    {
        var stamp = LauncherInfo.QuarantineDirName + "/" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var moved = new List<string>();
        foreach (var rel in extraFiles)
        {
            ct.ThrowIfCancellationRequested();
            var src = SafePath.Combine(root, rel);
            if (!File.Exists(src)) continue;
            var dst = SafePath.Combine(root, stamp + "/" + rel);
            await FileIo.RetryAsync(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Move(src, dst, overwrite: true);
            }, lockedWindow, rel, ct).ConfigureAwait(false);
            moved.Add(rel);
        }
        return moved;
    }
}
