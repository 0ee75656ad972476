/*
 * Hosts the launcher's main window and connects it to the view model. It swaps the theme view,
 * runs the background zoom, parallax and particle effects, and handles dragging, shortcuts and
 * tray hiding. The constructor subscribes to view-model events, so theme, motion and game-launch
 * changes all arrive through OnVmChanged, OnGameLaunched and the GameClosed lambda. StartAmbient
 * stores its per-frame handler in _frame so StopAmbient can detach it. The same window also saves
 * PNG screenshots of its content.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SollaVan.App.Services;
using SollaVan.App.ViewModels;
using Microsoft.Win32;

namespace SollaVan.App.Views;

public partial class MainWindow : Window
{
    readonly MainViewModel _vm;
    /// <summary>
    /// The fixed seed gives the same particle sizes, paths and timings on every run.
    /// </summary>
    readonly Random _rnd = new(11);
    TrayIcon? _tray;
    Point _parallaxTarget;
    Point _parallaxNow;
    /// <summary>
    /// Holds the per-frame parallax handler so StopAmbient can remove it from
    /// CompositionTarget.Rendering.
    /// </summary>
    EventHandler? _frame;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public MainWindow(MainViewModel vm)
    {
        // DataContext is set after InitializeComponent so the bindings built from XAML resolve
        // against vm.
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Icon = AssetStore.Get("icon/app-256.png");
        vm.PropertyChanged += OnVmChanged;
        vm.GameLaunched += OnGameLaunched;
        vm.GameClosed += () => { if (!IsVisible) RestoreFromTray(); };           // oyun kapanınca: geri gel
        // The window handle needed by RoundCorners exists only from SourceInitialized. Ambient
        // effects wait for Loaded so that actual sizes are known.
        SourceInitialized += (_, _) => RoundCorners();
        Loaded += (_, _) => StartAmbient();
        // While the window is maximized, all content is inset by 7 on every side.
        StateChanged += (_, _) => Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        PreviewKeyDown += OnKey;
        Root.MouseLeftButtonDown += OnDrag;
        ShowTheme(animate: false);
        vm.FolderPicker = PickInstallFolder;
    }

    /// <summary>Dizin seç. Seçilen klasör dolu ya da bir sürücü kökü ise altında oyun klasörü
    /// kullanılır; iptal edilirse önerilen dizin döner.</summary>
    string? PickInstallFolder(string suggested)
    {
        var d = new OpenFolderDialog { Title = Localization.Loc.I["install.pick"] };
        // The dialog opens in the parent of the suggestion: "C:\Games\TelderenMT2\" is trimmed and
        // gives "C:\Games". Any error here is ignored and leaves the default start folder.
        try { var p = System.IO.Path.GetDirectoryName(suggested.TrimEnd('\\')); if (!string.IsNullOrEmpty(p) && System.IO.Directory.Exists(p)) d.InitialDirectory = p; }
        catch { }
        if (d.ShowDialog(this) != true) return suggested; // iptal: önerilen
        var chosen = d.FolderName;
        var emptyDir = !System.IO.Directory.EnumerateFileSystemEntries(chosen).Any();
        // Choosing "D:\" gives "D:" on both sides once trimmed, so it counts as a root and the
        // result is "D:\TelderenMT2". An empty non-root folder is returned unchanged.
        var isRoot   = string.Equals(System.IO.Path.GetPathRoot(chosen)?.TrimEnd('\\'), chosen.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        // Dolu klasör ya da bir sürücü (bilgisayar) seçildiyse -> oyun klasörü oluştur
        return (!emptyDir || isRoot) ? System.IO.Path.Combine(chosen, "TelderenMT2") : chosen;
    }

    /// <summary>
    /// Animations run only when the user has not asked for reduced motion and the app is not in
    /// screenshot mode.
    /// </summary>
    bool Motion => !_vm.ReduceMotion && !App.ScreenshotMode;

    // ---------------- tema geçişi ----------------
    static FrameworkElement Layout(int n) => n switch
    {
        1 => new Theme1View(), 2 => new Theme2View(), 4 => new Theme4View(), 5 => new Theme5View(), _ => new Theme3View(),
    };

    public void ShowTheme(bool animate)
    {
        // Numbers 1, 2, 4 and 5 map to their own views. Any other value, including 3, falls back
        // to Theme3View.
        var view = Layout(_vm.ThemeNumber);
        // yordamsal atmosferde koyu gölge; kendi art'larında hafif tut
        Shade.Opacity = _vm.Theme.Source == "yordamsal" ? 0.55 : 0.12;
        // The swap is instant on first display, when animation is off, or when the caller passes
        // animate false.
        if (!animate || !Motion || ThemeHost.Content == null) { ThemeHost.Content = view; return; }
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.45));
        // The new view is placed only after the 0.45 s fade-out finishes, then faded in over 0.6 s
        // while Hero rises from 0.2 opacity.
        fade.Completed += (_, _) =>
        {
            ThemeHost.Content = view;
            ThemeHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(.6)));
            Hero.BeginAnimation(OpacityProperty, new DoubleAnimation(.2, 1, TimeSpan.FromSeconds(.9)));
        };
        ThemeHost.BeginAnimation(OpacityProperty, fade);
    }

    void OnVmChanged(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Theme)) ShowTheme(animate: true);
        // Turning ReduceMotion on stops the ambient effects. Nothing here restarts them when it is
        // turned off.
        if (e.PropertyName == nameof(MainViewModel.ReduceMotion) && _vm.ReduceMotion) StopAmbient();
    }

    // ---------------- ortam ----------------
    void StartAmbient()
    {
        if (!Motion) return;
        // The background breathes between 1.02 and 1.07 scale over 40 s each way, forever.
        var zoom = new DoubleAnimation(1.02, 1.07, TimeSpan.FromSeconds(40)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        BgScale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
        BgScale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);

        // The mouse handler is added on each call and never removed, so StartAmbient must run only
        // once; StopAmbient detaches the per-frame one.
        Root.MouseMove += (_, ev) =>
        {
            var p = ev.GetPosition(Root);
            // The target offset is centred on the window. With the mouse three quarters across,
            // (0.75 - 0.5) * -22 gives an X shift of -5.5. Math.Max keeps a zero size from
            // dividing by zero.
            _parallaxTarget = new Point((p.X / Math.Max(1, Root.ActualWidth) - .5) * -22, (p.Y / Math.Max(1, Root.ActualHeight) - .5) * -14);
        };
        CompositionTarget.Rendering += _frame = (_, _) =>
        {
            // Each frame covers 6% of the remaining gap, so the background eases toward the target
            // instead of jumping.
            _parallaxNow.X += (_parallaxTarget.X - _parallaxNow.X) * .06;
            _parallaxNow.Y += (_parallaxTarget.Y - _parallaxNow.Y) * .06;
            BgShift.X = _parallaxNow.X;
            BgShift.Y = _parallaxNow.Y;
        };

        SpawnParticles();
    }

    void StopAmbient()
    {
        BgScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        BgScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        CompositionTarget.Rendering -= _frame;
        Particles.Children.Clear();
    }

    // konum + opaklık, yavaş, 30 parçacık
    void SpawnParticles()
    {
        for (int i = 0; i < 30; i++)
        {
            // Even indices are embers (15 of the 30). Every fourth index gets a different ember
            // tint.
            bool ember = i % 2 == 0;
            var size = ember ? 2 + _rnd.NextDouble() * 3 : 1.5 + _rnd.NextDouble() * 2.5;
            var el = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(ember
                    ? (i % 4 == 0 ? Color.FromRgb(0xFF, 0xD6, 0x6E) : Color.FromRgb(0xFF, 0x78, 0x3C))
                    : Color.FromRgb(0xDC, 0xF0, 0xFF)),
                Opacity = 0,
            };
            Particles.Children.Add(el);
            Animate(el, ember, initial: true);
        }
    }

    void Animate(Ellipse e, bool ember, bool initial)
    {
        // Minimums of 800 by 500 still spread particles when the window has not been measured yet.
        double w = Math.Max(800, ActualWidth), h = Math.Max(500, ActualHeight);
        double startX = _rnd.NextDouble() * w;
        double dur = 8 + _rnd.NextDouble() * 9;
        // The first wave staggers over up to 10 s so particles don't appear together. Later
        // respawns wait at most 2 s.
        var delay = TimeSpan.FromSeconds(initial ? _rnd.NextDouble() * 10 : _rnd.NextDouble() * 2);
        // Embers rise from just below the bottom to 20–60% of the height. The others fall from
        // just above the top to 60–100%.
        double y0 = ember ? h + 10 : -10;
        double y1 = ember ? h * (.2 + _rnd.NextDouble() * .4) : h * (.6 + _rnd.NextDouble() * .4);

        var y = new DoubleAnimation(y0, y1, TimeSpan.FromSeconds(dur)) { BeginTime = delay };
        var x = new DoubleAnimation(startX, startX + (_rnd.NextDouble() - .5) * 180, TimeSpan.FromSeconds(dur)) { BeginTime = delay };
        var o = new DoubleAnimationUsingKeyFrames { BeginTime = delay, Duration = TimeSpan.FromSeconds(dur) };
        o.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(0)));
        // Opacity climbs to a random 0.5–0.9 by 20% of the flight, then fades to 0 by the end.
        o.KeyFrames.Add(new LinearDoubleKeyFrame(.5 + _rnd.NextDouble() * .4, KeyTime.FromPercent(.2)));
        o.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

        // Finishing the vertical move starts a new random flight for the same ellipse, which keeps
        // each particle looping.
        y.Completed += (_, _) => Animate(e, ember, false);

        e.BeginAnimation(Canvas.TopProperty, y);
        e.BeginAnimation(Canvas.LeftProperty, x);
        e.BeginAnimation(OpacityProperty, o);
    }

    // ---------------- pencere ----------------
    void OnDrag(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        // The walk climbs from the clicked element up to Root. It uses the visual tree for visuals
        // and the logical tree for elements such as Hyperlink, which are not visuals.
        while (hit != null && hit != Root)
        {
            if (hit is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox
                or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.Thumb
                or System.Windows.Documents.Hyperlink)
                return;   // tıklanan nesnenin kendisindeki işlev; sonraki tıklamaya sızmasın
            hit = hit is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(hit)
                : System.Windows.LogicalTreeHelper.GetParent(hit);
        }

        // A double click toggles maximize. A single click drags, and any DragMove exception is
        // swallowed.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else { try { DragMove(); } catch { } }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Settings are saved and the tray icon disposed before the base closing logic runs.
        _vm.Settings.Save();
        _tray?.Dispose();
        base.OnClosing(e);
    }

    void OnKey(object s, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+1..6: sayfalar arasında geçiş
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key >= System.Windows.Input.Key.D1 && e.Key <= System.Windows.Input.Key.D6)
        {
            // The key offset indexes the page list: Ctrl+3 gives 2, which is "news".
            _vm.Page = new[] { "home", "register", "news", "shop", "support", "settings" }[e.Key - System.Windows.Input.Key.D1];
            e.Handled = true;
        }
    }

    // Oyun başlatıldı: ayara göre pencereyi küçült, tepsiye gizle ya da kapat.
    void OnGameLaunched(OnPlayAction action)
    {
        switch (action)
        {
            case OnPlayAction.Minimize: WindowState = WindowState.Minimized; break;
            case OnPlayAction.Tray: HideToTray(); break;
            // Closing here goes through OnClosing, so settings are saved.
            case OnPlayAction.Close: Close(); break;
            case OnPlayAction.KeepOpen: break;
        }
    }

    void HideToTray()
    {
        // The tray icon is created once and reused. Its callbacks restore or close this window.
        _tray ??= new TrayIcon(RestoreFromTray, Close);
        _tray.Show(Localization.Loc.I["tray.running"]);
        Hide();
    }

    void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        _tray?.HideIcon();
    }

    /// <summary>İkinci örnek açıldığında bulunan pencereyi öne getirir.</summary>
    public void BringToFront()
    {
        if (!IsVisible) RestoreFromTray();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off lifts the window above others without pinning it there.
        Topmost = true; Topmost = false;
        Focus();
    }

    // Windows 11: pencere köşelerini yuvarla, sistem çerçevesini koyu yap.
    void RoundCorners()
    {
        try
        {
            // The handle is valid because this runs from SourceInitialized. Failures are ignored,
            // so the window keeps its default frame.
            var h = new WindowInteropHelper(this).Handle;
            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(h, 33, ref round, 4);
            int dark = 1;
            DwmSetWindowAttribute(h, 20, ref dark, 4); // sistem çerçevesi de koyu
        }
        catch { }
    }

    // ---------------- ekran görüntüsü ----------------
    /// <summary>Pencere içeriğini verilen ölçekte PNG olarak kaydeder.</summary>
    public void SaveScreenshot(string path, double scale = 1)
    {
        // Layout is refreshed first so ActualWidth and ActualHeight are current.
        UpdateLayout();
        int w = (int)(Root.ActualWidth * scale), h = (int)(Root.ActualHeight * scale);
        // The DPI is scaled along with the pixel size, so at scale 2 a 1000×600 root renders at
        // 2000×1200 and 192 DPI.
        var rtb = new RenderTargetBitmap(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rtb.Render(Root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // File.Create overwrites any existing file at the path.
        using var fs = System.IO.File.Create(path);
        enc.Save(fs);
    }
}
