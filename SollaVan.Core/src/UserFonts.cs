using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SollaVan.Core;

/// <summary>
/// Oyunun <c>Fonts/*.ttf</c> (ve <c>.otf</c>) dosyalarını sha ile doğrulayıp bu Windows kullanıcısının
/// font klasörüne kopyalar, <c>HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts</c> altına
/// <c>Ad (TrueType)</c> / <c>(OpenType)</c> = yol olarak kaydeder ve istenirse <c>WM_FONTCHANGE</c> yayınlar.
///
/// <para>Yönetici yetkisi gerekmez; yalnız kullanıcının <c>HKCU</c> ve <c>LOCALAPPDATA</c> altı kullanılır.
/// Oyun klasörüne hiçbir dosya yazılmaz.</para>
/// </summary>
public static class UserFonts
{
    public const string DefaultRegKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

    // GDI `AddFontResourceW`: fontu çalışan oturuma ekler.
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int AddFontResourceW(string file);
    /// <summary>Çalışan pencerelere font değişikliğini (WM_FONTCHANGE) bildirmek için.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>Varsayılan oyun font kurulumu için yalnız kullanıcı AppData yolu kullanılır.</summary>
    public static string DefaultFontDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "Fonts");

    /// <param name="fontDir">Hedef klasör; null ise <see cref="DefaultFontDir"/>.</param>
    /// <param name="regKey">HKCU altındaki kayıt anahtarı; null ise <see cref="DefaultRegKey"/>.</param>
    /// <param name="notify">true ise font oturuma eklenir ve WM_FONTCHANGE yayınlanır.</param>
    /// <returns>Kurulan/zaten kurulu sayısı ve hata listesi.</returns>
    public static Result EnsureInstalled(string gameFolder, Manifest verified, string? fontDir = null, string? regKey = null, bool notify = true)
    {
        // The default target is the per-user font folder under LocalApplicationData, so no
        // administrator rights are needed.
        fontDir ??= DefaultFontDir;
        regKey ??= DefaultRegKey;

        int installed = 0; int alreadyOk = 0; List<string> errors = new();
        foreach (ManifestFile f in verified.Files.Where(IsFont))
        {
            try
            {
                string src = Path.Combine(gameFolder, f.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(src)) continue;
                // The source is hashed again here rather than trusting the scan, so a file changed
                // after verification is not installed.
                if (!string.Equals(FileHasher.Sha256(File.ReadAllBytes(src)), f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(f.Path + ": sha manifestle tutmadı, kurulmadı"); continue;
                }
                string name = Path.GetFileName(src);
                string dest = Path.Combine(fontDir, name);
                string valueName = Path.GetFileNameWithoutExtension(name)
                                 + (name.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) ? " (OpenType)" : " (TrueType)");
                // An existing target counts as installed only if its content hash matches. Name
                // alone is not enough.
                bool diskOk = File.Exists(dest)
                           && string.Equals(FileHasher.Sha256(File.ReadAllBytes(dest)), f.Sha256, StringComparison.OrdinalIgnoreCase);
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(regKey, writable: true);
                // The registry value must point exactly at this dest path, compared ignoring case.
                // A value pointing elsewhere triggers a rewrite.
                bool regOk = string.Equals(key?.GetValue(valueName) as string, dest, StringComparison.OrdinalIgnoreCase);
                if (diskOk && regOk) { alreadyOk++; continue; }
                if (!diskOk)
                {
                    // Yarım kalmış dosya riskine karşı: geçici ad → atomik taşıma.
                    Directory.CreateDirectory(fontDir);
                    // Copying to a side name first means dest is either the old file or the
                    // complete new one, never a partial copy.
                    string tmp = dest + ".yeni";
                    File.Copy(src, tmp, overwrite: true);
                    try { File.Move(tmp, dest, overwrite: true); }
                    catch (IOException)
                    {
                        File.Delete(tmp); // hedef kilitli: eski sürüm yerinde kalır.
                        errors.Add(name + ": kullanımda, eski sürüm kaldı"); continue;
                    }
                }
                // This is reached when either disk or registry needed work, so a correct file with
                // a missing registry value is still counted as installed.
                key?.SetValue(valueName, dest, RegistryValueKind.String);
                if (notify) { try { AddFontResourceW(dest); } catch { /* oturuma ekleme başarısız olsa da kayıt yeterli */ } }
                installed++;
            }
            catch (Exception ex) { errors.Add(f.Path + ": " + ex.Message); }
        }
        // The font change is broadcast only when something was installed, with a 1000 ms timeout
        // per window so a hung window cannot stall the launch.
        if (installed > 0 && notify) { try { SendMessageTimeoutW(new IntPtr(0xFFFF), 0x001D, IntPtr.Zero, IntPtr.Zero, 0x0002, 1000, out _); } catch { /* bildirim başarısız olsa da kurulum geçerli */ } }
        return new Result(installed, alreadyOk, errors);
    }

    private static bool IsFont(ManifestFile f) =>
        f.Path.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase)
        && (f.Path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.Path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
        && f.Path.IndexOf('/', 6) < 0; // yalnız Fonts/ kökü, alt klasörlü girdileri atlar

    public sealed record Result(int Installed, int AlreadyOk, IReadOnlyList<string> Errors);
}
