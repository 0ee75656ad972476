/*
 * Starts the game client and checks whether it is already running. LaunchAsync validates the
 * ticket and exe, writes the ticket file into the game folder, then starts the exe through the
 * shell, and removes the ticket file again if starting fails. IsGameRunning matches processes
 * first by name and then by full image path, which it reads through kernel32 calls.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SollaVan.Core;

public static class GameLauncher
{
    public static bool IsGameRunning(string gameFolder, string exeRelPath)
    {
        var exe = SafePath.Combine(gameFolder, exeRelPath);
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (p)
            {
                var path = ProcessPath(p);
                // A process whose image path cannot be read, for example because it cannot be
                // opened, is treated as a match. Same-named processes therefore count as running
                // unless their path proves otherwise.
                if (path is null || string.Equals(Path.GetFullPath(path), exe, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    public static Task<int> LaunchAsync(string gameFolder, Manifest manifest, LaunchTicket ticket, CancellationToken ct = default)
    {
        // These checks run before anything is written. An expired ticket, a ticket that is not 64
        // hex characters, or a missing exe throws without touching the game folder.
        if (ticket.IsExpired) throw new LauncherException(LauncherErrorCode.LoginFailed, "bilet süresi doldu");
        if (!Hex.IsHex(ticket.Ticket, 64)) throw new LauncherException(LauncherErrorCode.ServerError, "bilet biçimi");

        var exe = SafePath.Combine(gameFolder, manifest.Exe);
        if (!File.Exists(exe)) throw new LauncherException(LauncherErrorCode.GameExeMissing, filePath: manifest.Exe);
        ct.ThrowIfCancellationRequested();

        // The ticket file is written before the process starts and is left in place on success;
        // only the failure paths below delete it.
        WriteTicket(gameFolder, ticket.Ticket);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = manifest.Args ?? "",
                // CWD oyun kökü — tarayıcıdan açılan .exe eski dosyalara düşerdi.
                WorkingDirectory = Path.GetFullPath(gameFolder),
                UseShellExecute = true,
            };
            using var p = Process.Start(psi) ?? throw new LauncherException(LauncherErrorCode.GameStartFailed, "Process.Start null");
            // Completes synchronously: it returns the started process id and does not wait for the
            // game. Disposing p only releases this handle, not the game process.
            return Task.FromResult(p.Id);
        }
        catch (Win32Exception ex)
        {
            // The catch for LauncherException below also covers a null result from Process.Start,
            // so every start failure removes the ticket.
            DeleteTicket(gameFolder);
            // ERROR_CANCELLED (1223): kullanıcı UAC'ı reddetti.
            throw new LauncherException(ex.NativeErrorCode == 1223 ? LauncherErrorCode.Cancelled : LauncherErrorCode.GameStartFailed, ex.Message, ex);
        }
        catch (LauncherException) { DeleteTicket(gameFolder); throw; }
    }

    public static void WriteTicket(string gameFolder, string ticketHex)
    {
        var path = Path.Combine(gameFolder, LauncherInfo.TicketFileName);
        try
        {
            FileIo.ClearReadOnly(path);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, ticketHex, Encoding.ASCII);
            // Writing to a .tmp file and moving it over the target replaces the ticket in one
            // step. The read-only attribute is cleared first so that the overwrite is permitted.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw FileIo.Classify(ex, LauncherInfo.TicketFileName);
        }
    }

    public static void DeleteTicket(string gameFolder)
    {
        // Any failure is ignored, because this runs on error paths where the original exception
        // must be the one that surfaces.
        try { File.Delete(Path.Combine(gameFolder, LauncherInfo.TicketFileName)); } catch { }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    private static string? ProcessPath(Process p)
    {
        var h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, p.Id);
        if (h == IntPtr.Zero) return null;
        try
        {
            // The buffer holds 32768 characters. size goes in as the capacity and comes back as
            // the length written, so the string is cut to exactly that length.
            var sb = new StringBuilder(32768);
            var size = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally { CloseHandle(h); }
    }
}
