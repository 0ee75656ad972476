namespace SollaVan.Core;

public sealed record LayoutResult(string GameDir, string Mode, int Moved, long BytesCopied, string? Note = null);

/// <summary>One-shot migration based on manifest-owned files. Unknown user files are never touched.</summary>
public static class LayoutMigrator
{
    static readonly string[] GeneratedTop = { "screenshot", "logs", "syserr", "mark", "GPUCache", "upload", "UserData",
        "lib", "pack", "locales", "fonts", "Microsoft.VC90.CRT",
        "metin2.cfg", "mouse.cfg", "syserr.txt", "log.txt", "errorlog.txt",
        "telderen.lt", "_karantina", ".telderen", "TelderenMT2.exe", "TelderenMT2.ico", "config.exe" };
    // These names are not tracked by the manifest (generated over the years, never listed).
    // Only root-level and known names - no *.tmp wildcard. An ordinary user file such as
    // C:\TelderenMT2\readme.tmp must not be treated as a generated game artifact (data-loss guard).

    /// <summary>Generated/critical top-level names that the launcher is allowed to manage.</summary>
    public static HashSet<string> GameTopNames(Manifest? m)
    {
        // The returned set starts from the fixed generated names and grows with the manifest's
        // top-level names. Only these names are ever moved, copied or deleted.
        var names = new HashSet<string>(GeneratedTop, StringComparer.OrdinalIgnoreCase);
        if (m != null)
        {
            // Only the first path segment is taken, so a nested file such as "pack/x.epk"
            // whitelists the whole "pack" entry.
            foreach (var f in m.Files) names.Add(f.Path.Split('/')[0]);
            foreach (var d in m.Defaults ?? []) names.Add(d.Path.Split('/')[0]);
            foreach (var d in m.Dirs ?? []) names.Add(d.Split('/')[0]);
        }
        // manifest may be unknown at this point: unknown names stay (safe)
        return names;
    }

    /// <summary>Contains a non-empty pack/ folder plus python27.dll or lib/.</summary>
    public static bool HasGameFiles(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
        try
        {
            string pack = System.IO.Path.Combine(dir, "pack");
            return Directory.Exists(pack) && Directory.EnumerateFiles(pack).Any()
                // python27.dll OR lib/ must exist; pack + dll alone is not a game tree
                && (File.Exists(System.IO.Path.Combine(dir, "python27.dll")) || Directory.Exists(System.IO.Path.Combine(dir, "lib")));
        }
        catch { return false; }
    }

    /// <summary>Move/copy the game to root/Oyun. Priority: (1) client files already in the target folder; (2) client files at root; (3) relocate the settings folder; (4) copy the detected folder with progress; (5) empty Oyun.</summary>
    public static LayoutResult Prepare(string root, string? settingsGameFolder, string? detectedFolder, Manifest? m,
        string? dataDir, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        root = InstallLayout.Norm(root);
        string gameDir = InstallLayout.GameDirFor(root);
        var names = GameTopNames(m);
        // The launcher exe and the Oyun folder itself stay at root when moving root contents into
        // root\Oyun.
        var removeNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        removeNames.Remove("TelderenMT2.exe");
        removeNames.Remove("Oyun");

        // (1) Actual client files at the target folder: leave them for repair. If a stray copy
        // also sits at root, merge the game files next to them instead of moving them aside.
        if (HasGameFiles(gameDir))
        {
            if (HasGameFiles(root))
            {
                // Root is passed as the guard root, so nothing under root that contains gameDir is
                // moved into itself.
                int mm = MoveContents(root, gameDir, root, removeNames, ct);
                return new LayoutResult(gameDir, "kok-artik", mm, 0);
            }
            return new LayoutResult(gameDir, "yerinde", 0, 0);
        }

        // (2) Stray client files at the install root (e.g. extraction straight into C:\TelderenMT2).
        if (HasGameFiles(root))
        {
            int mRoot = MoveContents(root, gameDir, root, removeNames, ct);
            // Locator caches use paths relative to the game dir; that dir just changed (root -> root\Oyun).
            if (dataDir != null) HashCache.Relocate(dataDir, root, gameDir);
            return new LayoutResult(gameDir, "kok-duz", mRoot, 0);
        }

        // (3) Migrate the old folder recorded in the settings.
        if (!string.IsNullOrWhiteSpace(settingsGameFolder) && HasGameFiles(settingsGameFolder)
            && !InstallLayout.SamePath(settingsGameFolder, gameDir) && !InstallLayout.SamePath(settingsGameFolder, root)
            && !InstallLayout.IsInside(settingsGameFolder, gameDir))
        {
            string src = InstallLayout.Norm(settingsGameFolder);
            // A same-volume move is a rename, so it needs no free-space check and no copy.
            if (InstallLayout.SameVolume(src, gameDir))
            {
                int mm = MoveContents(src, gameDir, root, GameTopNames(m), ct);
                TryDeleteEmpty(src);
                if (dataDir != null) HashCache.Relocate(dataDir, src, gameDir);
                return new LayoutResult(gameDir, "tasindi", mm, 0);
            }

            var files = GameFiles(src, root, GameTopNames(m));
            long total = files.Sum(f => f.Length);
            // A copy across volumes needs the full byte total plus a 300 MB margin. Otherwise the
            // old folder is kept in use as is.
            if (GameFolderLocator.FreeSpace(root) > total + 300L * 1024 * 1024)
            {
                long copied = CopyFiles(src, gameDir, files, progress, ct);
                if (dataDir != null) HashCache.Relocate(dataDir, src, gameDir); // keep the hash cache on cross-volume copies too
                // Move: remove the migrated files from the old folder after the copy succeeds
                // (same-volume moves already are a move). The old folder keeps everything else.
                foreach (var f in files) { try { f.Delete(); } catch { } }
                DeleteEmptyTree(src);
                return new LayoutResult(gameDir, "kopyalandi", files.Count, copied);
            }
            // The returned GameDir is the old folder here, not root\Oyun.
            return new LayoutResult(src, "eski-klasor", 0, 0, "kurulum diskinde yer yok; eski oyun klasörü kullanılıyor");
        }

        // (4) Different folder found from the launcher directory/drive scan.
        if (!string.IsNullOrWhiteSpace(detectedFolder) && HasGameFiles(detectedFolder) && !InstallLayout.IsInside(detectedFolder, root))
        {
            string src = InstallLayout.Norm(detectedFolder);
            var files = GameFiles(src, root, GameTopNames(m));
            // Copying from a detected folder demands a 3 GB margin and never deletes the source.
            // If space is short, flow falls through to an empty Oyun.
            if (GameFolderLocator.FreeSpace(root) > files.Sum(f => f.Length) + 3L * 1024 * 1024 * 1024)
                return new LayoutResult(gameDir, "zip-kopya", 0, CopyFiles(src, gameDir, files, progress, ct));
        }

        Directory.CreateDirectory(gameDir);
        return new LayoutResult(gameDir, "bos", 0, 0);
    }

