/*
 * Declares the engine contract the main window uses and the records it gets back. Progress reports
 * carry a phase with byte and file counters, checks yield a summary that may say the launcher is
 * shutting down, and launches and theme lookups yield small result records.
 */
namespace SollaVan.App.Engine
{
    /// <summary>Fazlar İngilizce tanımlanır; ekran metni dile göre UI'de üretilir.</summary>
    public enum EnginePhase { Connecting, Verifying, Applying, Downloading, SelfUpdate, LoggingIn, Launching, Migrating, Idle }

    /// <summary>
    /// Byte totals are zero when a phase has no size, as in the reports that start migration.
    /// </summary>
    public sealed record EngineProgress(
        EnginePhase Phase,
        long DoneBytes,
        long TotalBytes,
        double BytesPerSecond = 0,
        int FilesDone = 0,
        int FilesTotal = 0,
        string? CurrentFile = null);
}

namespace SollaVan.App.Engine
{
    /// <summary>Ana pencerenin kullandığı motor; program bunu <see cref="CoreEngineAdapter"/> ile çekirdeğe bağlar.</summary>
    public interface ILauncherEngine : System.IDisposable
    {
        event System.Action<EngineProgress>? Progress;
        event System.Action? GameExited;
        bool ManagedFolder { get; }
        string InstallFolder { get; }
        string GameDirectory { get; set; }
        string? DetectGameDirectory();
        bool IsGameFolder(string dir);
        System.Threading.Tasks.Task<CheckResult> CheckAsync(bool full, System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task UpdateAsync(System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task<LaunchResult> LaunchAsync(System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task<Core.RegisterResult> RegisterAsync(Core.RegisterRequest r, string lang, System.Threading.CancellationToken ct);
        System.Threading.Tasks.Task<ThemeChoice?> GetThemeAsync(string cacheRoot, System.Threading.CancellationToken ct);
    }

    /// <summary>Denetim özeti. SelfUpdating: launcher kendini güncellemek/taşımak için kapanıyor.</summary>
    public sealed record CheckResult(bool Ok, int OutdatedFiles, long BytesToDownload, string? GameVersion, bool SelfUpdating, string? Error = null);

    /// <summary>
    /// The adapter sets Error only when Ok is false.
    /// </summary>
    public sealed record LaunchResult(bool Ok, string? Error = null);

    /// <summary>Sunucunun seçtiği tema; Folder/Sha256 null ise gömülü tema.</summary>
    public sealed record ThemeChoice(int Theme, string? Folder, string? Sha256);
}
