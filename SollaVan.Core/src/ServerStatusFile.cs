/*
 * Fetches the server list from the API and writes it into the game folder as text, one "id status"
 * line per server. TryWriteAsync makes the request with a short timeout and swallows every
 * failure, leaving any existing file as it is. Render turns the JSON into the text.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SollaVan.Core;

/// <summary>
/// Oyun dizinine yazılan sunucu durum dosyası.
/// </summary>
public static class ServerStatusFile
{
    public const string RelativePath = "UserData/sunucular.txt";

    /// <summary>Durum listesini yazar; hata halinde sessizce atlar.</summary>
    public static async Task TryWriteAsync(HttpClient http, LauncherOptions o, string gameFolder, CancellationToken ct = default)
    {
        try
        {
            var url = new Uri(new Uri(o.ApiBaseUrl), "/api/sunucular");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 2.5 s limit covers both the request and reading the body.
            cts.CancelAfter(TimeSpan.FromSeconds(2.5));
            using var resp = await http.GetAsync(url, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;

            var content = Render(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
            if (content is null) return;

            var path = Path.Combine(gameFolder, "UserData", "sunucular.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a temp file and moving it over the target replaces the final path in one
            // step instead of writing it piecemeal.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content, Encoding.ASCII);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }

    /// <summary>JSON → "&lt;id&gt; &lt;open|yakinda|maint|closed&gt;" satırları. Bilinmeyen durum atlanır.</summary>
    public static string? Render(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("servers", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        var sb = new StringBuilder();
        foreach (var s in arr.EnumerateArray())
        {
            // Example: {"servers":[{"id":3,"status":" Open "},{"id":4,"status":"down"}]} gives "3
            // open\n". Invalid JSON or an id outside Int32 throws, and TryWriteAsync absorbs that.
            if (!s.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number) continue;
            var raw = s.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() ?? "" : "";
            var status = raw.Trim().ToLowerInvariant();
            if (status is "open" or "yakinda" or "maint" or "closed")
                sb.Append(idEl.GetInt32()).Append(' ').Append(status).Append('\n');
        }
        return sb.Length == 0 ? null : sb.ToString();
    }
}
