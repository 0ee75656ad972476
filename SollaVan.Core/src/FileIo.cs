/*
 * Wraps file-system calls and sorts their failures by the Win32 error code held in the low 16 bits
 * of HResult. Lock and access errors are retried with growing waits until a deadline passes. Files
 * are put in place by moving a finished temporary file over the target.
 */
namespace SollaVan.Core;

/// <summary>
/// Dosya işlemleri: kilit/yanıltıcı yazma için bekleyerek yeniden dener, disk dolu/kilitli'yi ayırt eder,
/// atomik yerleştirme yapar.
/// </summary>
internal static class FileIo
{
    private const int ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33, ERROR_HANDLE_DISK_FULL = 39,
        ERROR_DISK_FULL = 112, ERROR_USER_MAPPED_FILE = 1224;

    /// <summary>
    /// For example, an HResult of 0x80070020 gives 32, a sharing violation.
    /// </summary>
    public static int Win32Code(Exception e) => e.HResult & 0xFFFF;

    public static bool IsLocked(Exception e) => e is IOException &&
        Win32Code(e) is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION or ERROR_USER_MAPPED_FILE;

    public static bool IsDiskFull(Exception e) => e is IOException &&
        Win32Code(e) is ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL;

    public static LauncherException Classify(Exception e, string? rel)
    {
        // A LauncherException passes through unchanged, so classifying an error twice keeps its
        // first code.
        if (e is LauncherException le) return le;
        if (IsDiskFull(e)) return new(LauncherErrorCode.DiskFull, e.Message, e, filePath: rel);
        if (IsLocked(e)) return new(LauncherErrorCode.FileLocked, e.Message, e, filePath: rel);
        if (e is UnauthorizedAccessException) return new(LauncherErrorCode.AccessDenied, e.Message, e, filePath: rel);
        if (e is PathTooLongException) return new(LauncherErrorCode.GameFolderInvalid, e.Message, e, filePath: rel);
        return new(LauncherErrorCode.Unknown, e.Message, e, filePath: rel);
    }

    /// <summary>Kilit/erişim hatalarını kısa aralıklarla window boyunca bekleyerek yeniden dener.</summary>
    public static async Task<T> RetryAsync<T>(Func<T> op, TimeSpan window, string? rel, CancellationToken ct)
    {
        // Waits run 100, 200, 400 and 800 ms, then 1 s each. The deadline is checked only when an
        // error occurs, and once it has passed the error goes through Classify. Any exception that
        // is neither IOException nor UnauthorizedAccessException propagates unchanged, including a
        // LauncherException thrown by op.
        var deadline = DateTime.UtcNow + window;
        int delay = 100;
        while (true)
        {
            try { return op(); }
            catch (Exception e) when ((IsLocked(e) || e is UnauthorizedAccessException) && DateTime.UtcNow < deadline)
            { await Task.Delay(delay, ct).ConfigureAwait(false); delay = Math.Min(delay * 2, 1000); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Classify(e, rel); }
        }
    }

    public static Task RetryAsync(Action op, TimeSpan window, string? rel, CancellationToken ct)
        => RetryAsync(() => { op(); return true; }, window, rel, ct);

    public static FileStream OpenRead(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open, Access = FileAccess.Read,
        Share = FileShare.Read | FileShare.Write | FileShare.Delete, // diğer süreçler okurken de açılabilsin
        Options = FileOptions.SequentialScan | FileOptions.Asynchronous, BufferSize = 0,
    });

    public static void ClearReadOnly(string path)
    {
        try
        {
            var attr = File.GetAttributes(path);
            // Clears the read-only, hidden and system flags so the overwriting move in
            // ReplaceAsync is not refused because of them; a missing file or folder is ignored.
            if ((attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                File.SetAttributes(path, attr & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>tmp'yi dest'e taşı; dest kilitliyse (.exe çalışıyorsa) bekle ve tekrar dene.</summary>
    public static Task ReplaceAsync(string tmp, string dest, TimeSpan window, string rel, CancellationToken ct)
        => RetryAsync(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The whole lambda runs again on each retry. A folder standing where the file should
            // go throws a LauncherException, which RetryAsync does not catch, so the call fails at
            // once.
            if (File.Exists(dest)) ClearReadOnly(dest);
            else if (Directory.Exists(dest))
                throw new LauncherException(LauncherErrorCode.GameFolderInvalid, "dosya yerinde klasör var", filePath: rel);
            File.Move(tmp, dest, overwrite: true);
        }, window, rel, ct);

    /// <summary>JSON'u tmp'ye yazıp rename — çökmede yarım dosya bırakmaz.</summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        // GetFullPath lets a bare file name yield its real containing folder rather than no folder
        // at all.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The process id in the temporary name keeps two processes writing the same file from
        // sharing one temporary file. The text is written as UTF-8 without a byte order mark.
        var tmp = path + ".tmp-" + Environment.ProcessId;
        File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }
}