    /// <summary>Move the listed top-level entries of src into dst (recursively), overwriting collisions.</summary>
    internal static int MoveContents(string src, string dst, string root, HashSet<string> names, CancellationToken ct)
    {
        Directory.CreateDirectory(dst);
        int n = 0;
        // The entries are snapshotted with ToList because moving them changes the directory being
        // enumerated.
        foreach (var e in new DirectoryInfo(src).EnumerateFileSystemInfos().ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (!names.Contains(e.Name)) continue;
            string sp = InstallLayout.Norm(e.FullName);
            // An entry is skipped if it is the destination, contains the destination, or contains
            // root, so a folder is never moved into its own subtree.
            if (!InstallLayout.SamePath(sp, dst) && !InstallLayout.IsInside(dst, sp) && !InstallLayout.IsInside(root, sp))
                n += MoveOne(e, System.IO.Path.Combine(dst, e.Name), ct);
        }
        return n;
    }

    static int MoveOne(FileSystemInfo e, string target, CancellationToken ct)
    {
        // IO and access errors are retried up to 10 times, 300 ms apart, so brief locks can clear;
        // the 11th failure propagates. A merge into an existing folder is not retried again, since
        // each of its entries has already used its own retries.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (e is DirectoryInfo di)
                {
                    // When the target folder already exists, the two are merged entry by entry,
                    // with collisions overwritten.
                    if (!Directory.Exists(target)) { di.MoveTo(target); return 1; }
                    int c = 0;
                    foreach (var s in di.EnumerateFileSystemInfos().ToList())
                        c += MoveOne(s, System.IO.Path.Combine(target, s.Name), ct);
                    // Only an empty source folder is removed; anything that failed to move stays
                    // in place.
                    TryDeleteEmpty(di.FullName);
                    return c;
                }
                // The read-only flag is cleared first so an overwrite does not fail on a read-only
                // target.
                FileIo.ClearReadOnly(target);
                File.Move(e.FullName, target, true); // same volume: atomic rename
                return 1;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 10 && !(e is DirectoryInfo && Directory.Exists(target)))
            {
                ct.ThrowIfCancellationRequested();
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>Whitelisted files from src to copy into dst.</summary>
    static List<FileInfo> GameFiles(string src, string root, HashSet<string> names)
    {
        var list = new List<FileInfo>();
        foreach (var e in new DirectoryInfo(src).EnumerateFileSystemInfos())
        {
            // Entries inside root are excluded so the copy never reads its own destination.
            if (!names.Contains(e.Name) || InstallLayout.IsInside(root, e.FullName)) continue;
            if (e is FileInfo f) list.Add(f);
            else if (e is DirectoryInfo d) list.AddRange(d.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }));
        }
        return list;
    }

    /// <summary>Copy files (skipping size+mtime matches) and report progress. Returns total bytes.</summary>
    internal static long CopyFiles(string src, string dst, List<FileInfo> files, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        long total = files.Sum(f => f.Length), done = 0;
        var tracker = new ProgressTracker(progress, LauncherPhase.Quarantining, total, files.Count);
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            string rel = System.IO.Path.GetRelativePath(src, f.FullName);
            string target = System.IO.Path.Combine(dst, rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            var ti = new FileInfo(target);
            // Reuse a target whose size and mtime already match.
            if (!(ti.Exists && ti.Length == f.Length && ti.LastWriteTimeUtc == f.LastWriteTimeUtc))
            {
                FileIo.ClearReadOnly(target);
                File.Copy(f.FullName, target, true);
                File.SetLastWriteTimeUtc(target, f.LastWriteTimeUtc);
            }
            // Skipped files still count toward the returned total, so it equals the sum of the
            // source sizes, not the bytes actually written.
            done += f.Length;
            tracker.AddBytes(f.Length);
            tracker.FileDone(rel);
        }
        tracker.Report(force: true);
        return done;
    }

    static void TryDeleteEmpty(string d)
    {
        try { if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
        catch { }
    }

    static void DeleteEmptyTree(string d)
    {
        try
        {
            // Children are processed first, so parent folders emptied by removing their subfolders
            // are removed too.
            foreach (var sub in Directory.EnumerateDirectories(d)) DeleteEmptyTree(sub);
            TryDeleteEmpty(d);
        }
        catch { }
    }
}
