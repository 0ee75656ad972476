using System.Threading;
using System.Windows;
using System.Windows.Threading;
using SollaVan.App.Engine;
using SollaVan.App.Services;
using SollaVan.App.Themes;
using SollaVan.App.ViewModels;
using SollaVan.App.Views;
using SollaVan.Core;

namespace SollaVan.App;

/// <summary>
/// Başlangıç: argümanlar (--patch-url/--api-url, --theme N, --theme-dir DIR, --screenshot DURUM DOSYA),
/// tek örnek kilidi, ayarlar, motor, site API'si, görünüm modeli ve ana pencere.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = "SollaVan.TelderenMT2.Launcher";

    /// <summary>--screenshot ile açıldı: animasyon yok, ayarlar diske yazılmaz.</summary>
    public static bool ScreenshotMode { get; private set; }

    private Mutex? _single;
    private CoreEngineAdapter? _engine;

    private static string? Arg(string[] args, string name, int offset = 1)
    {
        int i = Array.IndexOf(args, name);
        return i < 0 || i + offset >= args.Length ? null : args[i + offset];
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var endpoints = Endpoints.From(args);
        int? theme = int.TryParse(Arg(args, "--theme"), out var t) ? t : null;
        string? shotState = Arg(args, "--screenshot"), shotFile = Arg(args, "--screenshot", 2);
        ScreenshotMode = shotState != null && shotFile != null;

        if (!ScreenshotMode)
        {
            // İkinci örnek: ilk pencereyi öne getirmesini isteyip çıkar.
            _single = new Mutex(true, InstanceName, out bool first);
            if (!first)
            {
                _single.Dispose();
                _single = null;
                if (EventWaitHandle.TryOpenExisting(InstanceName + ".goster", out var show)) { show.Set(); show.Dispose(); }
                Shutdown();
                return;
            }
            SelfUpdater.CleanupOld();
        }

        AppSettings.Volatile = ScreenshotMode;
        var settings = ScreenshotMode ? AppSettings.InMemory() : AppSettings.Load();
        var options = endpoints.ToOptions();
        _engine = new CoreEngineAdapter(options) { Settings = settings.Core, ReleaseSingleInstance = ReleaseSingleInstance, ForceTheme = theme };
        var vm = new MainViewModel(_engine, new SiteApi(options), settings)
        {
            EndpointBadge = string.Join("  ·  ", new[] { endpoints.Overridden ? endpoints.ManifestUrl : null,
                endpoints.Overridden ? endpoints.ApiBaseUrl : null, endpoints.Warning }.Where(s => s != null)),
            Theme = ThemeService.Initial(settings, theme, Arg(args, "--theme-dir")),
        };
        var window = new MainWindow(vm);
        MainWindow = window;
        window.Show();

        if (ScreenshotMode)
        {
            vm.Demo(shotState!);
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { window.SaveScreenshot(shotFile!); Shutdown(); });
            return;
        }
        WatchSecondStart(window);
        ThemeService.Watch(_engine, vm, settings);
        window.Activated += (_, _) => ThemeService.Poke();
        _ = vm.StartAsync();
    }

    /// <summary>İkinci örneğin sinyalini bekler ve pencereyi öne getirir.</summary>
    private void WatchSecondStart(MainWindow window)
    {
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".goster");
        new Thread(() => { while (show.WaitOne()) Dispatcher.BeginInvoke(window.BringToFront); }) { IsBackground = true }.Start();
    }

    /// <summary>Tek örnek kilidini bırakır (yeni launcher açılmadan önce).</summary>
    private void ReleaseSingleInstance() => Dispatcher.Invoke(() =>
    {
        try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
        _single = null;
    });

    protected override void OnExit(ExitEventArgs e)
    {
        _engine?.Dispose();
        ReleaseSingleInstance();
        base.OnExit(e);
    }
}
