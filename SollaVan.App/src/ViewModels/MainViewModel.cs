/*
 * Drives the launcher's main window: it turns launcher-engine events into a small state machine
 * (Busy, Update, Play, Running, Retry), formats progress and status text, runs the news carousel
 * and server-status polling, and handles the registration form and saved settings. Engine Progress
 * and GameExited events are marshalled onto the UI dispatcher before they change any property.
 * After construction the host calls StartAsync, which starts the news and status loads, the
 * 30-second status timer, an optional folder prompt and then a quick file check. Every visible
 * text is rebuilt from State plus the stored phase key and arguments, so a language change only
 * has to call RefreshTexts.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using SollaVan.App.Engine;
using SollaVan.App.Localization;
using SollaVan.App.Services;
using SollaVan.Core;

namespace SollaVan.App.ViewModels;

/// <summary>
/// Setters use the bool returned by Set to run follow-up work, such as raising derived properties
/// or refreshing texts, only when a new value was stored.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly ILauncherEngine _engine;
    private readonly SiteApi _api;
    private readonly Dispatcher _ui;
    /// <summary>
    /// One token source is passed to every engine call: check, update, launch and register.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private MainState _state;
    private Themes.ThemeAssets _theme = new(3, null);
    private double _progress;
    private bool _indeterminate;
    private bool _isError;
    /// <summary>
    /// Latest progress snapshot with byte counts, read by BuildStats and BuildChips. Ready and
    /// ResetProgress set it to null so old numbers disappear.
    /// </summary>
    private EngineProgress? _last;
    /// <summary>
    /// Smoothed transfer speed in bytes per second, where 0 means unknown. It is reset at the start
    /// of each check and update.
    /// </summary>
    private double _speedEma;
    /// <summary>
    /// Lets the very first RunCheckAsync run even when State already reads Busy; after that, a call
    /// made while Busy is dropped.
    /// </summary>
    private bool _bootCheckDone;
    private readonly DispatcherTimer _newsTimer;
    private readonly DispatcherTimer _statusTimer;
    private ServerStatus? _status;
    private bool _statusKnown;
    private DateTime _statusAt;
    /// <summary>
    /// Local player-count samples (UTC time, count), loaded on first use. They are only needed when
    /// the site sends no history.
    /// </summary>
    private List<(DateTime T, int N)>? _samples;
    private bool _regAccept;
    private bool _regBusy;
    private bool _regDone;
    /// <summary>
    /// Login of an account registered in this session. While it is set, Ready shows the
    /// account-ready phase instead of the plain ready phase; a successful launch clears it.
    /// </summary>
    private string? _accountReadyLogin;
    private string _page = "home";
    private string _launchError = "";
    /// <summary>
    /// -1 means no card is selected, which CurrentNews reports as null.
    /// </summary>
    private int _newsIndex = -1;
    private bool _newsLoading = true;
    private List<NewsCard> _newsTop = [];
    private string _serverText = "";
    private string _playersText = "—";
    private string _statusUpdated = "";

    public AppSettings Settings { get; }

    public MainViewModel(ILauncherEngine engine, SiteApi api, AppSettings settings)
    {
        _engine = engine;
        _api = api;
        Settings = settings;
        _ui = Application.Current.Dispatcher;
        // Engine callbacks may arrive on any thread; BeginInvoke queues them on the UI dispatcher,
        // so bound properties only change on the UI thread and in arrival order.
        _engine.Progress += p => _ui.BeginInvoke(() => OnProgress(p));
        _engine.GameExited += () => _ui.BeginInvoke(OnGameExited);
        // Detection only runs when nothing is saved and the engine doesn't manage its own folder.
        // If detection fails, the executable's folder is used with its trailing backslash trimmed.
        if (string.IsNullOrWhiteSpace(Settings.GameDirectory) && !_engine.ManagedFolder)
            Settings.GameDirectory = _engine.DetectGameDirectory()
                                     ?? AppContext.BaseDirectory.TrimEnd('\\');
        // The engine gets the saved directory on every start, even in managed mode.
        _engine.GameDirectory = Settings.GameDirectory;

        if (string.IsNullOrEmpty(Settings.Language))
            Settings.Language = Loc.Detect();
        // Loc raises PropertyChanged on language change, and the handler below re-translates every
        // text property.
        Loc.I.SetLanguage(Settings.Language);
        Loc.I.PropertyChanged += (_, _) => RefreshTexts(); // dil değişince tüm metinler yeniden çevrilir

        NavCommand = new RelayCommand(p => Page = p as string ?? "home");
        // Fire-and-forget: the methods OnMainAsync calls catch their own failures. CanExecute
        // follows MainEnabled and is re-queried on every State change.
        MainCommand = new RelayCommand(_ => _ = OnMainAsync(), _ => MainEnabled);
        // A full check updates outdated files straight away, whatever the AutoUpdate setting says.
        RepairCommand = new RelayCommand(_ => _ = RunCheckAsync(full: true),
            _ => !IsBusy && State != MainState.Running);
        OpenCommand = new RelayCommand(p => { if (p is string url) SiteApi.Open(url); });
        NextNewsCommand = new RelayCommand(_ => MoveNews(1), _ => News.Count > 1);
        PrevNewsCommand = new RelayCommand(_ => MoveNews(-1), _ => News.Count > 1);
        SelectNewsCommand = new RelayCommand(p => { if (p is NewsCard c) NewsIndex = News.IndexOf(c); });
        // Uses the card passed in, then the current card, and finally the site's news page.
        OpenNewsCommand = new RelayCommand(p => SiteApi.Open((p as NewsCard ?? CurrentNews)?.Item.Url ?? $"{AccountClient.BaseUrl}/haberler"));
        RegisterCommand = new RelayCommand(_ => _ = RegisterAsync(), _ => !RegBusy);
        RegisterAgainCommand = new RelayCommand(_ =>
        {
            RegDone = false;
            RegLogin = RegEmail = RegSocial = "";
            RegAccept = false;
            // Passwords aren't held as properties, so the view clears its own password boxes
            // through this callback.
            ClearPasswords?.Invoke();
        });
        // The carousel moves forward every 7 seconds. The NewsIndex setter restarts this timer, so
        // a manual move also gets the full interval.
        _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _newsTimer.Tick += (_, _) => MoveNews(1);
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Polls every 30 seconds. StartAsync starts the timer and Demo stops it.
        _statusTimer.Tick += async (_, _) => await LoadStatusAsync();
        // Fills the button and phase text before the first engine event arrives; the phase key
        // starts as connecting.
        RefreshTexts();
    }

    public RelayCommand NavCommand { get; }
    public RelayCommand MainCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand NextNewsCommand { get; }
    public RelayCommand PrevNewsCommand { get; }
    public RelayCommand SelectNewsCommand { get; }
    public RelayCommand OpenNewsCommand { get; }
    public RelayCommand RegisterCommand { get; }
    public RelayCommand RegisterAgainCommand { get; }

    public event Action<OnPlayAction>? GameLaunched;
    public event Action? GameClosed;

    public string EndpointBadge { get; set; } = "";

    public Themes.ThemeAssets Theme
    {
        get => _theme;
        set
        {
            // ThemeNumber is derived from the theme, so it is raised only when a different theme
            // object was stored.
            if (Set(ref _theme, value))
                Raise(nameof(ThemeNumber));
        }
    }

    public int ThemeNumber => _theme.Number;

    /// <summary>
    /// Puts the view model into a fixed preset for screenshots. It stops status polling so live
    /// data can't overwrite the preset, and it clears registration and account-ready state so one
    /// preset doesn't leak into the next. An unknown name only does this reset.
    /// </summary>
    public void Demo(string state)
    {
        _statusTimer.Stop();
        _accountReadyLogin = null;
        RegDone = false; RegError = ""; RegField = "";
        switch (state)
        {
            case "idle": // check in progress — live progress visible once on Home
                IsError = false;
                State = MainState.Busy;
                // The smoothing is seeded with the same value as the sample, so OnProgress keeps
                // it: 310e6 × 0.85 + 310e6 × 0.15 = 310e6. The bar shows 856,000,000 /
                // 2,254,857,830 ≈ 38 %.
                _speedEma = 310_000_000;
                OnProgress(new EngineProgress(EnginePhase.Verifying, 856_000_000, 2_254_857_830, 310_000_000, 536, 1412, "pack/root.epk"));
                RefreshTexts();
                Page = "home";
                break;
            case "updating":
                IsError = false;
                State = MainState.Busy;
                _speedEma = 18_400_000;
                OnProgress(new EngineProgress(EnginePhase.Downloading, 1_288_490_189, 2_254_857_830, 18_400_000, 812, 1412, "pack/season2.epk"));
                _speedEma = 18_400_000;
                RefreshTexts();
                Page = "home";
                break;
            case "ready":
                IsError = false;
                // Ready ends in State Play, with a full bar and the ready phase.
                Ready();
                Page = "home";
                break;
            case "error":
                Fail("phase.error.net");
                Page = "home";
                break;
            case "settings":
                Ready();
                Page = "settings";
                break;
            case "news":
                Ready();
                Page = "news";
                break;
            case "shop":
                Ready();
                Page = "shop";
                break;
            case "support":
                Ready();
                Page = "support";
                break;
            case "running":
                Ready();
                // The running phase is set before State, so the button and phase text change
                // together.
                SetPhase("phase.running");
                State = MainState.Running;
                Page = "home";
                break;
            case "register":
                Ready();
                RegDone = false;
                Page = "register";
                break;
            case "register-error":
                Ready();
                RegDone = false;
                Page = "register";
                RegLogin = "ejderha"; RegEmail = "oyuncu@ornek"; RegSocial = "1234567";
                // must mirror Register()'s own messages so the screenshot is what the player sees
                RegError = RegMessage("email_invalid");
                RegField = "email";
                break;
            case "register-done":
                Ready();
                Page = "register";
                // Repeats the success path of RegisterAsync, so Ready and the phase line show the
                // account-ready message.
                _accountReadyLogin = "ejderha07";
                RegDoneText = Loc.I.F("reg.done", "ejderha07");
                RegDone = true;
                SetPhase("phase.accountready", "ejderha07");
                break;
        }
    }

    // ------------------------------------------------------------- page/state

    public string Page
    {
        get => _page;
        set => Set(ref _page, value);
    }

    public MainState State
    {
        get => _state;
        set
        {
            // On a real change, the texts are rebuilt for the new state, the derived flags are
            // raised, and WPF re-evaluates the commands' CanExecute.
            if (Set(ref _state, value))
            {
                RefreshTexts();
                Raise(nameof(MainEnabled));
                Raise(nameof(IsReady));
                Raise(nameof(PlayTag));
                InvalidateCommands();
            }
        }
    }

    /// <summary>
    /// The main button is enabled in Update, Play and Retry, and in any other state that isn't Busy
    /// or Running.
    /// </summary>
    public bool MainEnabled => State is not (MainState.Busy or MainState.Running);
    public string? PlayTag => State switch
    {
        MainState.Update => "update",
        MainState.Play => "ready",
        _ => null,
    };
    public bool IsReady => State == MainState.Play;
    public bool IsBusy => State == MainState.Busy;

    public string MainText
    {
        get => _mainText;
        private set => Set(ref _mainText, value);
    }

    // The status under the bar — reacts to every engine phase.
    public string PhaseText
    {
        get => _phaseText;
        private set => Set(ref _phaseText, value);
    }

    public string StatsText
    {
        get => _statsText;
        private set => Set(ref _statsText, value);
    }

    public string FileText
    {
        get => _fileText;
        private set => Set(ref _fileText, value);
    }

    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    public bool Indeterminate
    {
        get => _indeterminate;
        private set => Set(ref _indeterminate, value);
    }

    public bool IsError
    {
        get => _isError;
        private set => Set(ref _isError, value);
    }

    /// <summary>
    /// The phase is stored as a key with arguments rather than as final text, so RefreshTexts can
    /// translate it again after a language change.
    /// </summary>
    private void SetPhase(string key, params object[] args)
    {
        _phaseKey = key;
        _phaseArgs = args;
        RefreshTexts();
    }

    private void OnProgress(EngineProgress p)
    {
        // Login and launch carry no byte counts. The bar becomes a spinner, stats and file text
        // are cleared, and the method returns before touching speed, _last or Progress.
        if (p.Phase is EnginePhase.LoggingIn or EnginePhase.Launching)
        {
            Indeterminate = true;
            SetPhase(p.Phase == EnginePhase.LoggingIn ? "phase.login" : "phase.launching");
            StatsText = ""; FileText = "";
            return;
        }
        if (p.BytesPerSecond > 0)
            _speedEma = _speedEma <= 0 ? p.BytesPerSecond : _speedEma * 0.85 + p.BytesPerSecond * 0.15;
        _last = p;
        // A total of zero or less means the size is unknown: the bar becomes indeterminate and
        // Progress is 0. The clamp keeps Progress in 0..1 even if the done count passes the total.
        Indeterminate = p.TotalBytes <= 0;
        Progress = p.TotalBytes > 0 ? Math.Clamp((double)p.DoneBytes / p.TotalBytes, 0, 1) : 0;
        // In the Verifying and Downloading phases the whole text set is rebuilt, including the button
        // label. Other phases only refresh the stats and chips, which is cheaper on frequent
        // ticks.
        if (p.Phase is EnginePhase.Verifying or EnginePhase.Downloading) RefreshTexts();
        else { StatsText = BuildStats(); BuildChips(); }
        // Any phase not listed here shows the verifying text.
        SetPhase(p.Phase switch
        {
            EnginePhase.Connecting => "phase.connecting",
            EnginePhase.Verifying => "phase.verifying",
            EnginePhase.Downloading => "phase.downloading",
            EnginePhase.Applying => "phase.applying",
            EnginePhase.SelfUpdate => "phase.selfupdate",
            EnginePhase.Migrating => "phase.migrate",
            _ => "phase.verifying",
        });
        // A null file name becomes an empty line.
        FileText = p.CurrentFile ?? "";
    }

    private void RefreshTexts()
    {
        var l = Loc.I;
        // Any state not listed here leaves the button label empty.
        MainText = State switch
        {
            MainState.Busy => BusyButtonText(),
            MainState.Update => l["btn.update"],
            MainState.Play => l["btn.play"],
            MainState.Running => l["btn.running"],
            MainState.Retry => l["btn.retry"],
            _ => "",
        };
        // Arguments of type long are shown through Bytes, so a size becomes something like "2.1
        // GB"; other arguments pass through unchanged.
        PhaseText = _phaseArgs.Length == 0
            ? l[_phaseKey]
            : l.F(_phaseKey, _phaseArgs.Select(a => a is long b ? (object)Bytes(b) : a).ToArray());
        StatsText = BuildStats();
        BuildChips();
        // Dates are frozen at card creation; the text isn't an observable
        // binding, so it snapshots the language. Refresh it explicitly.
        foreach (var card in News)
            card.RefreshDate();
        RefreshServerText();
    }

    private string BuildStats()
    {
        // Stats appear only while Busy and only when a real total is known.
        if (State != MainState.Busy || _last == null || _last.TotalBytes <= 0) return "";
        var p = _last;
        var parts = new List<string> { $"{Bytes(p.DoneBytes)} / {Bytes(p.TotalBytes)}" };
        if (_speedEma > 0)
        {
            parts.Add($"{Bytes((long)_speedEma)}/s");
            // Time left is remaining bytes divided by the smoothed speed. For example, 1,000 MB
            // left at 20 MB/s gives 50 seconds.
            var rest = TimeSpan.FromSeconds((p.TotalBytes - p.DoneBytes) / _speedEma);
            parts.Add(Eta(rest));
        }
        return string.Join("  ·  ", parts);
    }

    public string SizeText { get => _sizeText; private set => Set(ref _sizeText, value); }
    public string SpeedText { get => _speedText; private set => Set(ref _speedText, value); }
    public string EtaText { get => _etaText; private set => Set(ref _etaText, value); }
    public string PercentText { get => _percentText; private set => Set(ref _percentText, value); }
    public string ProgressLine { get => _progressLine; private set => Set(ref _progressLine, value); }

    private void BuildChips()
    {
        var l = Loc.I;
        // Same condition as BuildStats, so the chips and the stats line appear and disappear
        // together.
        bool hasNums = State == MainState.Busy && _last != null && _last.TotalBytes > 0;
        SizeText = hasNums ? $"{Bytes(_last!.DoneBytes)} / {Bytes(_last.TotalBytes)}" : "";
        SpeedText = hasNums && _speedEma > 0 ? $"{Bytes((long)_speedEma)}/s" : "";
        EtaText = hasNums && _speedEma > 0
            ? Eta(TimeSpan.FromSeconds((_last!.TotalBytes - _last.DoneBytes) / _speedEma))
            : "";
        // Trailing ellipsis, dots and spaces are removed so the phase fits as the first segment of
        // the joined line.
        var phase = PhaseText.TrimEnd('…', '.', ' ');
        ProgressLine = hasNums
            ? string.Join("  ·  ", new[] { phase, Progress.ToString("P0", l.Culture), SizeText, SpeedText, EtaText }
                .Where(x => x.Length > 0))
            : PhaseText;
        // Play and Running show 100 %; any other non-busy state shows nothing.
        PercentText = hasNums ? Progress.ToString("P0", l.Culture)
            : (State == MainState.Play || State == MainState.Running) ? 1.0.ToString("P0", l.Culture) : "";
    }

    /// <summary>
    /// Uses binary units with the UI culture's decimal separator. For example, 2,254,857,830 B
    /// gives "2.1 GB", 5,000,000 B gives "4.8 MB", 150 MiB drops the decimal and gives "150 MB",
    /// and 1,500 B gives "1 KB".
    /// </summary>
    public static string Bytes(long b)
    {
        var culture = Loc.I.Culture;
        if (b >= 1024L * 1024 * 1024)
            return (b / 1073741824.0).ToString("0.0", culture) + " GB";
        if (b >= 1024 * 1024)
            return (b / 1048576.0).ToString(b >= 100L * 1024 * 1024 ? "0" : "0.0", culture) + " MB";
        if (b >= 1024)
            return (b / 1024.0).ToString("0", culture) + " KB";
        return b + " B";
    }

    /// <summary>
    /// Under a minute the time is shown as whole seconds, at least 1, so it never reads 0. From a
    /// minute up it is shown as minutes rounded up, so 61 seconds reads as 2 minutes.
    /// </summary>
    private static string Eta(TimeSpan t)
    {
        var l = Loc.I;
        return t.TotalSeconds < 60
            ? l.F("eta.sec", Math.Max(1, (int)t.TotalSeconds))
            : l.F("eta.min", (int)Math.Ceiling(t.TotalMinutes));
    }

    /// <summary>Target update button label by phase; tr | en from Loc.</summary>
    private string BusyButtonText()
    {
        var l = Loc.I;
        // A percentage is shown only when the bar is determinate and strictly between 0 and 1.
        // Otherwise the format argument is empty and Trim removes the leftover space.
        bool pct = !Indeterminate && Progress > 0 && Progress < 1;
        string P() => pct ? Progress.ToString("P0", l.Culture) : "";
        // This switch is keyed on _phaseKey, so these keys must match the ones SetPhase is given.
        // Any other key shows the connecting label.
        return _phaseKey switch
        {
            "phase.connecting" => l["btn.connecting"],
            "phase.verifying" => l.F("btn.verifying", P()).Trim(),
            "phase.downloading" => l.F("btn.updating", P()).Trim(),
            "phase.applying" or "phase.selfupdate" => l.F("btn.updating", "").Trim(),
            "phase.login" or "phase.launching" => l["btn.starting"],
            _ => l["btn.connecting"],
        };
    }

    /// <summary>
    /// Set by the view. It receives the current directory and returns the chosen path, or null or
    /// blank to keep the current one.
    /// </summary>
    public Func<string, string?>? FolderPicker { get; set; }

    // ----------------------------------------------------------------- actions

    public async Task StartAsync()
    {
        // News and status are fire-and-forget, so they don't hold up the file check.
        _ = LoadNewsAsync();
        _ = LoadStatusAsync();
        _statusTimer.Start();
        // The prompt appears only for an unmanaged folder that the engine doesn't recognise as a
        // game folder, and only when the view supplied a picker.
        if (!_engine.ManagedFolder && !_engine.IsGameFolder(Settings.GameDirectory) && FolderPicker != null)
        {
            // First run and nothing found → ask where the game is.
            var picked = FolderPicker.Invoke(Settings.GameDirectory);
            if (!string.IsNullOrWhiteSpace(picked) && picked != Settings.GameDirectory)
                GameDirectoryNoCheck(picked!);
        }
        await RunCheckAsync(full: false);
    }

    private void GameDirectoryNoCheck(string dir)
    {
        Settings.GameDirectory = dir;
        Settings.Save();
        _engine.GameDirectory = dir;
        Raise(nameof(GameDirectory));
    }

    private async Task OnMainAsync()
    {
        // Busy and Running are left out; the button is disabled in those states anyway.
        switch (State)
        {
            case MainState.Retry:
                await RunCheckAsync(full: false);
                break;
            case MainState.Update:
                await RunUpdateAsync();
                break;
            case MainState.Play:
                await PlayAsync();
                break;
        }
    }

    private async Task RunCheckAsync(bool full)
    {
        // While Busy, further calls return at once so checks and updates never overlap. The very
        // first call gets through regardless.
        if (IsBusy && _bootCheckDone) return;
        _bootCheckDone = true;
        IsError = false;
        State = MainState.Busy;
        _speedEma = 0;
        try
        {
            // The directory is applied again before each check, in case it changed since the last
            // one.
            _engine.GameDirectory = Settings.GameDirectory;
            var result = await _engine.CheckAsync(full, _cts.Token);
            // A managed engine may settle its folder during the check, so both folder bindings are
            // refreshed.
            if (_engine.ManagedFolder)
            {
                Raise(nameof(GameDirectory));
                Raise(nameof(InstallFolder));
            }
            if (!result.Ok)
            {
                // The code "net" maps to the network message. Any other code, or "?" when it is
                // null, is passed as the argument of the generic error.
                Fail(result.Error == "net" ? "phase.error.net" : "phase.error.generic", result.Error ?? "?");
                return;
            }
            if (result.OutdatedFiles > 0)
            {
                // Repair or auto-update goes straight into the update while still Busy. Otherwise
                // the file count and download size are shown and the button offers Update.
                if (Settings.AutoUpdate || full)
                    await RunUpdateCoreAsync();
                else
                {
                    ResetProgress();
                    SetPhase("phase.updateavail", result.OutdatedFiles, result.BytesToDownload);
                    State = MainState.Update;
                }
                return;
            }
            Ready();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Fail("phase.error.generic", ex.Message);
        }
    }

    private async Task RunUpdateAsync()
    {
        IsError = false;
        State = MainState.Busy;
        try { await RunUpdateCoreAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail("phase.error.generic", ex.Message); }
    }

    /// <summary>
    /// Used by both RunCheckAsync and RunUpdateAsync, and the caller sets Busy. Cancellation is
    /// rethrown to the caller's handler; any other failure ends in Fail here.
    /// </summary>
    private async Task RunUpdateCoreAsync()
    {
        _speedEma = 0;
        try
        {
            await _engine.UpdateAsync(_cts.Token);
            Ready();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Fail("phase.error.generic", ex.Message); }
    }

    /// <summary>
    /// The bar is shown full, and an account-ready message takes priority over the plain ready
    /// phase.
    /// </summary>
    private void Ready()
    {
        IsError = false;
        Progress = 1;
        Indeterminate = false;
        FileText = "";
        _last = null;
        if (_accountReadyLogin != null)
            SetPhase("phase.accountready", _accountReadyLogin);
        else
            SetPhase("phase.ready");
        State = MainState.Play;
    }

    private void ResetProgress()
    {
        // Unlike Ready, this empties the bar and leaves State to the caller.
        Progress = 0;
        Indeterminate = false;
        FileText = "";
        _last = null;
    }

    private void Fail(string key, params object[] args)
    {
        // Progress is reset and the error key set before State changes, so the State setter
        // renders the error text along with the Retry button.
        ResetProgress();
        IsError = true;
        SetPhase(key, args); // hata satırı PhaseText'e bağlı — aksi halde eski durum metni kalıyordu
        State = MainState.Retry;
    }

    public string LaunchError { get => _launchError; set => Set(ref _launchError, value); }

    private async Task PlayAsync()
    {
        LaunchError = "";
        // While launching, LoggingIn and Launching events from the engine drive the spinner.
        State = MainState.Busy;
        try
        {
            var r = await _engine.LaunchAsync(_cts.Token);
            Indeterminate = false;
            if (!r.Ok)
            {
                Fail("phase.error.generic", r.Error ?? "?");
                return;
            }
            ResetProgress();
            Progress = 1;
            // Clears the account-ready login so the next Ready shows the plain ready phase.
            _accountReadyLogin = null;
            SetPhase("phase.running");
            State = MainState.Running;
            // The OnPlay setting goes with the event, so the view decides what happens to the
            // window.
            GameLaunched?.Invoke(Settings.OnPlay);
        }
        catch (OperationCanceledException) { Ready(); }
        catch (Exception ex) { Fail("phase.error.generic", ex.Message); }
    }

    private void OnGameExited()
    {
        // Exit events that arrive outside Running are ignored, for example after a failed launch
        // or a demo preset.
        if (State != MainState.Running) return;
        SetPhase("phase.ready");
        State = MainState.Play;
        GameClosed?.Invoke();
    }

    // -------------------------------------------------------------------- news

    public ObservableCollection<NewsCard> News { get; } = [];

    public int NewsIndex
    {
        get => _newsIndex;
        set
        {
            // The index wraps in both directions: with 5 cards, -1 becomes ((-1 % 5) + 5) % 5 = 4,
            // and 5 becomes 0. An empty list forces -1.
            value = News.Count == 0 ? -1 : ((value % News.Count) + News.Count) % News.Count;
            if (Set(ref _newsIndex, value))
            {
                // Only a real change restarts the auto-advance timer and updates CurrentNews.
                Raise(nameof(CurrentNews));
                _newsTimer.Stop();
                _newsTimer.Start();
            }
        }
    }

    public NewsCard? CurrentNews => _newsIndex >= 0 && _newsIndex < News.Count ? News[_newsIndex] : null;

    public bool NewsLoading
    {
        get => _newsLoading;
        set => Set(ref _newsLoading, value);
    }

    /// <summary>
    /// Computed from NewsLoading and the collection, so LoadNewsAsync raises it by hand after
    /// filling the list.
    /// </summary>
    public bool NewsEmpty => !NewsLoading && News.Count == 0;

    public List<NewsCard> NewsTop
    {
        get => _newsTop;
        private set => Set(ref _newsTop, value);
    }

    /// <summary>
    /// Gives each card one of four fallback image slots. The slot comes from groups of title
    /// keywords, matched after lowercasing with Turkish culture; titles that match no group use the
    /// string hash modulo 4, and since string hashes are randomized per process, that slot can
    /// change between launches.
    /// </summary>
    private void AssignFallbacks()
    {
        int prev = -1, prev2 = -1;
        foreach (var n in News)
        {
            var t = n.Title.ToLower(new System.Globalization.CultureInfo("tr-TR"));
            var type = t.Contains("sürüm") || t.Contains("yama") || t.Contains("güncelle") || t.Contains("bakım") ? 0
                : t.Contains("etkinlik") || t.Contains("turnuva") || t.Contains("düello") || t.Contains("exp") ? 1
                : t.Contains("zindan") || t.Contains("patron") || t.Contains("kule") || t.Contains("boss") ? 2
                : t.Contains("köy") || t.Contains("meydan") || t.Contains("npc") || t.Contains("düşüş") ? 3
                : Math.Abs(t.GetHashCode()) % 4;
            // This loop has an empty body. It steps the slot forward, at most four times, until it
            // differs from both previous cards: with prev 1, prev2 2 and type 1, the slot goes 1 →
            // 2 → 3.
            for (int k = 0; k < 4 && (type == prev || type == prev2); k++, type = (type + 1) % 4) ;
            n.FallbackIndex = type;
            prev2 = prev; prev = type;
        }
    }

    private void MoveNews(int d)
    {
        // Does nothing with zero or one card.
        if (News.Count > 1) NewsIndex = _newsIndex + d;
    }

    public async Task LoadNewsAsync()
    {
        NewsLoading = true;
        // News is requested in the current UI language; SelectedLanguage calls this again after a
        // switch.
        var items = await _api.GetNewsAsync(Loc.I.Lang);
        News.Clear();
        foreach (var n in items) News.Add(new NewsCard(n));
        NewsLoading = false; // bu olmadan liste dolsa da metin sonsuza kadar "YÜKLENİYOR" kalıyordu
        Raise(nameof(NewsEmpty));
        AssignFallbacks();
        // The first four cards also form the top list.
        NewsTop = News.Take(4).ToList();
        _newsIndex = -1; // reset so the NewsIndex set always fires (kart/ok görselleri bağlı)
        NewsIndex = 0;
        // Images download one at a time after the list is already shown. The loop runs over a
        // copy, so a reload that clears News during an await doesn't break the enumeration.
        foreach (var card in News.ToList())
        {
            if (string.IsNullOrEmpty(card.Item.Image)) continue;
            var bytes = await _api.GetBytesAsync(card.Item.Image!);
            if (bytes == null) continue;
            try
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                // OnLoad decodes everything at EndInit, so the stream isn't needed afterwards.
                // DecodePixelWidth caps memory use, and Freeze makes the bitmap immutable and
                // usable across threads.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.StreamSource = new System.IO.MemoryStream(bytes);
                bi.DecodePixelWidth = 1200;
                bi.EndInit();
                bi.Freeze();
                card.Image = bi;
            }
            catch { }
        }
    }

    // ----------------------------------------------------------------- status

    public bool? ServerOnline => _statusKnown ? (_status?.Online ?? false) : null;
    public string ServerText { get => _serverText; private set => Set(ref _serverText, value); }
    public string PlayersText { get => _playersText; private set => Set(ref _playersText, value); }
    public string StatusUpdated { get => _statusUpdated; private set => Set(ref _statusUpdated, value); }

    public ObservableCollection<ChannelVm> Channels { get; } = [];

    public ObservableCollection<double> History { get; } = [];

    public async Task LoadStatusAsync()
    {
        // A null result makes the text read "unknown". _statusKnown becomes true after the first
        // attempt, whether or not it succeeded.
        _status = await _api.GetStatusAsync();
        _statusKnown = true;
        _statusAt = DateTime.Now;
        Raise(nameof(ServerOnline));
        var chs = _status?.Channels ?? [];
        while (Channels.Count > chs.Count) Channels.RemoveAt(Channels.Count - 1);
        for (int i = 0; i < chs.Count; i++)
        {
            if (i < Channels.Count) Channels[i].Update(chs[i]);
            else Channels.Add(new ChannelVm(chs[i]));
        }
        Raise(nameof(HasChannels));
        UpdateHistory();
        RefreshServerText();
    }

    /// <summary>
    /// Samples are kept in the user's local app-data folder, so they persist between runs.
    /// </summary>
    private static string HistoryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SollaVan", "cevrimici-24s.json");

    /// <summary>
    /// Last-24h 30-minute averages. Uses site history[] when present; otherwise builds from local samples.
    /// </summary>
    private void UpdateHistory()
    {
        IEnumerable<double> data;
        var hist = _status?.History;
        // If the site sends two or more points, they are used as they are.
        if (hist is { Count: >= 2 })
        {
            data = hist.Select(x => (double)x);   // site sampled 30m — don't double-bucket client-side
        }
        else
        {
            _samples ??= LoadSamples();
            // Only online polls add a sample; offline polls leave a gap.
            if (_status is { Online: true })
                _samples.Add((DateTime.UtcNow, _status.Players));
            // Samples older than 24 hours are dropped before saving and bucketing.
            _samples.RemoveAll(x => x.T < DateTime.UtcNow.AddHours(-24));
            if (!AppSettings.Volatile) SaveSamples(_samples);
            // Each sample goes into a bucket by its age in 30-minute slots: 45 minutes old gives
            // key 1, and 10 minutes old gives key 0. Sorting by descending key puts the oldest
            // bucket first. Empty slots produce no point, so gaps collapse.
            data = _samples.GroupBy(x => (int)((DateTime.UtcNow - x.T).TotalMinutes / 30))
                .OrderByDescending(g => g.Key)
                .Select(g => g.Average(x => (double)x.N));
        }
        var list = data.ToList();
        History.Clear();
        foreach (var v in list) History.Add(v);
        Raise(nameof(HasHistory));
    }

    /// <summary>
    /// A chart needs at least two points.
    /// </summary>
    public bool HasHistory => History.Count >= 2;

    private static List<(DateTime T, int N)> LoadSamples()
    {
        try
        {
            // Each stored entry is a [time, count] pair; entries of any other length are skipped.
            // Any read or parse failure gives an empty list.
            return (JsonSerializer.Deserialize<List<long[]>>(File.ReadAllText(HistoryFile)) ?? [])
                .Where(a => a.Length == 2).Select(a => (DateTime.FromBinary(a[0]), (int)a[1])).ToList();
        }
        catch { return []; }
    }

    private static void SaveSamples(List<(DateTime T, int N)> s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)!);
            // ToBinary keeps the DateTime kind, so UTC samples read back as UTC.
            File.WriteAllText(HistoryFile, JsonSerializer.Serialize(s.Select(x => new long[] { x.T.ToBinary(), x.N })));
        }
        catch { }
    }

    public bool HasChannels => Channels.Count > 0;
    public bool HasStatus => _status != null;

    private void RefreshServerText()
    {
        var l = Loc.I;
        // Channel texts are re-translated here as well, since this runs on every language change.
        foreach (var c in Channels) c.Refresh();

        // The local poll time is shown as hours and minutes in the UI culture.
        StatusUpdated = _statusKnown
            ? l.F("status.updated", _statusAt.ToString("HH:mm", l.Culture))
            : "";
        // Three outcomes: no attempt yet shows checking, a failed fetch shows unknown, and
        // otherwise online or offline with a player count.
        if (!_statusKnown) { ServerText = l["status.checking"]; PlayersText = "—"; return; }
        if (_status == null) { ServerText = l["status.unknown"]; PlayersText = "—"; return; }
        PlayersText = _status.Online ? _status.Players.ToString("N0", l.Culture) : "0";
        ServerText = _status.Online
            ? l["status.online"] + "  ·  " + l.F("status.players", _status.Players.ToString("N0", l.Culture))
            : l["status.offline"];
    }

    /// <summary>
    /// The phase key starts at connecting, so the first RefreshTexts shows the connecting button
    /// label.
    /// </summary>
    private string _mainText = "", _phaseText = "", _statsText = "", _fileText = "", _phaseKey = "phase.connecting", _sizeText = "", _speedText = "", _etaText = "", _percentText = "", _progressLine = "";
    private object[] _phaseArgs = [];

    // --------------------------------------------------------------- register

    public string RegLogin { get => _regLogin; set { if (Set(ref _regLogin, value)) ClearRegError(); } }
    public string RegEmail { get => _regEmail; set { if (Set(ref _regEmail, value)) ClearRegError(); } }
    public string RegSocial { get => _regSocial; set { if (Set(ref _regSocial, value)) ClearRegError(); } }
    public bool RegAccept { get => _regAccept; set { if (Set(ref _regAccept, value)) ClearRegError(); } }
    public string RegError { get => _regError; private set => Set(ref _regError, value); }
    public string RegField { get => _regField; private set => Set(ref _regField, value); }
    public bool RegBusy { get => _regBusy; private set => Set(ref _regBusy, value); }
    public bool RegDone { get => _regDone; set => Set(ref _regDone, value); }
    public string RegDoneText { get => _regDoneText; private set => Set(ref _regDoneText, value); }
    /// <summary>
    /// Set by the view, which reads its password boxes only when called. The default returns two
    /// empty strings.
    /// </summary>
    public Func<(string, string)> RegPasswords { get; set; } = () => ("", "");
    public Action? ClearPasswords { get; set; }

    /// <summary>
    /// Editing clears the old error — it explains the typed values, which are now
    /// different, and a stale banner also highlights a field the player is already
    /// correcting. The server re-checks everything, so this is purely UX.
    /// </summary>
    private void ClearRegError()
    {
        if (RegError.Length == 0) return;
        RegError = "";
        RegField = "";
    }

    /// <summary>Translated message for a server error code; falls back to the server's own text.</summary>
    private string RegMessage(string code, string? serverText = null)
    {
        // Builds a key such as "reg.err.email_invalid", with a null code treated as "server". A
        // lookup that returns the key itself counts as a missing translation.
        var key = "reg.err." + (code ?? "server");
        var text = Loc.I[key];
        if (text != key) return text;          // known code → our (translated) copy
        if (!string.IsNullOrWhiteSpace(serverText)) return serverText!;
        return Loc.I["reg.err.server"];
    }

    private async Task RegisterAsync()
    {
        // The passwords are read only at submit time, from the view.
        var (p1, p2) = RegPasswords();
        var req = new RegisterRequest(RegLogin, p1, p2, RegEmail, RegSocial, RegAccept);

        // Client pre-checks mirror the server's rules exactly, so common mistakes never cost a round trip.
        var pre = AccountClient.Validate(req);
        if (pre != null)
        {
            // Only the first failing rule is reported, with its field highlighted, and no request
            // is sent.
            RegError = RegMessage(pre.Code);
            RegField = pre.Field ?? "";
            return;
        }

        // RegisterCommand's CanExecute checks RegBusy, so the form can't be submitted twice while
        // a request is running.
        RegBusy = true;
        RegError = "";
        try
        {
            var result = await _engine.RegisterAsync(req, Loc.I.Lang, _cts.Token);
            if (!result.Ok)
            {
                RegError = RegMessage(result.Code, result.Error);
                RegField = result.Field ?? "";
                return;
            }
            // The login returned by the server is preferred; otherwise the typed login is used,
            // trimmed and lowercased.
            var login = result.Login ?? RegLogin.Trim().ToLowerInvariant();
            RegDoneText = Loc.I.F("reg.done", login);
            RegDone = true;
            ClearPasswords?.Invoke();

            _accountReadyLogin = login;
            // The phase line is changed only while idle in Play; in any other state the next Ready
            // picks up the stored login.
            if (State == MainState.Play)
                SetPhase("phase.accountready", login);
        }
        catch (Exception ex)
        {
            // A LauncherException supplies its own message in Turkish or English, and every other
            // UI language gets English. Any other exception uses the server fallback text.
            RegError = ex is Core.LauncherException le
                ? le.GetUserMessage(Loc.I.Lang == "tr" ? "tr" : "en")
                : RegMessage("server", ex.Message);
        }
        finally
        {
            // Runs on every path, including failures, so the form is always usable again.
            RegBusy = false;
        }
    }

    private string _regLogin = "", _regEmail = "", _regSocial = "", _regError = "", _regField = "", _regDoneText = "";

    // --------------------------------------------------------------- settings

    public IReadOnlyList<LangOption> LanguageOptions { get; } =
        Loc.Languages.Select(l => new LangOption(l.Item1, l.Item2)).ToList();

    public LangOption SelectedLanguage
    {
        // Falls back to the first option when the current language isn't in the list.
        get => LanguageOptions.FirstOrDefault(l => l.Code == Loc.I.Lang) ?? LanguageOptions[0];
        set
        {
            // Null or the current language is ignored, so picking the same item again doesn't
            // reload the news.
            if (value == null || value.Code == Loc.I.Lang) return;
            Settings.Language = value.Code;
            Settings.Save();
            // Changing the language triggers Loc's PropertyChanged handler from the constructor,
            // which re-translates every text; the news is then reloaded in the new language.
            Loc.I.SetLanguage(value.Code);
            Raise(nameof(SelectedLanguage));
            _ = LoadNewsAsync();
        }
    }

    public bool ManagedFolder => _engine.ManagedFolder;

    /// <summary>
    /// In managed mode this shows the engine's install folder; otherwise it shows the saved game
    /// directory.
    /// </summary>
    public string InstallFolder => _engine.ManagedFolder ? _engine.InstallFolder : Settings.GameDirectory;

    public string GameDirectory
    {
        get => Settings.GameDirectory;
        set
        {
            // An unchanged value does nothing. A new directory is saved, given to the engine and
            // checked right away, unless a task is running or the game is.
            if (Settings.GameDirectory == value) return;
            Settings.GameDirectory = value;
            Settings.Save();
            _engine.GameDirectory = value;
            Raise(nameof(GameDirectory));
            if (!IsBusy && State != MainState.Running)
                _ = RunCheckAsync(full: false);
        }
    }

    public int OnPlayIndex
    {
        get => (int)Settings.OnPlay;
        set
        {
            // The selected index is cast straight to the enum, so the order of the list items must
            // match the enum's values.
            Settings.OnPlay = (OnPlayAction)value;
            Settings.Save();
            Raise(nameof(OnPlayIndex));
        }
    }

    public bool AutoUpdate
    {
        get => Settings.AutoUpdate;
        set
        {
            Settings.AutoUpdate = value;
            Settings.Save();
            Raise(nameof(AutoUpdate));
        }
    }

    public bool ReduceMotion
    {
        get => Settings.ReduceMotion;
        set
        {
            Settings.ReduceMotion = value;
            Settings.Save();
            Raise(nameof(ReduceMotion));
        }
    }

    public string VersionText =>
        Loc.I.F("settings.version", typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>
    /// Asks WPF to re-query CanExecute, so the main and repair buttons follow the new State.
    /// </summary>
    private static void InvalidateCommands() =>
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
}
