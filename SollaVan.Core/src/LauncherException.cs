/*
 * Exception carrying a LauncherErrorCode plus optional detail, server text and file path. From
 * these it builds both the base exception message and a localized user message.
 */
namespace SollaVan.Core;

public sealed class LauncherException : Exception
{
    public LauncherErrorCode Code { get; }
    public string? Detail { get; }
    public string? ServerMessage { get; }
    public string? FilePath { get; }

    public LauncherException(LauncherErrorCode code, string? detail = null, Exception? inner = null, string? serverMessage = null, string? filePath = null)
        : base(BuildMessage(code, detail, serverMessage, filePath), inner)
    {
        Code = code;
        Detail = detail;
        ServerMessage = serverMessage;
        FilePath = filePath;
    }

    private static string BuildMessage(LauncherErrorCode code, string? detail, string? server, string? file)
    {
        // The base Message is always built in Turkish at construction, preferring server text and
        // appending any detail in parentheses, e.g. "… (bilet biçimi)". GetUserMessage instead
        // localizes to the requested language and leaves the detail out.
        var user = server ?? Messages.Error(code, "tr", file);
        return detail is null ? user : user + " (" + detail + ")";
    }

    // UI bunu gösterir. Sunucunun gönderdiği metin varsa o tercih edilir.
    public string GetUserMessage(string lang)
        => string.IsNullOrWhiteSpace(ServerMessage) ? Messages.Error(Code, lang, FilePath) : ServerMessage!;
}
