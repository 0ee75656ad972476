/*
 * Draws a themed progress bar whose look comes from images that the MainViewModel's Theme
 * supplies, with drawn fallbacks when an image is absent. Apply reads those images, sets the slice
 * scale and insets, shows exactly one of three fill elements, sizes the streak, scale brush and
 * caps, and then calls PlaceStreak. Apply runs on Loaded, on every DataContext change, when the
 * view model reports a Theme change, and when BarHeight, CapOverlap, Caps, Scales or TextAbove
 * change. PlaceStreak puts the end streak at FillClip's right edge. It runs after Apply, on
 * Progress or State changes and whenever FillClip resizes. Animate starts the shimmer and streak
 * pulse once per Loaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SollaVan.App.Themes;
using SollaVan.App.ViewModels;


namespace SollaVan.App.Views;

/// <summary>
/// Progress bar: 9-slice track, 9-slice or tiled fill, optional end caps,
/// shimmer light sweep + glowing end streak while fetching.
/// </summary>
public partial class FancyProgress : UserControl
{
    /// <summary>
    /// BarHeight feeds SliceScale, the fill margins, the streak size and the scale brush viewport,
    /// so a change reruns Apply.
    /// </summary>
    public static readonly DependencyProperty BarHeightProperty =
        DependencyProperty.Register(nameof(BarHeight), typeof(double), typeof(FancyProgress), new PropertyMetadata(26.0,
            (d, _) => ((FancyProgress)d).Apply()));
    public double BarHeight { get => (double)GetValue(BarHeightProperty); set => SetValue(BarHeightProperty, value); }

    /// <summary>
    /// CapHeight has no change callback, so a new value only shows after something else triggers
    /// Apply.
    /// </summary>
    public static readonly DependencyProperty CapHeightProperty =
        DependencyProperty.Register(nameof(CapHeight), typeof(double), typeof(FancyProgress), new PropertyMetadata(70.0));
    public double CapHeight { get => (double)GetValue(CapHeightProperty); set => SetValue(CapHeightProperty, value); }
    public static readonly DependencyProperty TextSizeProperty =
        DependencyProperty.Register(nameof(TextSize), typeof(double), typeof(FancyProgress), new PropertyMetadata(14.0));
    public double TextSize { get => (double)GetValue(TextSizeProperty); set => SetValue(TextSizeProperty, value); }
    public static readonly DependencyProperty TextMarginProperty =
        DependencyProperty.Register(nameof(TextMargin), typeof(Thickness), typeof(FancyProgress), new PropertyMetadata(new Thickness(0, 6, 0, 0)));
    public Thickness TextMargin { get => (Thickness)GetValue(TextMarginProperty); set => SetValue(TextMarginProperty, value); }
    /// <summary>
    /// Apply replaces this default whenever the theme supplies a track image.
    /// </summary>
    public static readonly DependencyProperty SliceInsetsProperty =
        DependencyProperty.Register(nameof(SliceInsets), typeof(Thickness), typeof(FancyProgress), new PropertyMetadata(new Thickness(200, 0, 200, 0)));
    public Thickness SliceInsets { get => (Thickness)GetValue(SliceInsetsProperty); set => SetValue(SliceInsetsProperty, value); }
    // how far each cap tucks behind its 9-slice corner
    public static readonly DependencyProperty CapOverlapProperty =
        DependencyProperty.Register(nameof(CapOverlap), typeof(double), typeof(FancyProgress), new PropertyMetadata(0.45,
            (d, _) => ((FancyProgress)d).Apply()));
    public double CapOverlap { get => (double)GetValue(CapOverlapProperty); set => SetValue(CapOverlapProperty, value); }
    public static readonly DependencyProperty SliceScaleProperty =
        DependencyProperty.Register(nameof(SliceScale), typeof(double), typeof(FancyProgress), new PropertyMetadata(0.33));
    public double SliceScale { get => (double)GetValue(SliceScaleProperty); set => SetValue(SliceScaleProperty, value); }
    public static readonly DependencyProperty FillInsetProperty =
        DependencyProperty.Register(nameof(FillInset), typeof(Thickness), typeof(FancyProgress), new PropertyMetadata(new Thickness(6, 5, 6, 5)));
    public Thickness FillInset { get => (Thickness)GetValue(FillInsetProperty); set => SetValue(FillInsetProperty, value); }
    public static readonly DependencyProperty TrackMarginProperty =
        DependencyProperty.Register(nameof(TrackMargin), typeof(Thickness), typeof(FancyProgress), new PropertyMetadata(new Thickness(0)));
    public Thickness TrackMargin { get => (Thickness)GetValue(TrackMarginProperty); set => SetValue(TrackMarginProperty, value); }
    // end cap images at both ends of the bar
    public static readonly DependencyProperty CapsProperty =
        DependencyProperty.Register(nameof(Caps), typeof(bool), typeof(FancyProgress),
            new PropertyMetadata(false, (d, _) => ((FancyProgress)d).Apply()));
    public bool Caps { get => (bool)GetValue(CapsProperty); set => SetValue(CapsProperty, value); }
    // tiled scale fill instead of the 9-slice fill
    public static readonly DependencyProperty ScalesProperty =
        DependencyProperty.Register(nameof(Scales), typeof(bool), typeof(FancyProgress),
            new PropertyMetadata(false, (d, _) => ((FancyProgress)d).Apply()));
    public bool Scales { get => (bool)GetValue(ScalesProperty); set => SetValue(ScalesProperty, value); }
    // writing sits above the bar instead of below it
    public static readonly DependencyProperty TextAboveProperty =
        DependencyProperty.Register(nameof(TextAbove), typeof(bool), typeof(FancyProgress),
            new PropertyMetadata(false, (d, _) => ((FancyProgress)d).Apply()));
    public bool TextAbove { get => (bool)GetValue(TextAboveProperty); set => SetValue(TextAboveProperty, value); }
    public static readonly DependencyProperty TextAlignProperty =
        DependencyProperty.Register(nameof(TextAlign), typeof(HorizontalAlignment), typeof(FancyProgress),
            new PropertyMetadata(HorizontalAlignment.Center));
    public HorizontalAlignment TextAlign { get => (HorizontalAlignment)GetValue(TextAlignProperty); set => SetValue(TextAlignProperty, value); }

    /// <summary>
    /// The DataContext handler moves the OnVm subscription from the old view model to the new one,
    /// so a replaced view model no longer drives this control.
    /// </summary>
    public FancyProgress()
    {
        InitializeComponent();
        Loaded += (_, _) => { Apply(); Animate(); };
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is INotifyPropertyChanged ov) ov.PropertyChanged -= OnVm;
            if (e.NewValue is INotifyPropertyChanged nv) nv.PropertyChanged += OnVm;
            Apply();
        };
        // The streak position is read from FillClip.ActualWidth, so it must be placed again
        // whenever that size changes.
        FillClip.SizeChanged += (_, _) => PlaceStreak();
    }

    /// <summary>
    /// Vm is null when DataContext is not a MainViewModel, and Apply then falls back to its
    /// defaults.
    /// </summary>
    MainViewModel? Vm => DataContext as MainViewModel;

    private void OnVm(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Theme)) Apply();
        if (e.PropertyName == nameof(MainViewModel.Progress) ||
            e.PropertyName == nameof(MainViewModel.State)) PlaceStreak();
    }

    private void Apply()
    {
        BitmapSource? track = Vm?.Theme.Get("ilerleme_yol.png");

        // native size fallback ~80 px -> BarHeight
        SliceScale = BarHeight / (track?.PixelHeight ?? 80);
        if (track != null)
        {
            // The side inset is 11% of the track width, clamped to 120..260. A width of 1600 gives
            // 176, 800 gives 88 raised to 120, and 3000 gives 330 capped at 260.
            double side = Math.Clamp(track.PixelWidth * 0.11, 120, 260);
            SliceInsets = new Thickness(side, 0, side, 0);
        }
        TopText.Visibility = TextAbove ? Visibility.Visible : Visibility.Collapsed;
        BottomText.Visibility = TextAbove ? Visibility.Collapsed : Visibility.Visible;


        var theme = Vm?.Theme;
        bool hasFill = theme?.Get("ilerleme_dolgu.png") != null;
        bool hasScaleImage = theme?.Get("ilerleme_dolgu_pul.png") != null;

        // Tiled ScaleFill needs both Scales and its image. Otherwise FillImg shows if the fill
        // image exists, else VecFill, so exactly one of the three is visible.
        ScaleFill.Visibility = (Scales && hasScaleImage) ? Visibility.Visible : Visibility.Collapsed;
        FillImg.Visibility = (!(Scales && hasScaleImage) && hasFill) ? Visibility.Visible : Visibility.Collapsed;
        VecFill.Visibility = (!(Scales && hasScaleImage) && !hasFill) ? Visibility.Visible : Visibility.Collapsed;

        if (hasFill && !(Scales && hasScaleImage))
        {
            // With the default BarHeight of 26 the image fill gets about 9.1 px side margins and
            // 7.8 px top and bottom margins.
            double s = BarHeight * 0.30;
            FillArea.Margin = new Thickness(BarHeight * 0.35, s, BarHeight * 0.35, s);
        }
        else
        {
            FillArea.Margin = FillInset;
        }
        // The streak is 1.5 times the bar height with a floor of 16 (26 gives 39). Its width keeps
        // the image's aspect ratio, Math.Max avoids dividing by zero, and 150 is used with no
        // image.
        Streak.Height = Math.Max(16, BarHeight * 1.5);
        Streak.Width = theme?.Get("isik_cizgisi.png") is BitmapSource iz
            ? Streak.Height * iz.PixelWidth / Math.Max(1, iz.PixelHeight) : 150;
        // The tile is three bar heights wide (at least 8) and as tall as the bar minus FillInset
        // top and bottom (at least 4). The defaults give 78 by 16.
        ScaleBrush.Viewport = new Rect(0, 0, Math.Max(8, BarHeight * 3), Math.Max(4, BarHeight - FillInset.Top - FillInset.Bottom));

        CapL.Visibility = CapR.Visibility = Caps ? Visibility.Visible : Visibility.Collapsed;
        if (Caps)
        {
            // The negative inner margin makes each cap overlap the track by CapOverlap of its
            // displayed width. Example: CapHeight 70 with a 140×100 image gives 98 px, and 98 ×
            // 0.45 is about 44 px.
            CapL.Margin = new Thickness(0, 0, -DisplaySize(theme?.Get("ilerleme_uc_sol.png")) * CapOverlap, 0);
            CapR.Margin = new Thickness(-DisplaySize(theme?.Get("ilerleme_uc_sag.png")) * CapOverlap, 0, 0, 0);
        }

        // Sources are set only when a theme exists. Without one, the caps keep whatever Source
        // they already had.
        if (Caps && theme != null)
        {
            CapL.Source = theme.Get("ilerleme_uc_sol.png") ?? Orb(Color.FromRgb(255, 122, 30));
            CapR.Source = theme.Get("ilerleme_uc_sag.png") ?? Orb(Color.FromRgb(111, 208, 255));
        }

        PlaceStreak();
    }

    // fallback glowing orb
    private static ImageSource Orb(Color c)
    {
        // A transparent 100×80 rectangle fixes the drawing bounds, so the orb sizes the same as a
        // cap image would.
        var grp = new DrawingGroup();
        grp.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 100, 80))));
        var glowBrush = new RadialGradientBrush(Color.FromArgb(255, 255, 255, 240),
            Color.FromArgb(0, c.R, c.G, c.B));
        // The two-colour constructor creates stops at 0 and 1, so inserting at index 1 places the
        // solid colour at 0.35 between them.
        glowBrush.GradientStops.Insert(1, new GradientStop(c, 0.35));
        grp.Children.Add(new GeometryDrawing(glowBrush, null,
            new EllipseGeometry(new Point(50, 40), 34, 34)));
        grp.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(233, 199, 121)), 3), new EllipseGeometry(new Point(50, 40), 20, 20)));
        // The group and the image are frozen, so they cannot be modified afterwards.
        grp.Freeze();
        var img = new DrawingImage(grp);
        img.Freeze();
        return img;
    }

    private void Animate()
    {
        // In screenshot mode or with ReduceMotion, neither animation starts and the streak gets no
        // scale transform. Otherwise the shimmer sweeps over a fixed range from -140 to 1400 px
        // every 2.4 s, regardless of the bar's width.
        if (App.ScreenshotMode || (Vm?.ReduceMotion ?? false)) return;
        // gentle sweep across the fill
        ShimmerX.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-140, 1400, TimeSpan.FromSeconds(2.4))
        { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        // streak pulses and breathes
        var sc = new ScaleTransform(1, 1);
        Streak.RenderTransform = sc;
        // With the origin at the right middle, the streak's head stays fixed at the fill edge
        // while its length pulses between 0.85 and 1.10.
        Streak.RenderTransformOrigin = new Point(1, 0.5);
        sc.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.85, 1.10, TimeSpan.FromSeconds(0.45))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    // head of fill at fill's right edge, end streak on it
    private void PlaceStreak()
    {
        var vm = Vm;
        double x = FillClip.ActualWidth;
        // Only 3% of the streak extends past the fill edge. Example: width 60 at x = 300 gives a
        // left of 241.8.
        Canvas.SetLeft(Streak, x - Streak.Width * 0.97);
        // Centring on FillArea gives a negative top when the streak is taller than the fill.
        Canvas.SetTop(Streak, (FillArea.ActualHeight - Streak.Height) / 2);
        // The streak shows only while Busy with progress strictly between 0.01 and 0.999. It is
        // hidden through opacity, so it stays in layout.
        bool active = vm != null && vm.State == MainState.Busy && vm.Progress > 0.01 && vm.Progress < 0.999;
        Streak.Opacity = active ? 1 : 0;
    }
    /// <summary>
    /// Returns the width a cap has when scaled to CapHeight with its aspect ratio kept. A null or
    /// non-bitmap source counts as square and returns CapHeight.
    /// </summary>
    private double DisplaySize(ImageSource? i)
    {
        if (i is not BitmapSource bs) return CapHeight;
        return CapHeight * bs.PixelWidth / Math.Max(1, bs.PixelHeight);
    }
}
