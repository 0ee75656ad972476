using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;

namespace SollaVan.App.Views.Controls;

/// <summary>
/// A player-count line: polyline, a soft fill under it, and breadcrumb dots.
/// Pure rendering — the caller owns the history buffer.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(
        nameof(Values), typeof(IEnumerable), typeof(Sparkline),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnValues));

    /// <summary>
    /// When Values is replaced, the handler moves from the old collection to the new one, so the
    /// old collection no longer repaints this control.
    /// </summary>
    private static void OnValues(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sparkline = (Sparkline)d;
        // Live collections repaint themselves instead of being polled.
        if (e.OldValue is INotifyCollectionChanged old)
        {
            old.CollectionChanged -= sparkline.Changed;
        }
        if (e.NewValue is INotifyCollectionChanged neu)
        {
            neu.CollectionChanged += sparkline.Changed;
        }
    }

    /// <summary>
    /// Every kind of collection change triggers a full redraw, because OnRender re-enumerates the
    /// whole collection.
    /// </summary>
    private void Changed(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(Sparkline),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xE9, 0xC7, 0x79)), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Dots defaults to 8, and OnRender raises any value below 2 to 2.
    /// </summary>
    public static readonly DependencyProperty DotsProperty = DependencyProperty.Register(
        nameof(Dots), typeof(int), typeof(Sparkline), new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Values { get => (IEnumerable?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    /// <summary>Breadcrumb dots along the x-axis.</summary>
    public int Dots { get => (int)GetValue(DotsProperty); set => SetValue(DotsProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // A null element converts to 0, and an element that cannot convert throws during
        // rendering.
        var data = Values?.Cast<object>().Select(Convert.ToDouble).ToList() ?? new List<double>();
        if (ActualWidth < 4 || ActualHeight < 4)
        {
            return;
        }
        if (data.Count < 2)
        {
            // Not enough points for a line yet.
            return;
        }
        var min = data.Min();
        var max = data.Max();
        if (max - min < 1)
        {
            // This keeps the division in P from dividing by zero. For example, values 12,12,12
            // give min 12 and max 13, so each y is pad + h - 0 = the baseline.
            max = min + 1; // a flat line needs a floor or every point hugs the bottom
        }
        const double pad = 4;
        var w = ActualWidth - pad * 2;
        var h = ActualHeight - pad * 2;
        // Indices spread evenly from pad to pad+w, and y is inverted so that max lands at the top.
        // For example, with 5 points and w=100, i=2 gives x = 4 + 50 = 54.
        Point P(int i) => new(pad + w * i / (data.Count - 1), pad + h - (data[i] - min) / (max - min) * h);

        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // The figure is neither filled nor closed, so it is stroked as an open polyline.
            g.BeginFigure(P(0), false, false);
            for (var i = 1; i < data.Count; i++)
            {
                g.LineTo(P(i), true, true);
            }
        }
        geo.Freeze();

        // Fill: the line again, closed to the baseline.
        var fill = new StreamGeometry();
        using (var g = fill.Open())
        {
            // The fill starts on the bottom-left baseline, passes through every point, and ends
            // bottom-right, and the closed flag joins it back to the start.
            g.BeginFigure(new Point(pad, pad + h), true, true);
            for (var i = 0; i < data.Count; i++)
            {
                g.LineTo(P(i), true, true);
            }
            g.LineTo(new Point(pad + w, pad + h), true, true);
        }
        fill.Freeze();
        var fillBrush = new LinearGradientBrush(
            Color.FromArgb(0x55, 0xE9, 0xC7, 0x79), Color.FromArgb(0x00, 0xE9, 0xC7, 0x79), 90);
        fillBrush.Freeze();
        // The fill is drawn first so the stroke sits on top of it.
        dc.DrawGeometry(fillBrush, null, fill);

        var pen = new Pen(Stroke, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        dc.DrawGeometry(null, pen, geo);

        // Breadcrumb dots keep working at any history size; "now" is the last.
        var n = Math.Max(2, Dots);
        var dotBrush = new RadialGradientBrush(Color.FromArgb(0xFF, 0xFF, 0xF3, 0xC8), Color.FromArgb(0x00, 0xFF, 0xC4, 0x6B));
        dotBrush.Freeze();
        for (var k = 0; k < n; k++)
        {
            // Spreads n dots across the indices from first to last. For example, with 30 points
            // and 8 dots, k=3 gives round(87/7)=12 and k=7 gives 29. When there are fewer points
            // than dots, several dots land on the same index.
            var idx = (int)Math.Round(k * (data.Count - 1) / (double)(n - 1));
            // A wider soft halo is drawn first, then a small solid dot in the Stroke brush on top.
            dc.DrawEllipse(dotBrush, null, P(idx), 4, 4);
            dc.DrawEllipse(Stroke, null, P(idx), 1.8, 1.8);
        }
    }
}
