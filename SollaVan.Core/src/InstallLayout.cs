/*
 * Describes the single-download install layout, where the launcher exe sits in a root folder and
 * the game lives in its Oyun subfolder. The path helpers normalize full paths and compare them
 * case-insensitively, returning false instead of throwing on bad input. Register records the
 * launcher, game folder, root and version under a current-user registry key, and
 * RegisteredLauncher reads the launcher path back. ChooseMigrationRoot picks the folder that an
 * existing game install should become the root of.
 */
using Microsoft.Win32;

namespace SollaVan.Core;

/// <summary>Tek indirme kurulum yerleşimi.</summary>
public static class InstallLayout
{
    public const string LauncherExeName = "TelderenMT2.exe";
    public const string LegacyLauncherExeName = "SollaVan.exe";
    public const string GameSubdir = "Oyun";
    public const string RegistryKey = @"Software\TelderenMT2\Launcher";

    /// <summary>
    /// Only the file name is checked, case-insensitively, against LauncherExeName. The folder and
    /// whether the file exists do not matter.
    /// </summary>
    public static bool IsUnified(string? exePath)
    {
        return !string.IsNullOrEmpty(exePath)
               && Path.GetFileName(exePath).Equals(LauncherExeName, StringComparison.OrdinalIgnoreCase);
    }

    public static string? CurrentRoot
    {
        get
        {
            var exe = Environment.ProcessPath;
            return exe is null ? null : Path.GetDirectoryName(Path.GetFullPath(exe));
        }
    }

    public static string GameDirFor(string root) => Path.Combine(Path.GetFullPath(root), GameSubdir);

    public static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');

    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try { return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary><paramref name="inner"/> dizini <paramref name="outer"/> ile aynı veya alt dizin mi.</summary>
    public static bool IsInside(string inner, string outer)
    {
        try
        {
            // A trailing backslash is appended to both paths. That way C:\Game2 is not seen as
            // inside C:\Game, while C:\Game itself still counts as inside C:\Game.
            var i = Norm(inner) + "\\";
            var o = Norm(outer) + "\\";
            return i.StartsWith(o, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool SameVolume(string a, string b)
    {
        try
        {
            var ra = Path.GetPathRoot(Path.GetFullPath(a));
            var rb = Path.GetPathRoot(Path.GetFullPath(b));
            return string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static void Register(string launcherExe, string gameDir, Version version)
    {
        try
        {
            // Writes under HKCU, so no elevation is needed. The version is stored with three
            // components, for example 1.4.2.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey, writable: true)!;
            key.SetValue("Launcher", Path.GetFullPath(launcherExe));
            key.SetValue("GameDir", Norm(gameDir));
            key.SetValue("Root", Path.GetDirectoryName(Path.GetFullPath(launcherExe)) ?? "");
            key.SetValue("Version", version.ToString(3));
        }
        catch { /* kayıt bozuk olsa bile sessiz */ }
    }

    /// <summary>Eski oyun klasöründen taşınacak kök (varsayılan taze kurulum: %SystemDrive%\TelderenMT2).</summary>
    public static string ChooseMigrationRoot(string oldGame)
    {
        // A blank folder, or one without game files, falls back to the default install folder.
        if (!string.IsNullOrWhiteSpace(oldGame) && LayoutMigrator.HasGameFiles(oldGame))
        {
            var full = Norm(oldGame);
            if (Path.GetFileName(full).Equals(GameSubdir, StringComparison.OrdinalIgnoreCase))
            {
                var parent = Path.GetDirectoryName(full);
                // Requiring more than three characters keeps a drive root from being chosen. For
                // example, D:\Games\Oyun yields D:\Games, but D:\Oyun stays D:\Oyun because its
                // parent D:\ has length 3.
                if (parent is not null && parent.Length > 3) return parent;
            }
            return full;
        }
        return GameFolderLocator.DefaultInstallFolder;
    }

    /// <summary>Kayıtlı ve hâlâ mevcut birleşik launcher yolu; yoksa null.</summary>
    public static string? RegisteredLauncher()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            var path = key?.GetValue("Launcher") as string;
            // The stored path is returned only if its file name is the unified launcher exe and
            // the file still exists.
            return !string.IsNullOrEmpty(path) && IsUnified(path) && File.Exists(path) ? path : null;
        }
        catch { return null; }
    }
}
