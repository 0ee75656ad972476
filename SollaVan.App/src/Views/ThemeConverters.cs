using System;
using System.Windows;
using System.Windows.Data;
using SollaVan.App.Themes;

namespace SollaVan.App.Views;

/// <summary>Canlı <see cref="ThemeAssets"/> pencere oranlarından (parametre
/// "ad|genişlik|yükseklik|çerçeve") iç boşluğu hesaplar; [1] genişlik, [2] yükseklik.
/// Çerçeve "plate" alt bant, "text" metin alanı, aksi halde dört kenar;
/// tema penceresi yoksa sabit varsayılan.</summary>
public sealed class FrameMarginConverter : System.Windows.Data.IMultiValueConverter
{
    public static readonly FrameMarginConverter I = new();

    public object? Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
    {
        // The parameter parts are name, width, height and an optional frame kind; with fewer than
        // four parts the kind defaults to "win".
        var parts = ((p as string) ?? "").Split('|');
        // Missing or non-double width and height become 0.
        double fw = v.Length > 1 && v[1] is double a ? a : 0;
        double bh = v.Length > 2 && v[2] is double b ? b : 0;
        string frame = parts.Length > 3 ? parts[3] : "win";
        System.Windows.Thickness? winrect = null;
        // A window is looked up only when the first value is ThemeAssets and at least name, width
        // and height are given. The numbers are parsed with the invariant culture, so they use a
        // dot decimal.
        if (v[0] is ThemeAssets ta && parts.Length >= 3)
            winrect = ta.Window(parts[0], double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
        if (winrect is not { } win)
            return frame switch { "plate" => new Thickness(7, Math.Max(0, bh - 44), 7, 7), "text" => new Thickness(140, 0, 10, 0), _ => new Thickness(7) };
        // The window edges are fractions scaled by the bound size. With Left .1, Top .2, Right .1
        // and Bottom .25 at 300 × 200 this gives 30, 40, 30, 50, so "plate" yields (34, 154, 34,
        // 4) and "text" yields (282, 40, 36, 50).
        double l = win.Left * fw, tp = win.Top * bh, rgt = win.Right * fw, bt = win.Bottom * bh;
        return frame switch
        {
            "plate" => new Thickness(l + 4, bh - bt + 4, rgt + 4, bt * .08),
            "text" => new Thickness(fw - rgt + 12, tp, Math.Max(10, l + 6), bt),
            _ => new Thickness(l, tp, rgt, bt),
        };
    }
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Sayı ölçekleyici (p = çarpan).</summary>
public sealed class MulConverter : IValueConverter
{
    public static readonly MulConverter I = new();
    /// <summary>
    /// Both operands go through the invariant culture, and a null parameter scales by 1.
    /// </summary>
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) * double.Parse(p?.ToString() ?? "1", System.Globalization.CultureInfo.InvariantCulture);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Oynat metninin kenar boşluğu: [0] etkinse [1] iz genişliğine oranlı
/// (varsayılan 250), değilse sabit 16 yatay boşluk.</summary>
public sealed class PlayTextMarginConverter : System.Windows.Data.IMultiValueConverter
{
    public static readonly PlayTextMarginConverter I = new();

    public object Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
    {
        bool on = v.Length > 0 && v[0] is bool b && b;
        // With no width bound, the 250 default gives margins of 50 horizontal and 7.5 vertical
        // when the flag is on.
        double iz = v.Length > 1 && v[1] is double d ? d : 250;
        double m = iz * 0.2;
        return on ? new Thickness(m, iz * 0.03, m, iz * 0.03) : new Thickness(16, 0, 16, 0);
    }
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>[0] ThemeAssets + [1] sıra numarası → varsayılan haber içeriği.</summary>
public sealed class NewsFallbackConverter : System.Windows.Data.IMultiValueConverter
{
    public static readonly NewsFallbackConverter I = new();

    public object? Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
        => v.Length > 1 && v[0] is ThemeAssets a && v[1] is int ci ? a.NewsFallback(ci) : null;
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
