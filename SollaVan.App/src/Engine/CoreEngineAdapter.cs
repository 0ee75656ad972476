/*
 * Wraps the core UpdateEngine behind ILauncherEngine for the main window. It sets the core
 * language, forwards core progress as EngineProgress, and turns core LauncherExceptions into
 * result records or InvalidOperationException. CheckAsync is the entry path: it may self-update or
 * hand off to another installation and shut the app down, prepares the unified layout once,
 * registers the install, then either flags a fresh install or runs verification. UpdateAsync reads
 * the _needInstall and _lastFull state that CheckAsync leaves behind, so it should follow a check.
 * LaunchAsync starts the game and watches its process to raise GameExited.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SollaVan.App.Localization;
using SollaVan.Core;

namespace SollaVan.App.Engine
{
    /// <summary>Çekirdek motoru ILauncherEngine'e bağdaştırır.</summary>
    public sealed class CoreEngineAdapter : ILauncherEngine
    {
        /// <summary>
        /// Core engine that every operation delegates to; Dispose releases it.
        /// </summary>
        private readonly UpdateEngine _e;
        /// <summary>
        /// One sink shared by every core call, so all reports pass through Forward.
        /// </summary>
        private readonly IProgress<ProgressInfo> _sink;
        /// <summary>
        /// Latest verification result, or the post-repair result; written by CheckAsync and
        /// UpdateAsync.
        /// </summary>
        private VerifyResult? _lastVerify;
        /// <summary>
        /// Whether the last check ran a full verification; UpdateAsync passes it to RepairAsync so
        /// the repair matches the check's depth.
        /// </summary>
        private bool _lastFull;
        /// <summary>
        /// Set by CheckAsync when the game executable is missing, which makes UpdateAsync install
        /// rather than repair; cleared after either succeeds.
        /// </summary>
        private bool _needInstall;
        /// <summary>
        /// Handle of the last launched game, kept alive so its Exited event can fire; replaced and
        /// disposed on each launch.
        /// </summary>
        private System.Diagnostics.Process? _game;
        /// <summary>
        /// Makes PrepareLayoutAsync run only until it first succeeds for this adapter.
        /// </summary>
        private bool _layoutDone;
        /// <summary>
        /// volatile because layout migration reports from a thread-pool thread through Forward,
        /// which reads this flag while the caller sets and clears it.
        /// </summary>
        private volatile bool _migrating;

        /// <summary>Raporları aynı iş parçacığında doğrudan ileten IProgress.</summary>
        private sealed class SyncProgress : IProgress<ProgressInfo>
        {
            private readonly Action<ProgressInfo> _a;
            public SyncProgress(Action<ProgressInfo> a) { _a = a; }
            /// <summary>
            /// Runs the action on the reporting thread without capturing a synchronization context,
            /// unlike Progress&lt;T&gt;, so handlers may run on thread-pool threads during
            /// migration.
            /// </summary>
            public void Report(ProgressInfo v) => _a(v);
        }

        public CoreEngineAdapter(LauncherOptions? options = null)
        {
            _e = new UpdateEngine(options);
            _sink = new SyncProgress(Forward);
        }

        public event Action<EngineProgress>? Progress;
        public event Action? GameExited;

        public string GameDirectory
        {
            get => _e.GameFolder ?? "";
            // Blank input is stored as null in the core, and a null core folder reads back as "",
            // so callers never see null.
            set => _e.GameFolder = string.IsNullOrWhiteSpace(value) ? null : value;
        }

        public string? DetectGameDirectory()
        {
            // Falls back to the default install folder when detection finds nothing; null only
            // when detection or the default lookup throws.
            try { return GameFolderLocator.Detect(null) ?? GameFolderLocator.DefaultInstallFolder; }
            catch { return null; }
        }

        public bool IsGameRunning => _e.IsGameRunning();

        /// <summary>Elle seçilen klasörde oyun var mı.</summary>
        public bool IsGameFolder(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            // Uses the manifest's exe name once a manifest has been fetched, otherwise a built-in
            // name.
            var exe = _e.Manifest?.Exe ?? "TelderenMT2.exe";
            return GameFolderLocator.LooksLikeGame(dir, exe);
        }

        /// <summary>
        /// The core gets only two languages: "tr" when the UI language is exactly "tr", "en" for
        /// anything else.
        /// </summary>
        private static string CoreLang => Loc.I.Lang == "tr" ? "tr" : "en";

        /// <summary>Faz eşlemesi; tanınmayan faz Verifying olarak gösterilir.</summary>
        private void Forward(ProgressInfo p)
        {
            // Quarantining maps to Applying and Scanning to Verifying; counters pass through
            // unchanged, e.g. a Downloading report of 5 of 10 files stays 5 of 10.
            var phase = p.Phase switch
            {
                LauncherPhase.FetchingManifest => EnginePhase.Connecting,
                LauncherPhase.Scanning => EnginePhase.Verifying,
                LauncherPhase.Quarantining => EnginePhase.Applying,
                LauncherPhase.Downloading => EnginePhase.Downloading,
                LauncherPhase.SelfUpdating => EnginePhase.SelfUpdate,
                LauncherPhase.LoggingIn => EnginePhase.LoggingIn,
                LauncherPhase.Launching => EnginePhase.Launching,
                _ => EnginePhase.Verifying,
            };
            // Taşıma sürerken Applying/SelfUpdate fazları Migrating olarak gösterilir.
            if (_migrating && (p.Phase == LauncherPhase.Quarantining || p.Phase == LauncherPhase.SelfUpdating)) phase = EnginePhase.Migrating;
            // Handlers run synchronously on whichever thread made the report.
            Progress?.Invoke(new EngineProgress(phase, p.BytesDone, p.BytesTotal, p.BytesPerSecond, p.FilesDone, p.FilesTotal, p.CurrentFile));
        }

        /// <summary>Manifesti getirir; gerekirse launcher'ı günceller, göçü ve kurulu dosyaların doğrulamasını yapar.</summary>
        public async Task<CheckResult> CheckAsync(bool full, CancellationToken ct)
        {
            // Set before each check so core messages and errors come back in the UI's language.
            _e.Language = CoreLang;
            try
            {
                var c = await _e.CheckAsync(_sink, ct);
                if (c.LauncherUpdate.Available)
                {
                    // Yeni sürüm indirilir, ardından bu örnek kapanır.
                    await _e.UpdateLauncherAsync(_sink, ct);
                    // The single-instance lock is released before shutdown so it does not block
                    // another instance; SelfUpdating=true in the result tells the caller to stop.
                    ReleaseSingleInstance?.Invoke();
                    // Shutdown is marshalled to the WPF dispatcher because this code may be
                    // running off the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
                    return new CheckResult(true, 0, 0, c.GameVersion, true);
                }
                // Kurulum klasörü dışında açıldıysa eski oyun klasöründen taşımayı dene.
                if (!ManagedFolder && await TryLegacyMigrateAsync(c.Manifest, ct))
                    return new CheckResult(true, 0, 0, c.GameVersion, true);
                // Layout preparation happens only when running from the unified install, and only
                // until it has succeeded once; afterwards GameDirectory points to the prepared
                // folder.
                if (ManagedFolder && !_layoutDone)
                    await PrepareLayoutAsync(c.Manifest, ct);
                // Runs after layout so the recorded folder is the final one; skipped when no
                // folder is set.
                RegisterInstall();
                // Manifest paths use forward slashes and are converted to backslashes before being
                // combined with the game folder.
                bool exePresent = !string.IsNullOrEmpty(GameDirectory) &&
                    File.Exists(Path.Combine(GameDirectory, c.Manifest.Exe.Replace('/', '\\')));
                if (!exePresent)
                {
                    _needInstall = true;
                    // A missing exe means a fresh install: the count is every manifest file and
                    // the byte total is the manifest's total size.
                    return new CheckResult(true, c.Manifest.Files.Count, c.TotalSize, c.GameVersion, false);
                }
                _needInstall = false;
                var v = await _e.VerifyAsync(full, _sink, ct);
                _lastVerify = v;
                _lastFull = full;
                // Sums three lists, e.g. 2 bad files, 1 missing default and 3 extra files report
                // 6.
                int issues = v.Issues.Count + v.MissingDefaults.Count + v.ExtraFiles.Count;
                return new CheckResult(true, issues, v.BytesToDownload, c.GameVersion, false);
            }
            catch (LauncherException ex) when (ex.Code == LauncherErrorCode.Cancelled)
            { throw new OperationCanceledException(); }
            catch (LauncherException ex)
            { return new CheckResult(false, 0, 0, null, false, ex.Code == LauncherErrorCode.NetworkError ? "net" : ex.GetUserMessage(CoreLang)); }
        }

        /// <summary>Kalıcı launcher ayarları (oyun klasörü, göç denemeleri, yerleşim özeti).</summary>
        public LauncherSettings? Settings { get; set; }

        /// <summary>Kapanmadan önce tek-örnek kilidini bırakmak için (App'ten).</summary>
        public Action? ReleaseSingleInstance { get; set; }

        /// <summary>Son yerleşim hazırlığının sonucu.</summary>
        public LayoutResult? LastLayout { get; private set; }

        /// <summary>
        /// Path of the running launcher; may be null, and ManagedFolder and RegisterInstall depend
        /// on it.
        /// </summary>
        private static string? ExePath => Environment.ProcessPath;

        /// <summary>Launcher birleşik kurulum klasöründen mi çalışıyor?</summary>
        public bool ManagedFolder => InstallLayout.IsUnified(ExePath);

        /// <summary>Ayarlarda gösterilecek kurulum klasörü.</summary>
        public string InstallFolder => ManagedFolder ? InstallLayout.CurrentRoot ?? GameDirectory : GameDirectory;

        /// <summary>Birleşik kurulumda oyun klasörünü hazırlar ve sonucu ayarlara yazar.</summary>
        private async Task PrepareLayoutAsync(Manifest m, CancellationToken ct)
        {
            // Reached only when ManagedFolder is true; the null-forgiving operator relies on a
            // current root existing then.
            var root = InstallLayout.CurrentRoot!;
            // Ayarlardaki eski klasörde oyun yoksa otomatik algılamaya başvurulur.
            string? old = Settings?.GameFolder;
            string? detected = null;
            // A saved folder without game files is dropped and auto-detection supplies a candidate
            // instead; a throwing detector leaves the candidate null.
            if (!LayoutMigrator.HasGameFiles(old))
            {
                try { detected = GameFolderLocator.Detect(null); }
                catch { }
                old = null;
            }

            // Migrating is announced directly because Forward only remaps Applying and SelfUpdate
            // reports while the flag is set.
            Progress?.Invoke(new EngineProgress(EnginePhase.Migrating, 0, 0));
            _migrating = true;
            var dataDir = _e.Options.ResolvedDataDirectory;
            // Migration runs on the thread pool; the flag is reset whether it succeeds, throws or
            // is cancelled.
            LayoutResult r;
            // Passing ct to Task.Run also cancels the work if the token fires before it starts.
            try { r = await Task.Run(() => LayoutMigrator.Prepare(root, old, detected, m, dataDir, _sink, ct), ct); }
            finally { _migrating = false; }
            LastLayout = r;
            // The prepared folder becomes the game directory even when no Settings are attached.
            GameDirectory = r.GameDir;
            if (Settings is { } s)
            {
                // Yol değiştiyse veya yerinde kurulum değilse yerleşim özeti kaydedilir.
                if (!InstallLayout.SamePath(s.GameFolder, r.GameDir) || r.Mode != "yerinde")
                    s.Layout = $"{r.Mode} {DateTime.Now:yyyy-MM-dd HH:mm} tasinan={r.Moved} kopya={r.BytesCopied}{(r.Note != null ? " " + r.Note : "")}";
                s.GameFolder = r.GameDir;
                // A successful layout resets the attempt counter that TryLegacyMigrateAsync
                // throttles on.
                s.MigrateAttempts = 0;
                // Save failures are ignored, so the in-memory settings may stay ahead of the saved
                // file.
                try { s.Save(); } catch { }
            }
            // Set only after success, so a thrown migration is retried on the next check.
            _layoutDone = true;
            // Geçici klasörde kalan kurulum dosyalarını sil; kilitliyse sıradaki açılışa kalır.
            try
            {
                // Same temp folder TryLegacyMigrateAsync downloads the installer into; a missing
                // folder throws and is swallowed.
                foreach (var f in Directory.EnumerateFiles(Path.Combine(Path.GetTempPath(), "TelderenMT2-goc"), "*.exe"))
                    File.Delete(f);
            }
            catch { }
        }

        /// <summary>Çalışan launcher'ı ve oyun klasörünü kurulum kaydına yazar.</summary>
        private void RegisterInstall()
        {
            var p = ExePath;
            // Skipped when either the launcher path or the game folder is unknown.
            if (p != null && !string.IsNullOrEmpty(GameDirectory))
                InstallLayout.Register(p, GameDirectory, LauncherInfo.Version);
        }

        /// <summary>Eski oyun klasöründen göçü dene; başlatılırsa true.</summary>
        private async Task<bool> TryLegacyMigrateAsync(Manifest m, CancellationToken ct)
        {
            // This environment variable set to "1" turns off both the handoff and migration.
            if (Environment.GetEnvironmentVariable("TELDEREN_NO_MIGRATE") == "1") return false;
            // Kayıtlı launcher başka bir kurulumdaysa onu aç ve bu örneği kapat.
            var registered = InstallLayout.RegisteredLauncher();
            // If a launcher is registered at another path, it is started from its own folder and
            // this instance shuts down; any failure falls through to migration.
            if (registered != null && !InstallLayout.SamePath(registered, ExePath!))
            {
                try
                {
                    ReleaseSingleInstance?.Invoke();
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(registered) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(registered)! })?.Dispose();
                    System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
                    return true;
                }
                catch { } // kurulum klasörü gitmiş olabilir; göç denemesine düş
            }
            // Migration needs an installer entry in the manifest and settings in which to count
            // attempts.
            if (m.Installer == null || Settings == null) return false;
            // After 3 attempts, further tries wait a day from the last one; e.g. a 4th check 2
            // hours after the 3rd attempt returns false.
            if (Settings.MigrateAttempts >= 3 && Settings.MigrateLast is { } last &&
                DateTime.Now - last < TimeSpan.FromDays(1)) return false;
            var root = InstallLayout.ChooseMigrationRoot(Settings.GameFolder);
            // An invalid chosen root falls back to the default install folder.
            try { GameFolderLocator.Validate(root); } catch { root = GameFolderLocator.DefaultInstallFolder; }
            // The attempt is counted and saved before downloading, so an attempt that dies midway
            // still counts toward the limit.
            Settings.MigrateAttempts++;
            Settings.MigrateLast = DateTime.Now;
            try { Settings.Save(); } catch { }

            Progress?.Invoke(new EngineProgress(EnginePhase.Migrating, 0, 0));
            _migrating = true;
            var tmp = Path.Combine(Path.GetTempPath(), "TelderenMT2-goc");
            string installer;
            // Cancellation clears the flag and propagates; any other download failure is recorded
            // in the layout summary and CheckAsync carries on as if no migration was tried.
            try { installer = await _e.DownloadInstallerAsync(tmp, _sink, ct); }
            catch (OperationCanceledException) { _migrating = false; throw; }
            catch (Exception ex)
            {
                _migrating = false;
                Settings.Layout = $"goc-hata {DateTime.Now:yyyy-MM-dd HH:mm} {ex.Message}";
                try { Settings.Save(); } catch { }
                return false;
            }
            var logPath = Path.Combine(tmp, $"kurulum-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // The installer runs silently into root with this launcher's path and a timestamped
            // log path in the temp folder; the remaining switches are passed as they stand.
            var args = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DIR=\"{root}\" /GOC=1 /GOCEXE=\"{ExePath}\" /LOG=\"{logPath}\"";
            try
            {
                // A null from Process.Start counts as failure; the handle is disposed at once and
                // the installer is not waited for.
                using var si = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer, args) { UseShellExecute = true, WorkingDirectory = tmp })
                               ?? throw new InvalidOperationException("kurulum başlatılamadı");
            }
            catch (Exception ex)
            {
                _migrating = false;
                Settings.Layout = $"goc-hata {DateTime.Now:yyyy-MM-dd HH:mm} {ex.Message}";
                try { Settings.Save(); } catch { }
                return false;
            }
            // On success this instance exits while the installer runs; _migrating stays set until
            // shutdown.
            ReleaseSingleInstance?.Invoke();
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
            return true;
        }

        public async Task UpdateAsync(CancellationToken ct)
        {
            try
            {
                // Kurulu değilse baştan kur, kuruluysa son doğrulamaya göre onar.
                var r = _needInstall
                    ? await _e.InstallAsync(string.IsNullOrEmpty(GameDirectory) ? GameFolderLocator.DefaultInstallFolder : GameDirectory, _sink, ct)
                    : await _e.RepairAsync(_lastFull, _sink, ct);
                // Cleared on success so a later update repairs rather than reinstalls.
                _needInstall = false;
                _lastVerify = r.After;
                // A finished install or repair whose result still cannot launch is reported as a
                // critical-files error in the UI language.
                if (!r.After.CanLaunch)
                    throw new InvalidOperationException(Messages.Error(LauncherErrorCode.CriticalFilesInvalid, CoreLang));
            }
            catch (LauncherException ex) { throw new InvalidOperationException(ex.GetUserMessage(CoreLang), ex); }
        }

        public async Task<LaunchResult> LaunchAsync(CancellationToken ct)
        {
            _e.Language = CoreLang;
            try
            {
                // Oyun başlatılır; oyun pid'i takip edilir.
                var r = await _e.PlayAsync(_sink, ct);
                // Tracks the process the core reports so GameExited can be raised.
                WatchGame(r.ProcessId);
                return new LaunchResult(true);
            }
            catch (LauncherException ex) { return new LaunchResult(false, ex.GetUserMessage(CoreLang)); }
        }

        /// <summary>
        /// Message of the last failed theme load; cleared when a pack loads.
        /// </summary>
        public string? LastThemeError { get; private set; }

        /// <summary>Sunucunun tema seçiminin üzerine yazar.</summary>
        public int? ForceTheme { get; set; }

        public async Task<ThemeChoice?> GetThemeAsync(string cacheRoot, CancellationToken ct)
        {
            // Config is fetched first even when ForceTheme replaces it.
            var cfg = await _e.Config.GetAsync(ct);
            if (ForceTheme is { } ft)
            {
                // Needs a manifest; runs a check without progress reporting when none is cached.
                var m0 = _e.Manifest ?? (await _e.CheckAsync(null, ct)).Manifest;
                // Looks in the keyed Themes map by the number as text first, e.g. theme 3 matches
                // key "3", then in ThemePacks.
                var pack = m0.Themes?.FirstOrDefault(kv => kv.Key == ft.ToString()).Value
                           ?? m0.ThemePacks?.FirstOrDefault(p => p.Theme == ft);
                cfg = new LauncherConfig
                {
                    Theme = ft,
                    ThemePack = pack is null ? null : new ThemePackRef { Url = pack.Url, Sha256 = pack.Sha256, Version = pack.Version },
                };
            }
            // No config yields null; a config without a pack or hash yields the built-in theme
            // with no folder.
            if (cfg is null) return null;
            if (cfg.ThemePack is null || string.IsNullOrWhiteSpace(cfg.ThemePack.Sha256))
                return new ThemeChoice(cfg.Theme, null, null);
            // Cancellation propagates; any other failure is recorded in LastThemeError and yields
            // null.
            try
            {
                var m = _e.Manifest ?? (await _e.CheckAsync(null, ct)).Manifest;
                string dir;
                try { dir = await _e.Themes.EnsureAsync(m, cfg, cacheRoot, ct); }
                catch (LauncherException ex) when (ex.Code == LauncherErrorCode.HashMismatch)
                {
                    // On a hash mismatch the manifest is refetched once and the pack ensured
                    // again; a second failure goes to the outer handler.
                    m = (await _e.CheckAsync(null, ct)).Manifest;
                    dir = await _e.Themes.EnsureAsync(m, cfg, cacheRoot, ct);
                }
                LastThemeError = null;
                // The hash is lowercased so comparisons against it do not depend on the config's
                // casing.
                return new ThemeChoice(cfg.Theme, dir, cfg.ThemePack.Sha256.ToLowerInvariant());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { LastThemeError = ex.Message; return null; }
        }

        public Task<RegisterResult> RegisterAsync(RegisterRequest r, string lang, CancellationToken ct)
            => _e.Account.RegisterAsync(r, lang, ct);

        private void WatchGame(int pid)
        {
            // If the process cannot be opened, e.g. it has already exited, GameExited is raised at
            // once.
            try
            {
                _game?.Dispose();
                _game = System.Diagnostics.Process.GetProcessById(pid);
                // Must be true for Exited to be raised.
                _game.EnableRaisingEvents = true;
                _game.Exited += (_, _) => GameExited?.Invoke();
            }
            catch { GameExited?.Invoke(); }
        }

        public void Dispose() { _e.Dispose(); _game?.Dispose(); }
    }
}
