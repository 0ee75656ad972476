using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SollaVan.Core;

/// <summary>
/// Launcher çekirdeğinin tek arayüzü: GUI bu sınıfı kullanır, UI'sız (headless) tam olarak aynı
/// akışı çalıştırır. Durum olayları SynchronizationContext captured at construction'a post edilir,
/// bu yüzden UI çağrıları otomatik olarak UI thread'inde döner.
///
/// <para>Akış: <see cref="CheckAsync" /> → <see cref="VerifyAsync" /> → <see cref="RepairAsync" /> →
/// <see cref="PlayAsync" />. Hepsi tek bir kilit altında çalışır; aynı anda yalnızca biri
/// etkin olabilir (<see cref="IsBusy" />).</para>
/// </summary>
public sealed class UpdateEngine : IDisposable
{
    private readonly HttpClient _http;
    private readonly SynchronizationContext? _sync;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly ManifestClient _manifestClient;
    private readonly Downloader _downloader;

    private HashCache? _cache;
    private string? _gameFolder;
    private DateTime _lastVerifyUtc;

    public LauncherOptions Options { get; }
    public AuthClient Auth { get; }
    public NewsClient News { get; }
    public StatusClient Status { get; }
    public AccountClient Account { get; }
    public ConfigClient Config { get; }
    public ThemePackInstaller Themes { get; }
    public SelfUpdater SelfUpdater { get; }

    /// <summary>Son (doğrulanmış) manifest; <see cref="CheckAsync" /> doldurur.</summary>
    public Manifest? Manifest { get; private set; }

    /// <summary>Son doğrulama özeti (UI'ın rapor sayfası için).</summary>
    public VerifyResult? LastVerify { get; private set; }

    /// <summary>Birleştirilmiş dil kodu: "tr" veya "en". UI dil seçimi buraya yazar; oturum bileti
    /// isteği bu dili kullanır.</summary>
    public string Language { get; set; } = "tr";

    /// <summary>Oyun Fonts klasöründeki TTF'leri bu Windows kullanıcısının fonts klasörüne doğrulayarak ekler. Varsayılan açık; false ise dokunmaz.</summary>
    public bool InstallUserFonts { get; set; } = true;

    /// <summary>Son font kurulum sonucu.</summary>
    public UserFonts.Result? LastFontResult { get; private set; }

    /// <param name="options">
    /// Başlatıcı ayarları; null ise varsayılanlar kullanılır. Durum olayları motorun yaratıldığı
    /// thread'in <see cref="SynchronizationContext" />'ine post edilir.
    /// </param>
    public UpdateEngine(LauncherOptions? options = null)
    {
        Options = options ?? new LauncherOptions();
        // The context is captured only once, here. An engine constructed on a worker thread posts
        // nothing and raises events inline.
        _sync = SynchronizationContext.Current;
        _http = HttpFactory.Create(Options);
        _manifestClient = new ManifestClient(_http, Options);
        _downloader = new Downloader(_http, Options);
        Auth = new AuthClient(_http, Options);
        News = new NewsClient(_http, Options);
        Status = new StatusClient(_http, Options);
        Account = new AccountClient(_http, Options);
        Config = new ConfigClient(_http, Options);
        Themes = new ThemePackInstaller(_http, Options);
        SelfUpdater = new SelfUpdater(_http, Options);
    }

