namespace SollaVan.App.Engine
{
    /// <summary>Fazlar İngilizce tanımlanır; ekran metni dile göre UI'de üretilir.</summary>
    public enum EnginePhase { Connecting, Verifying, Applying, Downloading, SelfUpdate, LoggingIn, Launching, Migrating, Idle }

    /// <summary>
    /// Byte totals may be zero when the size is unknown, as in the Migrating start report.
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
