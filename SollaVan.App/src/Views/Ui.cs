/*
 * Five attached properties registered on a static class, each with a Get/Set pair. None has a
 * change callback, so they only store values for whatever element, style or code reads them.
 */
using System.Windows;
using System.Windows.Media;

namespace SollaVan.App.Views;

/// <summary>Ortak ekli özellikler: simge, varlık, geçersiz işareti, dilim ölçeği ve yer tutucu.</summary>
public static class Ui
{
    /// <summary>
    /// Inherits lets an icon set on a container reach every descendant that does not set its own.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached("Icon", typeof(Geometry), typeof(Ui),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AssetProperty =
        DependencyProperty.RegisterAttached("Asset", typeof(string), typeof(Ui),
            new PropertyMetadata(default(string)));

    /// <summary>
    /// A plain flag that stays false until set, with no logic attached to it here.
    /// </summary>
    public static readonly DependencyProperty InvalidProperty =
        DependencyProperty.RegisterAttached("Invalid", typeof(bool), typeof(Ui),
            new PropertyMetadata(false));

    /// <summary>
    /// Defaults to 0.5 on any element where it is not set.
    /// </summary>
    public static readonly DependencyProperty SliceScaleProperty =
        DependencyProperty.RegisterAttached("SliceScale", typeof(double), typeof(Ui),
            new PropertyMetadata(0.5));

    /// <summary>
    /// Defaults to an empty string rather than null. RegisterForm sets it to the label text in
    /// compact mode and back to empty otherwise.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ui),
            new PropertyMetadata(""));

    public static Geometry GetIcon(DependencyObject o) => (Geometry)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, Geometry v) => o.SetValue(IconProperty, v);

    public static string GetAsset(DependencyObject o) => (string)o.GetValue(AssetProperty);
    public static void SetAsset(DependencyObject o, string v) => o.SetValue(AssetProperty, v);

    public static bool GetInvalid(DependencyObject o) => (bool)o.GetValue(InvalidProperty);
    public static void SetInvalid(DependencyObject o, bool v) => o.SetValue(InvalidProperty, v);

    public static double GetSliceScale(DependencyObject o) => (double)o.GetValue(SliceScaleProperty);
    public static void SetSliceScale(DependencyObject o, double v) => o.SetValue(SliceScaleProperty, v);

    public static string GetPlaceholder(DependencyObject o) => (string)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string v) => o.SetValue(PlaceholderProperty, v);
}