    /// <summary>Oyun klasörü; tam yola çevrilerek saklanır. Farklı bir değer hash önbelleğini ve son
    /// doğrulama sonucunu sıfırlar. Burada klasör doğrulaması yapılmaz.</summary>
    public string? GameFolder
    {
        get => _gameFolder;
        set
        {
            // The path is normalised to a full path before comparison, so "Game\" and an absolute
            // spelling of the same folder count as equal. The comparison ignores case, matching
            // Windows paths.
            string? n = string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value);
            // Aynı klasör → hiçbir şey yapma (önbellek canlı kalır).
            if (string.Equals(n, _gameFolder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _gameFolder = n;
            // The hash cache is bound to one root, so it must be dropped when the root changes.
            // Cache() then rebuilds it lazily for the new folder.
            _cache = null;
            LastVerify = null;
        }
    }

    /// <summary>Şu anda bir işlem yapılıyor mu? UI bunu butonları kilitlemek için izler.</summary>
    public bool IsBusy => _gate.CurrentCount == 0;

    /// <summary>İşlem aşaması değiştiğinde tetiklenir.</summary>
    public event EventHandler<StatusEventArgs>? StatusChanged;

    /// <summary>Bir işlem hatayla bittiğinde bir kez tetiklenir (banner/bildirim için).</summary>
    public event EventHandler<LauncherErrorEventArgs>? ErrorOccurred;

    // --- AÇIK (Public) API ----------------------------------------------------------------

    /// <summary>Manifesti getir, sürüm/kurulum özetini karşılaştır. Dosyalara dokunmaz.</summary>
    public Task<CheckResult> CheckAsync(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(() => CheckCoreAsync(progress, ct), ct);

    /// <summary>Tüm dosyaları doğrula. <paramref name="full"/> false ise önbellekli dosyalar tekrar okunmaz.</summary>
    public Task<VerifyResult> VerifyAsync(bool full, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(() => VerifyCoreAsync(full, progress, ct), ct);

    /// <summary>Yabancı dosyaları karantinaya al, hatalı/eksik dosyaları indir. <paramref name="full"/> ise ön doğrulama tam yapılır.</summary>
    public Task<RepairResult> RepairAsync(bool full, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(() => RepairCoreAsync(full, progress, ct), ct);

    /// <summary>Boş (veya tüm manifestte olan dosyaların olduğu) klasöre ilk kurulum — repair ile aynı motor.</summary>
    public Task<RepairResult> InstallAsync(string folder, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(async () =>
        {
            GameFolderLocator.Validate(folder);
            // This is set inside the gate, so a concurrent operation cannot observe the new folder
            // half-way. Setting a different folder also clears the cache and LastVerify.
            this.GameFolder = folder;
            return await RepairCoreAsync(true, progress, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>Verilen dosyaları indirip (atomik + sha doğrulamalı) mevcut klasöre koyar. Yalnız manifestte olan yolları kabul eder.</summary>
    public Task DownloadAsync(IReadOnlyList<ManifestFile> files, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run<bool>(async () => { await DownloadCoreAsync(files, progress, ct).ConfigureAwait(false); return true; }, ct);

    /// <summary>Launcher'ın kendisini günceller; kurulum programına geri düşmeye izin verilir.</summary>
    public Task UpdateLauncherAsync(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(async () =>
        {
            // An already-fetched manifest is reused as is; it is only fetched if none exists yet.
            Manifest m = this.Manifest ?? await FetchManifestAsync(ct).ConfigureAwait(false);
            SetStatus(LauncherPhase.SelfUpdating);
            await this.SelfUpdater
                .UpdateAsync(m, progress, ct, true)
                .ConfigureAwait(false);
            return true;
        }, ct);

    /// <summary>Manifestteki doğrulanmış tam kurulum programını indirir ve yolunu döndürür.</summary>
    public Task<string> DownloadInstallerAsync(string destDir, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(async () =>
        {
            Manifest m = this.Manifest ?? await FetchManifestAsync(ct).ConfigureAwait(false);
            ManifestLauncher installer =
                m.Installer ?? throw new LauncherException(LauncherErrorCode.SelfUpdateFailed, "manifestte kurulum programı yok");
            Directory.CreateDirectory(destDir);
            string fileNameVersion =
                VersionUtil.TryParse(installer.Version, out Version? insParsed) ? insParsed.ToString(3) : "x";
            string dest = Path.Combine(destDir, $"TelderenMT2-Kurulum-{fileNameVersion}.exe");
            SetStatus(LauncherPhase.SelfUpdating);
            await this.SelfUpdater.DownloadVerifiedAsync(installer.Url, installer.Sha256, dest, progress, ct).ConfigureAwait(false);
            return dest;
        }, ct);

    /// <summary>Verilen bilet ile oyunu başlatır; yakın zamanda geçerli bir doğrulama yoksa önce
    /// hızlı doğrulama yapar.</summary>
    public Task<int> LaunchAsync(LaunchTicket ticket, CancellationToken ct = default) =>
        Run(() => LaunchCoreAsync(ticket, null, ct), ct);

    /// <summary>Tam akış: Check → Verify → (gerekirse Repair) → fontlar → bilet → Launch.</summary>
    public Task<PlayResult> PlayAsync(IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) =>
        Run(async () =>
        {
            CheckResult check = await CheckCoreAsync(progress, ct).ConfigureAwait(false);
            if (check.LauncherUpdate.Required)
            {
                throw new LauncherException(LauncherErrorCode.LauncherTooOld);
            }
            VerifyResult v = await VerifyCoreAsync(full: false, progress, ct).ConfigureAwait(false);
            bool repaired = false;
            // Missing defaults trigger a repair even when the game could already launch.
            if (!v.CanLaunch || v.MissingDefaults.Count > 0)
            {
                // The scan just done is passed as before, so RepairCoreAsync does not rescan
                // before quarantining and downloading.
                RepairResult rep = await RepairCoreAsync(full: false, progress, ct, v).ConfigureAwait(false);
                v = rep.After;
                repaired = true;
            }
            if (!v.CanLaunch)
            {
                throw new LauncherException(LauncherErrorCode.CriticalFilesInvalid, $"{v.Issues.Count} sorun");
            }
            // Fonts: manifestteki (sha'sı doğrulanmış) Fonts TTF'leri kullanıcı fontlarına eklenir;
            // oyun klasörü yalnızca okunur. Başarısızlık girişi engellemez.
            if (InstallUserFonts && GameFolder != null && check.Manifest is Manifest mFont)
            {
                try { LastFontResult = UserFonts.EnsureInstalled(GameFolder, mFont); }
                catch { /* güvenlik ağı — font kurulumu hiçbir koşulda giriş/hata zincirini kesemez */ }
            }
            SetStatus(LauncherPhase.LoggingIn);
            LaunchTicket ticket = await Auth.GetTicketAsync(check.GameVersion, v.FilesDigest, Language, ct).ConfigureAwait(false);
            int processId = await LaunchCoreAsync(ticket, v, ct).ConfigureAwait(false);
            return new PlayResult(processId, v, repaired);
        }, ct);

    /// <summary>Eski imza — hesap/şifre anonim (bu sürümde kullanılmaz).</summary>
    [Obsolete("Bilet hesapsız: PlayAsync(progress, ct)")]
    public Task<PlayResult> PlayAsync(string login, string password,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
        => PlayAsync(progress, ct);

    /// <summary>Klasörde oyun süreci çalışıyor mu? Manifestteki <see cref="Manifest.Exe"/> adı
    /// (yoksa varsayılan oyun exe'si) aranır. Hata olursa false döner.</summary>
    public bool IsGameRunning()
    {
        if (this.GameFolder is null) return false;
        // Without a manifest the built-in exe name is used. Any exception from the check reads as
        // not running.
        string exe = this.Manifest?.Exe ?? "TelderenMT2.exe";
        try { return GameLauncher.IsGameRunning(this.GameFolder, exe); }
        catch { return false; }
    }

    /// <summary>Manifestteki toplam düz indirme boyutu (bayt). Kurulum için gerekli alanı
    /// göstermek üzere kullanılır; manifest henüz alınmamışsa 0.</summary>
    public long RequiredInstallBytes =>
        this.Manifest?.TotalSize ?? 0;

    // --- İÇSEL ÇEKİRDEK -------------------------------------------------------------------

    private async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        SetStatus(LauncherPhase.FetchingManifest);
        Manifest m = await _manifestClient.FetchAsync(ct).ConfigureAwait(false);
        Manifest = m;
        return m;
    }

    private async Task<CheckResult> CheckCoreAsync(IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        progress?.Report(new ProgressInfo { Phase = LauncherPhase.FetchingManifest });
        Manifest m = await FetchManifestAsync(ct).ConfigureAwait(false);
        LauncherUpdateInfo lu = SelfUpdater.Evaluate(m, Options.CurrentLauncherVersion);
        string? folder = GameFolder;
        bool installed = folder != null && File.Exists(SafePath.Combine(folder, m.Exe));
        SetStatus(LauncherPhase.Idle);
        return new CheckResult(m, lu, installed);
    }

    private string RequireFolder() =>
        GameFolder ?? throw new LauncherException(LauncherErrorCode.GameFolderInvalid, "oyun klasörü seçilmedi");

    private HashCache Cache(string root)
    {
        if (_cache == null)
        {
            _cache = new HashCache(Options.ResolvedDataDirectory, root);
            _cache.Load();
        }
        return _cache;
    }

    private async Task<VerifyResult> VerifyCoreAsync(bool full, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        string root = RequireFolder();
        Manifest m = Manifest ?? await FetchManifestAsync(ct).ConfigureAwait(false);
        HashCache cache = Cache(root);
        // A quick verify is silently promoted to a full one once FullVerifyInterval has passed
        // since the cache's last full pass. Cached entries therefore never go unchecked
        // indefinitely.
        if (!full && DateTime.UtcNow - cache.LastFullVerifyUtc > Options.FullVerifyInterval)
        {
            full = true; // son tam doğrulamanın üzerinden süre geçti: tam doğrulama
        }
        SetStatus(LauncherPhase.Scanning);
        if (!Directory.Exists(root))
        {
            Directory.CreateDirectory(root);
        }
        VerifyResult result = await Scanner.ScanAsync(root, m, cache, full, Options, progress, ct).ConfigureAwait(false);
        LastVerify = result;
        _lastVerifyUtc = DateTime.UtcNow;
        SetStatus(result.CanLaunch && result.MissingDefaults.Count == 0 ? LauncherPhase.Done : LauncherPhase.Idle);
        return result;
    }

    private async Task<RepairResult> RepairCoreAsync(bool full, IProgress<ProgressInfo>? progress, CancellationToken ct, VerifyResult? before = null)
    {
        string root = RequireFolder();
        // The folder is validated again even when it came through the GameFolder setter, which
        // itself does no validation.
        GameFolderLocator.Validate(root); // sistem dizinine repair yapılmaz
        Manifest m = Manifest ?? await FetchManifestAsync(ct).ConfigureAwait(false);
        before ??= await VerifyCoreAsync(full, progress, ct).ConfigureAwait(false);

        IReadOnlyList<string> quarantined = Array.Empty<string>();
        if (before.ExtraFiles.Count > 0)
        {
            SetStatus(LauncherPhase.Quarantining);
            progress?.Report(new ProgressInfo { Phase = LauncherPhase.Quarantining, FilesTotal = before.ExtraFiles.Count });
            quarantined = await Quarantine.MoveAsync(root, before.ExtraFiles, Options.LockedFileRetryWindow, ct).ConfigureAwait(false);
        }

        // Manifestteki boş klasörler de oluşturulur (moduller/ gibi — oyun bekleyebilir).
        foreach (string d in m.Dirs ?? new List<string>())
        {
            try { Directory.CreateDirectory(SafePath.Combine(root, d)); } catch { /* güvenli yol; klasör zaten varsa yeterli */ }
        }

        // The download list is the files with issues plus missing defaults. A file appearing in
        // both is collapsed by Distinct in DownloadCoreAsync.
        List<ManifestFile> files =
            before.Issues.Select(i => i.File).Concat(before.MissingDefaults).ToList();
        // Byte count is measured before downloading. It reports what still had to be fetched, not
        // the final sizes.
        long bytes = Downloader.RemainingBytes(root, files);
        if (files.Count > 0)
        {
            await DownloadCoreAsync(files, progress, ct).ConfigureAwait(false);
        }
        // Temp parts are cleared after the download. Locked parts are left behind without failing
        // the repair.
        CleanTemp(root, m);

        // The post-repair verify is a quick one. Downloaded non-default files already have cache
        // entries written by the download callback.
        VerifyResult after = await VerifyCoreAsync(false, progress, ct).ConfigureAwait(false);
        return new RepairResult(before, after, files.Count, bytes, quarantined);
    }

    private async Task DownloadCoreAsync(IReadOnlyList<ManifestFile> files, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        string root = RequireFolder();
        Manifest m = Manifest ?? await FetchManifestAsync(ct).ConfigureAwait(false);
        if (files.Count == 0)
        {
            return;
        }
        // Yalnız manifestte/defaults'ta olan ve sha'sı eşleşen dosyaları kabul et; manifestteki
        // kanonik satır kullanılır, tanınmayan satır açıklayıcı bir LauncherException'dır.
        Dictionary<string, ManifestFile> allowed = new(StringComparer.OrdinalIgnoreCase);
        // Later entries with the same path overwrite earlier ones, so a Defaults entry wins over a
        // Files entry for that path.
        foreach (ManifestFile f in m.Files)
        {
            allowed[f.Path] = f;
        }
        foreach (ManifestFile d in m.Defaults ?? new List<ManifestFile>())
        {
            allowed[d.Path] = d;
        }
        // Callers' rows are replaced by the manifest's own rows. A row whose path is unknown or
        // whose sha differs aborts the whole batch before anything is downloaded.
        files = files.Select(f =>
        {
            if (!allowed.TryGetValue(f.Path, out ManifestFile? canonical) || canonical.Sha256 != f.Sha256)
            {
                throw new LauncherException(LauncherErrorCode.ManifestInvalid,
                    "manifestte olmayan dosya: " + f.Path);
            }
            return canonical;
        }).Distinct().ToList();
        bool IsDefault(ManifestFile f) => m.Defaults?.Contains(f) ?? false;
        Directory.CreateDirectory(root);
        // The margin is added on top of the remaining bytes. For example, with 500 MB remaining
        // and a 200 MB margin, 700 MB of free space is required.
        long planned = Downloader.RemainingBytes(root, files) + Options.DiskSpaceMarginBytes;
        long free = GameFolderLocator.FreeSpace(root);
        if (free < planned)
        {
            throw new LauncherException(LauncherErrorCode.DiskFull,
                $"gerekli {Messages.FormatBytes(planned, "tr")}, boş {Messages.FormatBytes(free, "tr")}");
        }
        SetStatus(LauncherPhase.Downloading);
        HashCache cache = Cache(root);
        await _downloader.DownloadAsync(root, m, files,
            (f, dest) =>
            {
                // Default files get no cache entry. Later scans therefore read them from disk
                // again rather than trusting a cached hash.
                if (IsDefault(f)) return; // ilk kurulum dosyaları değiştirilebilsin
                try
                {
                    FileInfo fi = new(dest);
                    // The cache records size and last-write time with the sha, so a later change
                    // to either makes the entry stale.
                    cache.Set(f.Path, fi.Length, fi.LastWriteTimeUtc, f.Sha256);
                }
                catch { /* sonraki doğrulamada yeniden okunur */ }
            }, progress, ct).ConfigureAwait(false);
        // The cache is saved only after the whole batch. If the download throws, entries set so
        // far are not persisted here.
        cache.Save();
    }

    private async Task<int> LaunchCoreAsync(LaunchTicket ticket, VerifyResult? fresh, CancellationToken ct)
    {
        string root = RequireFolder();
        Manifest m = Manifest ?? throw new LauncherException(LauncherErrorCode.ManifestInvalid, "önce CheckAsync");
        // The launcher version is checked again here because LaunchAsync can be called directly,
        // without the PlayAsync check.
        if (SelfUpdater.Evaluate(m, Options.CurrentLauncherVersion).Required)
        {
            throw new LauncherException(LauncherErrorCode.LauncherTooOld);
        }
        VerifyResult? v = fresh;
        if (v == null)
        {
            VerifyResult? cand = LastVerify;
            // A previous verify is reused only if it matches the current manifest version and is
            // at most two minutes old. Otherwise a quick verify runs before launching.
            v = (cand != null && cand.GameVersion == m.GameVersion
                 && DateTime.UtcNow - _lastVerifyUtc <= TimeSpan.FromMinutes(2))
                    ? cand
                    : await VerifyCoreAsync(full: false, progress: null, ct).ConfigureAwait(false);
        }
        // This check also covers a fresh result passed in by PlayAsync, so a manifest change
        // between verify and launch stops the launch.
        if (v.GameVersion != m.GameVersion || !v.CanLaunch)
        {
            throw new LauncherException(LauncherErrorCode.CriticalFilesInvalid);
        }
        SetStatus(LauncherPhase.Launching);
        await ServerStatusFile.TryWriteAsync(_http, Options, root, ct).ConfigureAwait(false);
        int processId = await GameLauncher.LaunchAsync(root, m, ticket, ct).ConfigureAwait(false);
        SetStatus(LauncherPhase.Done);
        return processId;
    }

    private static void CleanTemp(string root, Manifest m)
    {
        try
        {
            // Only files directly in the temp folder are deleted. Subfolders and the folder itself
            // stay.
            string tmp = Downloader.TempDir(root);
            if (!Directory.Exists(tmp))
            {
                return;
            }
            foreach (string f in Directory.EnumerateFiles(tmp))
            {
                try { File.Delete(f); } catch { /* kilitli kalan parça atlanır */ }
            }
        }
        catch { /* geçici klasör silinemese de verify/repair akışı devam edebilsin */ }
    }

    private void SetStatus(LauncherPhase p)
    {
        Raise(() =>
            StatusChanged?.Invoke(this, new StatusEventArgs(
                p,
                Messages.Phase(p, "tr"),
                Messages.Phase(p, "en"))));
    }

    private void Raise(Action a)
    {
        // With no captured context (headless, or built off a UI thread), handlers run
        // synchronously on whatever thread the engine is on.
        if (_sync == null)
        {
            try { a(); }
            catch { /* abonelik hatası engine akışını bozamaz */ }
        }
        else
        {
            // The action travels as the state argument of a static lambda, so no extra closure is
            // allocated per post. Handler exceptions are swallowed on the UI thread as well.
            _sync.Post(static _ =>
            {
                try { ((Action)_!).Invoke(); }
                catch { /* abonelik hatası engine akışını bozamaz */ }
            }, a);
        }
    }

    /// <summary>
    /// Tek-giriş sarmalayıcı: kilit, iptal, hata olay gönderimi ve durum geri dönüşü.
    /// </summary>
    private async Task<T> Run<T>(Func<Task<T>> op, CancellationToken ct)
    {
        // The wait sits outside the try, so the finally releases the gate only after it was really
        // acquired. A cancelled wait throws without releasing a slot it never took, and no status
        // or error event is raised for it.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await op().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            SetStatus(LauncherPhase.Idle);
            throw;
        }
        catch (LauncherException ex) when (ex.Code == LauncherErrorCode.Cancelled)
        {
            SetStatus(LauncherPhase.Idle);
            throw;
        }
        catch (Exception ex)
        {
            // Every failure that reaches callers is a LauncherException. Network-type exceptions
            // become NetworkError, and anything else goes through FileIo.Classify. ErrorOccurred
            // fires once per failed Run, after status switches to Failed.
            LauncherException le =
                ex as LauncherException
                ?? (ex is OperationCanceledException or TimeoutException or HttpRequestException
                        ? new LauncherException(LauncherErrorCode.NetworkError, ex.Message, ex)
                        : FileIo.Classify(ex, null));
            SetStatus(LauncherPhase.Failed);
            Raise(() => ErrorOccurred?.Invoke(this, new LauncherErrorEventArgs(le)));
            // When the caught exception already was a LauncherException, the bare rethrow keeps
            // its original stack trace. Only wrapped or classified errors are thrown as new
            // objects.
            if (le == ex)
            {
                throw;
            }
            throw le;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>İşletim düzeyi kaynakları bırak.</summary>
    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}
