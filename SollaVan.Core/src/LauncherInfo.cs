/*
 * Holds fixed product constants, such as default endpoints and file and folder names. It also
 * derives the launcher version and HTTP user agent from the running assembly.
 */
using System.Reflection;

namespace SollaVan.Core;

public static class LauncherInfo
{
    public const string ProductName = "SollaVan";
    public const string DefaultManifestUrl = "https://patch.game-server.example/pc/manifest.json";
    public const string DefaultApiBaseUrl = "https://game-server.example/api/launcher/";
    public const string SiteUrl = "https://game-server.example/";
    public const string TicketFileName = "telderen.lt";
    public const string QuarantineDirName = "_karantina";
    public const string WorkDirName = ".telderen";

    public static Version Version
    {
        get
        {
            // Falls back to this assembly when there is no entry assembly, and to 1.0.0 when no
            // version is found. An unset build number reads as -1, so Math.Max turns version 1.4
            // into 1.4.0.
            var v = (Assembly.GetEntryAssembly() ?? typeof(LauncherInfo).Assembly).GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// The UA string is, e.g., "SollaVan/1.4.2 (Windows)".
    /// </summary>
    public static string UserAgent => $"SollaVan/{Version.ToString(3)} (Windows)";
}
