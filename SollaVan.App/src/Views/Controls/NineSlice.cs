/*
 * Draws a bitmap as a resizable frame by cutting it into a 3x3 grid of pieces. Build crops the
 * pieces using Insets measured in source pixels and caches them in _parts, and a change to Source
 * or Insets clears that cache. OnRender rebuilds the cache when it is empty. It then converts the
 * insets to render units through Scale, caps each one at half the element's size, and draws every
 * piece into its cell.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SollaVan.App.Views.Controls;

/// <summary>
/// Nine-patch frame: corners keep their pixel size, the four edges stretch
/// along one axis, the centre floods the rest.
/// </summary>
public sealed class NineSlice : FrameworkElement
{
    /// <summary>
    /// Clearing _parts here makes the next render crop the new bitmap.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(BitmapSource), typeof(NineSlice),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((NineSlice)d)._parts = null));

    public static readonly DependencyProperty InsetsProperty = DependencyProperty.Register(
        nameof(Insets), typeof(Thickness), typeof(NineSlice),
        new FrameworkPropertyMetadata(new Thickness(100), FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((NineSlice)d)._parts = null));

    /// <summary>
    /// Scale has no cache-clearing callback because cropping uses only source pixels, so a repaint
    /// is enough.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(double), typeof(NineSlice), new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));

    public BitmapSource? Source { get => (BitmapSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    /// <summary>Source-pixel insets of the corner.</summary>
    public Thickness Insets { get => (Thickness)GetValue(InsetsProperty); set => SetValue(InsetsProperty, value); }
    /// <summary>Render-to-source pixel ratio (0.5 = source is 2x).</summary>
    public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }

    public NineSlice()
    {
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    private void Build()
    {
        if (Source is not { } src)
        {
            return;
        }
        int pw = src.PixelWidth, ph = src.PixelHeight;
        // Each inset is capped at half the source size so that opposite insets never overlap. For
        // example, with pw=150 and Insets.Left=Right=100, il=ir=75, so xs={0,75,75,150} and the
        // middle column gets zero width.
        var il = Clamp(Insets.Left, pw / 2);
        var ir = Clamp(Insets.Right, pw / 2);
        var it = Clamp(Insets.Top, ph / 2);
        var ib = Clamp(Insets.Bottom, ph / 2);
        // Column and row boundaries in source pixels, where cell (row, col) spans
        // xs[col]..xs[col+1] and ys[row]..ys[row+1].
        var xs = new[] { 0, il, pw - ir, pw };
        var ys = new[] { 0, it, ph - ib, ph };
        _parts = new CroppedBitmap[3, 3];
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                var w = xs[col + 1] - xs[col];
                var h = ys[row + 1] - ys[row];
                // A cell with zero width or height stays null, since it would give an empty crop
                // rectangle, and OnRender skips null cells.
                if (w <= 0 || h <= 0)
                {
                    continue;
                }
                var part = new CroppedBitmap(src, new Int32Rect(xs[col], ys[row], w, h));
                // Freezing the crop lets the cached piece be reused unchanged across renders.
                part.Freeze();
                _parts[row, col] = part;
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest pixel, then keeps the result in [0, max], so -3 becomes 0 and 100.4
    /// with max 75 becomes 75.
    /// </summary>
    private static int Clamp(double v, int max) => (int)Math.Max(0, Math.Min(max, Math.Round(v)));

    private CroppedBitmap?[,]? _parts;

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn without a bitmap or a laid-out size, and in that case the cache is not
        // built.
        if (Source is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        if (_parts is null)
        {
            // The cache is rebuilt here after a Source or Insets change has cleared it.
            Build();
        }
        var t = Insets;
        var s = Scale;
        // Border thickness in render units, never larger than half of either
        // side (small heights stretch the edges to nothing).
        var left = Math.Min(t.Left * s, ActualWidth / 2);
        var right = Math.Min(t.Right * s, ActualWidth / 2);
        var top = Math.Min(t.Top * s, ActualHeight / 2);
        var bottom = Math.Min(t.Bottom * s, ActualHeight / 2);
        // For example, Insets of 100 with Scale 0.5 on a 300x60 element gives left=right=50 and
        // top=bottom=min(50,30)=30. That makes xs={0,50,250,300} and ys={0,30,30,60}, so the
        // middle row has zero height and is skipped.
        var xs = new[] { 0, left, ActualWidth - right, ActualWidth };
        var ys = new[] { 0, top, ActualHeight - bottom, ActualHeight };
        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                // The cache is non-null here because Build ran with a non-null Source.
                if (_parts![row, col] is not { } part)
                {
                    continue;
                }
                var w = xs[col + 1] - xs[col];
                var h = ys[row + 1] - ys[row];
                // Cells thinner than a tenth of a unit are not drawn.
                if (w <= 0.1 || h <= 0.1)
                {
                    continue;
                }
                // Overlap edges by half a pixel so fractional layout sizes never
                // leave a hairline gap against the interior.
                dc.DrawImage(part, new Rect(xs[col], ys[row],
                    w + (col < 2 ? 0.5 : 0), h + (row < 2 ? 0.5 : 0)));
            }
        }
    }
}
