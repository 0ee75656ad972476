/*
 * Finds, checks and measures the game installation folder. Detect builds an ordered list of
 * candidate folders and returns the full path of the first one that LooksLikeGame accepts. The
 * candidates are the saved setting, the launcher's own folder and its parent, the default folder,
 * and guesses on fixed drives and in user folders. Validate rejects drive roots and Windows system
 * folders and proves the folder is writable, reporting failures as LauncherException. FreeSpace
 * reports the available bytes on the folder's volume.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SollaVan.Core;

public static class GameFolderLocator
{
    // Sistem sürücüsü kökü + TelderenMT2
    public static string DefaultInstallFolder =>
        Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "TelderenMT2");

    /// <summary>
    /// A folder counts as an install if it holds the given exe, the alternative client exe, or a
    /// non-empty pack subfolder. A null, blank or missing folder returns false.
    /// </summary>
    public static bool LooksLikeGame(string folder, string exeName = "TelderenMT2.exe")
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
        return File.Exists(Path.Combine(folder, exeName))
            || File.Exists(Path.Combine(folder, "Metin2Release.exe"))
            || (Directory.Exists(Path.Combine(folder, "pack")) && Directory.EnumerateFiles(Path.Combine(folder, "pack")).Any());
    }

    /// <summary>
    /// The order of the candidate list is the priority, because the first match wins; a saved
    /// setting therefore beats any guess. Candidates may be null or repeated. LooksLikeGame rejects
    /// null ones, and a repeat only costs another check.
    /// </summary>
    public static string? Detect(LauncherSettings? settings = null)
    {
        var candidates = new List<string?>();

        candidates.Add(settings?.GameFolder);
        var self = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory);
        candidates.Add(self);
        if (self is not null) candidates.Add(Path.GetDirectoryName(self)); // launcher ayrı klasörde de olabilir
        candidates.Add(DefaultInstallFolder);

        foreach (var drv in SafeDrives())
        {
            candidates.Add(Path.Combine(drv, "TelderenMT2"));
            candidates.Add(Path.Combine(drv, "TelderenMT2-PC"));
            candidates.Add(Path.Combine(drv, "Oyunlar", "TelderenMT2"));
            candidates.Add(Path.Combine(drv, "Games", "TelderenMT2"));
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        candidates.Add(Path.Combine(desktop, "TelderenMT2-PC"));
        candidates.Add(Path.Combine(desktop, "TelderenMT2"));
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        candidates.Add(Path.Combine(downloads, "TelderenMT2-PC"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TelderenMT2"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TelderenMT2"));

        foreach (var c in candidates)
        {
            // Exceptions from a malformed path or an inaccessible folder are swallowed, so one
            // broken candidate does not stop the search.
            try { if (LooksLikeGame(c!, "TelderenMT2.exe")) return Path.GetFullPath(c!); }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Yields the root paths of fixed drives that report ready. If the drive list cannot be read,
    /// nothing is yielded, and a drive whose properties throw is skipped.
    /// </summary>
    private static IEnumerable<string> SafeDrives()
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); } catch { yield break; }
        foreach (var d in drives)
        {
            bool ok;
            try { ok = d.DriveType == DriveType.Fixed && d.IsReady; } catch { ok = false; }
            if (ok) yield return d.RootDirectory.FullName;
        }
    }

    // Seçilen veya tespit edilen klasöre yazılabilir mi + sürücü kökü değil / Windows içi değil.
    public static void Validate(string folder)
    {
        string full;
        try { full = Path.GetFullPath(folder); }
        catch (Exception ex) { throw new LauncherException(LauncherErrorCode.GameFolderInvalid, ex.Message, ex); }

        var root = Path.GetPathRoot(full);
        // Both sides are trimmed of backslashes before comparing. For example, a full path of D:\
        // and its root D:\ both become D:, so the folder is rejected, while D:\Games stays
        // different from D:.
        if (string.Equals(full.TrimEnd('\\'), root?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new LauncherException(LauncherErrorCode.GameFolderInvalid, "sürücü kökü seçilemez");
        foreach (var sp in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System })
        {
            var bad = Environment.GetFolderPath(sp);
            if (!string.IsNullOrEmpty(bad) && full.StartsWith(bad, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException(LauncherErrorCode.GameFolderInvalid, "Windows klasörü");
        }

        try
        {
            Directory.CreateDirectory(full);
            // The directory is created first so a folder that does not exist yet can still be
            // validated. Writing and then deleting the probe proves write access, and the process
            // id in the probe name keeps two launcher processes from using the same probe file.
            var probe = Path.Combine(full, ".telderen-yazma-testi-" + Environment.ProcessId);
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only access and I/O errors become GameFolderNotWritable; any other exception
            // propagates unchanged.
            throw new LauncherException(LauncherErrorCode.GameFolderNotWritable, ex.Message, ex);
        }
    }

    // Boş alan. Okunamazsa long.MaxValue döner (kontrol atlanır).
    public static long FreeSpace(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            // A path with no root returns long.MaxValue, the same as a failing drive query.
            if (string.IsNullOrEmpty(root)) return long.MaxValue;
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return long.MaxValue; }
    }
}
