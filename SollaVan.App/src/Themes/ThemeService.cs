/*
 * Chooses the theme shown at start-up and then keeps it in step with the server. Initial picks, in
 * order, an explicit folder, a forced number in 1..5, or the saved number with its cached pack
 * folder when that folder holds a completion marker. Watch starts a background loop that asks the
 * engine for the server theme every Interval, or sooner after Poke, and applies and saves any
 * change on the UI thread. Every chosen ThemeAssets passes through Log, which loads all contract
 * images and writes load warnings to a file. Poll outcomes go to a trace file capped in length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SollaVan.App.Engine;
using SollaVan.App.Services;
using SollaVan.App.ViewModels;
using SollaVan.Core;

namespace SollaVan.App.Themes
{
    public static class ThemeService
    {
        public static string CacheRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SollaVan", "temalar");

        private static string WarnLog => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SollaVan", "tema-uyarilari.txt");

        public static ThemeAssets Initial(AppSettings s, int? forced, string? dir)
        {
            if (dir != null)                          // elle/dev: kopyaya bakılmaz
                return Log(new ThemeAssets(forced ?? GuessNumber(dir) ?? 3, dir));
            // A forced number outside 1..5, such as 7, is ignored, and selection falls through to
            // the saved setting.
            if (forced is >= 1 and <= 5)              // --theme: uyumluluk
                return Log(new ThemeAssets(forced.Value, null));
            int n = s.Theme;
            string? folder = null;
            if (!string.IsNullOrEmpty(s.ThemeSha256))
            {
                var f = Path.Combine(CacheRoot, ThemePackInstaller.FolderName(n, s.ThemeSha256));
                // The folder name comes from the saved number and hash. Without the marker file,
                // folder stays null.
                if (File.Exists(Path.Combine(f, ".tamam"))) folder = f;  // yarım dizine ASLA düşme
            }
            return Log(new ThemeAssets(n, folder));
        }

        /// <summary>ltema dizini adından tema numarası (ltema3...: "ltema"dan sonraki tek hane).</summary>
        private static int? GuessNumber(string dir)
        {
            var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
            // Only the single digit after the case-sensitive prefix is read: "ltema3-dev" gives 3,
            // "ltema12" gives 1 and "ltemaX" gives null.
            if (!name.StartsWith("ltema") || name.Length <= 5 || !char.IsDigit(name[5])) return null;
            return name[5] - '0';
        }

        // ---------- sunucu sorgusu (60 sn) ----------
        private static readonly SemaphoreSlim _poke = new(0, 1);
        private static DateTime _lastAsk = DateTime.MinValue;
        /// <summary>Sunucu yoklama aralığı.</summary>
        public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Asgari 10 sn aralık: sunucu art arda sorgulanmaz.</summary>
        public static void Poke(string reason = "durt")
        {
            // A request within 10 seconds of the last poll, which the Watch loop stamps, is
            // dropped and only traced.
            if (DateTime.UtcNow - _lastAsk < TimeSpan.FromSeconds(10))
            { Trace(reason + ": atlandi (10 sn icinde soruldu)"); return; }
            _reason = reason;
            // The semaphore's maximum count is 1, so several pokes before the loop wakes collapse
            // into one early poll. The catch handles a Release that races another one.
            try { if (_poke.CurrentCount == 0) _poke.Release(); }
            catch (SemaphoreFullException) { }
        }
        private static volatile string _reason = "acilis";

        private static string TraceFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SollaVan", "tema-yoklama.txt");
        private static void Trace(string line)
        {
            if (AppSettings.Volatile) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TraceFile)!);
                // Keeps the last 199 existing lines, so with the new line the file holds at most
                // 200.
                var l = File.Exists(TraceFile)
                    ? File.ReadAllLines(TraceFile).TakeLast(199).ToList()
                    : new List<string>();
                l.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");
                File.WriteAllLines(TraceFile, l);
            }
            catch { }
        }

        /// <summary>Arka planda sunucudan temayı yoklar: <see cref="Interval"/> aralıkla
        /// ya da <see cref="Poke"/> ile hemen. Tema değişmişse uygular ve ayara yazar.</summary>
        public static void Watch(ILauncherEngine engine, MainViewModel vm, AppSettings settings)
        {
            _ = Task.Run(async () =>             // Task.Run: Watch asla senkron sorgulamaz
            {
                await Task.Delay(TimeSpan.FromMilliseconds(800));  // ilk boyama önce
                while (true)
                {
                    // The time is stamped before asking, so Poke's 10-second guard counts from
                    // this request. The reason is read and reset, so a wake-up after a timeout is
                    // traced as the periodic poll.
                    _lastAsk = DateTime.UtcNow;
                    var why = _reason;
                    _reason = "60sn";
                    try
                    {
                        var c = await engine.GetThemeAsync(CacheRoot, CancellationToken.None);
                        Trace($"{why}: sunucu tema={c?.Theme.ToString() ?? "-"} paket={c?.Sha256?[..8] ?? "-"} gosterilen={vm.ThemeNumber}");
                        if (c != null)
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // Both the number and the folder are compared, the folder
                                // case-insensitively, so the same theme with a new pack folder is
                                // still re-applied.
                                if (c.Theme != vm.ThemeNumber ||
                                    !string.Equals(c.Folder, vm.Theme.Folder, StringComparison.OrdinalIgnoreCase))
                                {
                                    vm.Theme = Log(new ThemeAssets(c.Theme, c.Folder));
                                    settings.Theme = c.Theme;
                                    settings.ThemeSha256 = c.Sha256;
                                    settings.Save();
                                }
                            });
                    }
                    catch (Exception ex) { Trace($"{why}: hata {ex.Message}"); }
                    // Wakes on a Poke release or after Interval, whichever comes first. An
                    // exception falls back to a plain delay, so the loop keeps running.
                    try { await _poke.WaitAsync(Interval); }
                    catch { await Task.Delay(Interval); }
                }
            });
        }

        /// <summary>Yüklenemeyen grafik varsa uyarıları tek dosyaya dök.
        /// Volatile modda yazmaz.</summary>
        private static ThemeAssets Log(ThemeAssets t)
        {
            try
            {
                // Requests every image in the contract so that Warnings is filled before it is
                // checked.
                foreach (var n in ThemeContract.Sizes.Keys) t.Get(n);   // yükleme uyarıları toplar
                if (t.Warnings.Count == 0 || AppSettings.Volatile) return t;
                Directory.CreateDirectory(Path.GetDirectoryName(WarnLog)!);
                // The file is overwritten each time, with a header line giving time, number,
                // source and folder, followed by one warning per line.
                File.WriteAllLines(WarnLog, new[] { $"{DateTime.Now:yyyy-MM-dd HH:mm} ltema{t.Number} ({t.Source}) {t.Folder}" }.Concat(t.Warnings));
            }
            catch { }
            return t;
        }
    }
}
