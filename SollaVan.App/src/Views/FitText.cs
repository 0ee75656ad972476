/*
 * Measure-time font fitting. The decorator hosts one private TextBlock as its only child and
 * copies Text and Foreground into it through property callbacks. It sets the child's font size,
 * wrapping and height cap inside MeasureOverride. Each pass first clears the two-line settings
 * left by an earlier pass, then tries sizes downward from FontSize, and wraps only when no
 * single-line size fits.
 */
using SollaVan.App.Services;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Metni mevcut genişliğe sığana dek yarım punto adımlarla küçültür
/// (en fazla MinScale oranına kadar); yine sığmazsa en küçük boyutta en çok
/// iki satıra kaydırır.</summary>
public sealed class FitText : Decorator
{
    readonly TextBlock _t = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// A plain property with no change notification, so a new value takes effect only on the next
    /// measure pass. With the default 0.75 and FontSize 14, the smallest size tried is 10.5.
    /// </summary>
    public double MinScale { get; set; } = 0.75;

    /// <summary>
    /// AffectsMeasure makes each new text rerun the fitting, and a null value reaches the child as
    /// an empty string.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FitText),
            new FrameworkPropertyMetadata("",
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                (d, e) => ((FitText)d)._t.Text = e.NewValue as string ?? ""));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(FitText),
            new FrameworkPropertyMetadata(14.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// There is no callback here: the family reaches the child only when MeasureOverride copies it
    /// at the start of a pass.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(FitText));

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(FitText),
            new FrameworkPropertyMetadata((d, e) => ((FitText)d)._t.Foreground = e.NewValue as Brush));

    public FitText() => Child = _t;
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size avail)
    {
        _t.FontFamily = FontFamily; _t.Foreground = Foreground;
        // An earlier two-line pass leaves a height cap and a small block line height; both are
        // cleared so a wider layout can grow again.
        _t.ClearValue(MaxHeightProperty);
        _t.ClearValue(TextBlock.LineStackingStrategyProperty); _t.ClearValue(TextBlock.LineHeightProperty);
        double full = FontSize;
        // Steps of 0.5 down to FontSize × MinScale. The 0.01 slack keeps an exact floor such as
        // 10.5 from being skipped by rounding, while FontSize 13 (floor 9.75) stops after trying
        // 10.
        for (double s = full; s >= full * MinScale - 0.01; s -= 0.5)
        {
            _t.FontSize = s; _t.TextWrapping = TextWrapping.NoWrap;
            _t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // An infinite available width lets the first, full size through.
            if (_t.DesiredSize.Width <= avail.Width)
            {
                _t.Measure(avail);              // son ölçüm gerçek sınırla
                return _t.DesiredSize;
            }
        }
        _t.FontSize = full * MinScale;
        _t.TextWrapping = TextWrapping.Wrap;
        _t.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        _t.LineHeight = _t.FontSize * 1.05;
        // At the 10.5 floor the line height is 11.025 and the cap about 22.6, which leaves room
        // for two lines but not three.
        _t.MaxHeight = _t.LineHeight * 2.05;
        _t.Measure(avail);
        return _t.DesiredSize;
    }
}
