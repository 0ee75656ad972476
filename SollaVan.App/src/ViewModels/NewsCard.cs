using System;
using System.Windows.Media.Imaging;
using SollaVan.App.Localization;
using SollaVan.App.Services;

namespace SollaVan.App.ViewModels;

/// <summary>
/// One carousel card, wrapping a news item so the thumbnail download has
/// somewhere to land without rebuilding the list.
/// </summary>
public sealed class NewsCard : ObservableObject
{
    private BitmapSource? _image;

    public NewsCard(NewsItem item)
    {
        Item = item;
    }

    public NewsItem Item { get; }
    public string Title => Item.Title;
    /// <summary>The placard's big type — the feed `shortTitle` or else the
    /// title piece before its colon.</summary>
    public string CardTitle => !string.IsNullOrWhiteSpace(Item.ShortTitle)
        ? Item.ShortTitle.Trim()
        : Item.Title.IndexOf(':') is var c && c > 3 ? Item.Title[..c].Trim() : Item.Title;
    /// <summary>Formatted at read time so a culture change shows after
    /// <see cref="RefreshDate"/>.</summary>
    public string Date => DateTime.TryParse(
        Item.Date, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed.ToString("d MMMM yyyy", Loc.I.Culture)
            : Item.Date ?? "";
    /// <summary>
    /// Setting the image raises change notification so a finished download shows on the existing
    /// card.
    /// </summary>
    public BitmapSource? Image { get => _image; set => Set(ref _image, value); }

    /// <summary>Ghost fallback when the feed has no thumbnail.</summary>
    public int FallbackIndex { get; set; }

    /// <summary>
    /// Call after the UI culture changes; nothing else re-reads Date.
    /// </summary>
    public void RefreshDate() => Raise(nameof(Date));
}
