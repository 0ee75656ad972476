/*
 * Stateless WPF value and multi-value converters for bindings. They map asset paths, flags, levels
 * and text equality to images, brushes, Visibility or bool, trim collections and size a progress
 * bar. Image lookups go to AssetStore, or to a ThemeAssets instance passed as the first
 * multi-binding value. Several take the parameter "invert" or compare a value's text with the
 * parameter. ConvertBack throws NotSupportedException in every converter except EqualsConverter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SollaVan.App.Services;
using SollaVan.App.Themes;

namespace SollaVan.App.Views;

/// <summary>Varlık yolu → AssetStore'daki görsel; değer dize değilse null.</summary>
public sealed class AssetConverter : IValueConverter
{
    /// <summary>
    /// Any non-string value, including null, yields null without touching AssetStore.
    /// </summary>
    public object? Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
        => v is string s ? AssetStore.Get(s) : null;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Varlık mevcutsa Visible; parametre "invert" ile tersi.</summary>
public sealed class AssetVisibilityConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
    {
        // A non-string value counts as missing, so with "invert" it becomes Visible.
        bool has = v is string s && AssetStore.Exists(s);
        if (p as string == "invert") has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>bool → Visibility; parametre "invert" ile tersi.</summary>
public sealed class BoolVisConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Null or any non-bool value is treated as false.
        bool b = value is bool bb && bb;
        if ((p as string) == "invert") b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Değerin metni parametreye eşit mi; hedef Visibility ise Visible/Collapsed.
/// Geri yönde true gelirse parametreyi (hedef int ise sayı olarak) yazar.</summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Both sides are compared as their ToString text, ordinal and case-sensitive, so an int 2
        // matches the parameter "2". A null value with a null parameter also counts as equal.
        bool eq = string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal);
        // Only a Visibility target gets a Visibility; every other target type receives the boxed
        // bool.
        if (t == typeof(Visibility)) return eq ? Visibility.Visible : Visibility.Collapsed;
        return eq;
    }
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Only a true value writes back. False returns Binding.DoNothing, so the source keeps its
        // value when the control turns off.
        if (value is bool on && on)
        {
            // For an int source the parameter is parsed, so "3" becomes 3. An unparsable parameter
            // is returned unchanged as the original object.
            if (t == typeof(int) && int.TryParse(p?.ToString(), out int n)) return n;
            return p;
        }
        return Binding.DoNothing;
    }
}

/// <summary>Boş/null dize → Collapsed, aksi halde Visible.</summary>
public sealed class EmptyToVisConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Durum bool → fırça: true mavi, false kırmızı, bilinmiyorsa gri.</summary>
public sealed class StatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Each call builds a new brush. A non-bool value, including null, gets the third colour.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is bool ok
            ? new SolidColorBrush(ok ? Color.FromRgb(127, 211, 255) : Color.FromRgb(255, 107, 91))
            : new SolidColorBrush(Color.FromRgb(154, 138, 114));
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>İki değerin aynı nesne olup olmadığı.</summary>
public sealed class SameRef : IMultiValueConverter
{
    public static readonly SameRef I = new();

    /// <summary>
    /// Exactly two values are compared, by reference; any other count returns false.
    /// </summary>
    public object Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
        => v.Length == 2 && ReferenceEquals(v[0], v[1]);
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Seviye → gradyan fırça (-1 kapalı, 0/1/2, üstü dolu).</summary>
public sealed class LevelBrushConverter : IValueConverter
{
    static LinearGradientBrush G(string a, string b)
    {
        var x = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(a), (Color)ColorConverter.ConvertFromString(b), 0);
        // Freezing makes the shared static brushes read-only, so every binding can reuse the same
        // instances.
        x.Freeze();
        return x;
    }
    static readonly Brush Off = G("#55443A", "#3A2E28"), Low = G("#2F7FB0", "#9BE3FF"), Mid = G("#3E8FBF", "#FFC46B"),
        High = G("#D9822C", "#FFB347"), Full = G("#9E1F14", "#FF5A3C");
    /// <summary>
    /// -1 maps to Off and 0, 1, 2 to their own brushes. Any other int, such as -2 or 7, maps to
    /// Full, and a non-int value gives Off.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is int l ? l switch { -1 => Off, 0 => Low, 1 => Mid, 2 => High, _ => Full } : Off;
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Değerin metni parametreyle birebir eşitse true.</summary>
public sealed class IsConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal);
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>[0] ThemeAssets + [1] değer → tema görseli. Parametre "dot"/"badge"/"thumb"
/// ise dosya adı sayıdan seçilir; aksi halde değer doğrudan dosya adıdır.</summary>
public sealed class ThemeImageConverter : System.Windows.Data.IMultiValueConverter
{
    public static readonly ThemeImageConverter I = new();

    public object? Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Fewer than two values, or a first value that is not ThemeAssets, yields null.
        if (v.Length < 2 || v[0] is not ThemeAssets assets) return null;
        // Each named mode needs an int value and yields null otherwise; any other parameter
        // expects a file name string. For "thumb" the number wraps into 1 to 4 even when negative:
        // 5 gives kanal_resim_1.png and 0 gives kanal_resim_4.png.
        string? name = (p as string) switch
        {
            "dot"   => v[1] is int idot ? idot switch { -1 => "nokta_gri.png", 0 => "nokta_yesil.png", 1 => "nokta_sari.png", 2 => "nokta_kirmizi.png", _ => "nokta_kirmizi.png" }
                                        : null,
            "badge" => v[1] is int ibd ? ibd switch { -1 => "kanal_rozet.png", 0 => "kanal_rozet_parilti_yesil.png", 1 => "kanal_rozet_parilti_sari.png", _ => "kanal_rozet_parilti_kirmizi.png" }
                                       : null,
            "thumb" => v[1] is int ith ? $"kanal_resim_{((ith - 1) % 4 + 4) % 4 + 1}.png" : null,
            _       => v[1] as string,
        };
        // A null name skips the lookup; otherwise ThemeAssets resolves the file.
        return name is null ? null : assets.Get(name);
    }
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>null değilse Visible; parametre "invert" ile tersi.</summary>
public sealed class NullVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
    {
        bool has = v is not null;
        if (p as string == "invert") has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Seviye → yazı fırçası; parametre "color" ile yalnız Color döner.</summary>
public sealed class LevelTextBrushConverter : IValueConverter
{
    static SolidColorBrush B(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }
    static readonly SolidColorBrush Off = B(138, 126, 112), Low = B(95, 216, 106), Mid = B(242, 201, 76), High = B(255, 78, 62);
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // Unlike LevelBrushConverter there is no separate top level: every int other than -1, 0
        // and 1 gets High.
        var b = value is int l ? l switch { -1 => Off, 0 => Low, 1 => Mid, _ => High } : Off;
        // Any parameter other than "color" returns the frozen brush itself; "color" returns its
        // Color struct.
        if (p as string != "color") return b;
        return b.Color;
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Değer parametreye eşitse Collapsed, değilse Visible.</summary>
public sealed class NotEqualsVisConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal)
            ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Koleksiyonun ilk N öğesi (N = parametre); değer koleksiyon değilse ya da
/// parametre sayı değilse değer olduğu gibi döner.</summary>
public sealed class TakeConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
    {
        // A string value is itself IEnumerable, so with a numeric parameter it comes back as a
        // list of its characters. A zero or negative count gives an empty list.
        if (value is not System.Collections.IEnumerable e || !int.TryParse(p?.ToString(), out int n)) return value;
        // ToList takes a snapshot, so later changes to the source collection appear only when the
        // binding converts again.
        return e.Cast<object>().Take(n).ToList();
    }
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}

/// <summary>[0] oran (0-1), [1] toplam genişlik → dolu kısmın genişliği.</summary>
public sealed class ProgressWidthConverter : IMultiValueConverter
{
    public object Convert(object[] v, Type t, object p, System.Globalization.CultureInfo c)
    {
        // The ratio is clamped to 0..1 before scaling: 0.25 of 200 gives 50 and 1.4 gives 200.
        // Non-double inputs, such as a boxed int, give 0.
        return v.Length >= 2 && v[0] is double x && v[1] is double w ? Math.Max(0, Math.Min(1, x)) * w : 0;
    }
    public object[] ConvertBack(object v, Type[] t, object p, System.Globalization.CultureInfo c) => throw new NotSupportedException();
}
