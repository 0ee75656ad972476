using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SollaVan.Core;

namespace SollaVan.App.Services;

public sealed record NewsItem(string Title, string? ShortTitle, string? Date, string? Image, string? Url);

/// <summary>Site API'si: haberler ve sunucu durumu (docs/PROTOCOL.md). Hata olursa boş liste / null döner.</summary>
public sealed class SiteApi
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    /// <summary>Motorla aynı seçeneklerden: ApiBaseUrl ve (varsa) HttpHandler.</summary>
    public SiteApi(LauncherOptions o)
    {
        _http = new HttpClient(o.HttpHandler ?? new HttpClientHandler(), disposeHandler: o.HttpHandler is null)
        { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(LauncherInfo.UserAgent);
        _base = new Uri(o.ApiBaseUrl);
    }

    public async Task<IReadOnlyList<NewsItem>> GetNewsAsync(string lang)
    {
        try { return await _http.GetFromJsonAsync<List<NewsItem>>(new Uri(_base, "news?lang=" + Uri.EscapeDataString(lang)), JsonSerializerOptions.Web) ?? []; }
        catch { return []; }
    }

    public async Task<ServerStatus?> GetStatusAsync()
    {
        try { return await _http.GetFromJsonAsync<ServerStatus>(new Uri(_base, "status"), JsonSerializerOptions.Web); }
        catch { return null; }
    }

    public async Task<byte[]?> GetBytesAsync(string url)
    {
        try { return await _http.GetByteArrayAsync(url); }
        catch { return null; }
    }

    /// <summary>Adresi varsayılan tarayıcıda açar.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { }
    }
}

/// <summary>Oyun açılınca pencereye ne olacağı (ayarlardaki sırayla).</summary>
public enum OnPlayAction { Tray, Minimize, Close, KeepOpen }
