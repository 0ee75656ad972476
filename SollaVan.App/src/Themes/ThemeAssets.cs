/*
 * Loads and prepares the images for one numbered theme. Raw resolves each file name through a
 * fixed per-theme substitute table, then the given folder, then "temalar/ltemaN" under the app
 * base directory, then embedded resources. If none of those has the file, Get falls back to a few
 * shared stock assets. Each image found by Raw is size-checked against ThemeContract, trimmed to
 * its visible pixels and, when it has alpha, edge-cleaned; layer groups share one crop box so
 * their states stay aligned. Final results, nulls included, are cached per name. NewsFallback and
 * Window derive further values from Get's output, and Warnings collects problems for the caller.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SollaVan.App.Services;

namespace SollaVan.App.Themes;

/// <summary>Tek bir tema grubunun görselleri — klasörde, gömülüde veya otomatikte.</summary>
public sealed class ThemeAssets
{
    /// <summary>
    /// Processed images after crop and defringe, keyed case-insensitively; a null entry means the
    /// name was already tried and produced nothing, so it is not retried.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded images before any processing; AutoCrop reads group siblings from here so their alpha
    /// boxes come from unmodified pixels, and nulls are cached as well.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _raw = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Başka bir temanın gömülü görselinden alınan görseller: (tema, dosya) → kaynak tema.</summary>
    private static readonly Dictionary<(int theme, string name), int> Substitute = new()
    {
        [(2, "pencere_kapat.png")] = 3, [(2, "pencere_kapat_ust.png")] = 3, [(2, "pencere_kucult.png")] = 3,
    };

    public int Number { get; }
    public string? Folder { get; }
    public string Source { get; }
    public List<string> Warnings { get; } = [];

    public ThemeAssets(int number, string? folder)
    {
        // Out-of-range numbers are clamped, e.g. 0 becomes 1 and 9 becomes 5, so every ltemaN path
        // refers to themes 1 to 5.
        Number = Math.Clamp(number, 1, 5);
        // A folder that does not exist is stored as null, which makes FromFile skip that step of
        // the lookup chain.
        Folder = folder is not null && Directory.Exists(folder) ? folder : null;
        // This describes the theme as a whole; any single image can still come from a later step
        // of Raw's chain.
        Source = Folder is not null ? "klasör" : EmbeddedHas(Number) ? "gömülü" : "yordamsal";
        // Has[name] goes through Get, so checking for an image also loads, processes and caches
        // it.
        Has = new HasIndexer(this);
    }

    public BitmapSource? this[string name] => Get(name);

    public HasIndexer Has { get; }

    public BitmapSource? Get(string name)
    {
        // A cached null is returned as-is, so a missing or failing image is looked up only once.
        if (_cache.TryGetValue(name, out var v)) return v;
        BitmapSource? b = null;
        try
        {
            // Only images found by Raw are checked, cropped and defringed; stock images from
            // Fallback are returned untouched.
            b = Raw(name);
            if (b is not null)
            {
                // Check runs before AutoCrop, so the size warning compares the file's own
                // dimensions rather than the cropped size.
                Check(name, b);
                b = AutoCrop(name, b);
                // Gerçek alfalı görsellerdeki tozsu/beyaz kenar artıklarını temizle (alfayı koru).
                if (ThemeContract.NeedsAlpha(name) && HasAlpha(b.Format)) b = Defringe(b);
            }
            else b = Fallback(name);
        }
        catch { b = null; }
        // The result is cached even when the catch set it to null, so a broken image is not
        // decoded again on every request.
        _cache[name] = b;
        return b;
    }

    // Çözümlenmiş ham görsel — bulunamadıysa null (yordamsal sayılmaz, Check atlansın diye).
    private BitmapSource? Raw(string name)
    {
        if (_raw.TryGetValue(name, out var v)) return v;
        // Substituted names skip the folder and disk lookups entirely; theme 2's window buttons
        // always come from theme 3's embedded images. The name is lowercased because this table
        // uses the default case-sensitive comparer.
        if (Substitute.TryGetValue((Number, name.ToLowerInvariant()), out var eski))
            return _raw[name] = FromEmbedded(eski, name);
        // The first non-null source wins: the explicit folder, then the base-directory theme
        // folder, then the embedded resources.
        var b = FromFile(Folder, name) ?? FromFile(Path.Combine(AppContext.BaseDirectory, "temalar", $"ltema{Number}"), name)
            ?? FromEmbedded(Number, name);
        return _raw[name] = b;
    }

    // Aynı kutuyla kırpılan katman grupları; boş dizi = kırpma yok.
    private static string[] Group(string name)
    {
        var n = name.ToLowerInvariant();
        // Prefix matching pulls in the whole set, e.g. "btn_oyna_bas.png" yields all four
        // play-button layers, which are then cropped by one shared box.
        if (n.StartsWith("btn_oyna")) return ["btn_oyna.png", "btn_oyna_ust.png", "btn_oyna_bas.png", "btn_oyna_pasif.png"];
        if (n.StartsWith("btn_kucuk")) return ["btn_kucuk.png", "btn_kucuk_ust.png"];
        if (n.StartsWith("haber_kart")) return ["haber_kart.png", "haber_kart_ust.png"];
        if (n.StartsWith("girdi")) return ["girdi.png", "girdi_odak.png"];
        if (n.StartsWith("pencere_kapat")) return ["pencere_kapat.png", "pencere_kapat_ust.png"];
        if (n is "ilerleme_yol.png" or "ilerleme_dolgu.png") return ["ilerleme_yol.png", "ilerleme_dolgu.png"];   // yol ve dolgu aynı kutuyla kırpılır
        // An empty array tells AutoCrop to leave these images at full size.
        if (n.StartsWith("nokta_") || n.StartsWith("kanal_rozet") || n == "isik_cizgisi.png" || n == "sekme_alt_cizgi.png") return [];
        return [name];                                       // tek başına: kendi kutusuyla kırpılır
    }

    private BitmapSource AutoCrop(string name, BitmapSource b)
    {
        // Opaque names and images without an alpha channel are never cropped.
        if (!ThemeContract.NeedsAlpha(name) || !HasAlpha(b.Format)) return b;
        var grupta = Group(name);
        if (grupta.Length == 0) return b;
        // Kırpma kutusu, aynı ölçüdeki grup üyelerinin alfa kutularının birleşimidir;
        // kutu görselin tamamıysa kırpılmaz.
        Int32Rect? k = null;
        foreach (var uye in grupta)
        {
            // The requested image is used directly, while siblings come from Raw rather than Get,
            // so computing a box never re-enters cropping for another name.
            var u = string.Equals(uye, name, StringComparison.OrdinalIgnoreCase) ? b : Raw(uye);
            // Missing siblings or siblings of a different size are skipped, because a box in their
            // coordinates would not line up with b.
            if (u is null || u.PixelWidth != b.PixelWidth || u.PixelHeight != b.PixelHeight) continue;
            var kutu = AlphaBox(u);
            if (kutu is null) continue;
            // Example: boxes (10,20,100,50) and (5,25,90,60) merge to x 5..110 and y 20..85, which
            // is (5,20,105,65).
            k = k is null ? kutu : Union(k.Value, kutu.Value);   // katman yan katmanlarını da kapsasın
        }
        // No visible pixel in any member gives a null box, and a box covering the whole image
        // changes nothing; both cases return the image uncropped.
        if (k is null || (k.Value.Width == b.PixelWidth && k.Value.Height == b.PixelHeight)) return b;
        var kırpık = new CroppedBitmap(b, k.Value);
        kırpık.Freeze();
        return kırpık;
    }

    private static Int32Rect Union(Int32Rect a, Int32Rect b)
    {
        // Right and bottom edges are exclusive (X + Width), so the merged width and height come
        // out exact without adding one.
        int x1 = Math.Min(a.X, b.X), y1 = Math.Min(a.Y, b.Y);
        int x2 = Math.Max(a.X + a.Width, b.X + b.Width), y2 = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(x1, y1, x2 - x1, y2 - y1);
    }

    private static byte[] Alpha(BitmapSource b, out int w, out int h)
    {
        // The conversion gives a fixed 4-byte B,G,R,A layout with alpha at offset 3. AlphaBox,
        // Defringe and Window all index pixels this way, and the full pixel buffer is returned,
        // not just the alpha.
        var px32 = new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
        w = px32.PixelWidth; h = px32.PixelHeight;
        var buf = new byte[w * h * 4];
        px32.CopyPixels(buf, w * 4, 0);
        return buf;
    }

    private static Int32Rect? AlphaBox(BitmapSource b)
    {
        var a = Alpha(b, out int w, out int h);
        int x1 = w, y1 = h, x2 = -1, y2 = -1;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            // Alpha 8 or less counts as empty, so faint noise does not enlarge the crop box.
            if (a[(y * w + x) * 4 + 3] <= 8) continue;
            if (x < x1) x1 = x; if (x > x2) x2 = x; if (y < y1) y1 = y; if (y > y2) y2 = y;
        }
        // The bounds are inclusive, so x1=3 and x2=7 give width 5; an image with no visible pixel
        // leaves x2 at -1 and returns null.
        return x2 < 0 ? null : new Int32Rect(x1, y1, x2 - x1 + 1, y2 - y1 + 1);
    }

    /// <summary>Alfası 250'nin altındaki piksellere, saf (≥250) ya da önceden düzeltilmiş komşularının
    /// ortalama rengini en çok 6 tur boyunca yayar; beyaz/tozlu kenar artıklarını siler. Alfaya
    /// dokunmaz, yalnız RGB temiz olur.</summary>
    private static BitmapSource Defringe(BitmapSource b)
    {
        var px = Alpha(b, out int w, out int h);
        var done = new bool[w * h];
        // Pixels with alpha 250 or more are anchors whose colour is kept and spread outward.
        for (int i = 0; i < w * h; i++) done[i] = px[i * 4 + 3] >= 250;     // saf içi = çıpa
        var sinir = new List<int>();
        for (int iter = 0; iter < 6; iter++)
        {
            sinir.Clear();
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (done[i]) continue;                       // artık fringe değil (saf veya düzeltilmiş)
                int sr = 0, sg = 0, sb = 0, n = 0;
                // Only neighbours that are already anchors or fixed contribute; bytes 0, 1 and 2
                // are blue, green and red in Bgra32.
                void ekle(int j) { if (!done[j]) return; sb += px[j * 4]; sg += px[j * 4 + 1]; sr += px[j * 4 + 2]; n++; }
                if (x > 0) ekle(i - 1);
                if (x < w - 1) ekle(i + 1);
                if (y > 0) ekle(i - w);
                if (y < h - 1) ekle(i + w);
                if (n == 0) continue;                        // henüz çıpa komşusu yok, sonraki tura
                // Only the colour bytes are overwritten; the alpha at offset 3 keeps its value.
                px[i * 4] = (byte)(sb / n); px[i * 4 + 1] = (byte)(sg / n); px[i * 4 + 2] = (byte)(sr / n);
                sinir.Add(i);
            }
            if (sinir.Count == 0) break;
            // Pixels are marked done only after the whole scan, so a pixel fixed in this round
            // cannot feed its neighbours until the next one. After six rounds, fringe up to six
            // pixels from an anchor is recoloured, and farther pixels keep their colour.
            foreach (var i in sinir) done[i] = true;         // katman katman ilerle
        }
        // The output is always a new 96-DPI Bgra32 bitmap, whatever the source format was.
        var sonuc = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        sonuc.Freeze();
        return sonuc;
    }

    /// <summary>Haber resim paneli yedeği: 0 için haber_yok; diğerleri için kanal_resim_i, yoksa ya da
    /// 300 pikselden darsa arkaplan görselinden kanalın konumunda 820×460 oranlı bir kırpma.
    /// Arkaplan da yoksa haber_yok. Sonuç önbelleğe alınır.</summary>
    public BitmapSource? NewsFallback(int i)
    {
        // The index wraps into 0..3, negatives included: -1 becomes 3 and 5 becomes 1.
        i = ((i % 4) + 4) % 4;
        if (_newsFb.TryGetValue(i, out var önbel)) return önbel;
        var b = i == 0 ? Get("haber_yok.png") : Get($"kanal_resim_{i}.png");
        // The else below belongs to the inner if. With no background, a narrow channel image stays
        // as it is, because ??= only replaces null, and index 0 tries haber_yok again.
        if (b is null || (i > 0 && b.PixelWidth < 300))       // boş/çok küçük → arkaplan kırpması
            if (Get("arkaplan.png") is { } bg && i > 0)
            {
                // For a 2200×1280 background: bw=924, bh=518, and after the height clamp bw=923. x
                // is 88 for i=1, 638 for i=2 and 1189 for i=3, with y=153.
                int bw = (int)(bg.PixelWidth * 0.42), bh = (int)(bw * 460.0 / 820);
                // Width is recomputed from the clamped height, so the 820:460 ratio holds even for
                // very wide backgrounds.
                bh = Math.Min(bh, bg.PixelHeight); bw = (int)(bh * 820.0 / 460);
                int x = i == 1 ? (int)(bg.PixelWidth * 0.04) : i == 2 ? (bg.PixelWidth - bw) / 2
                    : bg.PixelWidth - bw - (int)(bg.PixelWidth * 0.04);
                int y = (int)(bg.PixelHeight * 0.12);
                // The crop is pulled up to fit the bottom edge, and Math.Max below keeps the
                // origin from going negative.
                if (y + bh > bg.PixelHeight) y = bg.PixelHeight - bh;
                var kırpma = new CroppedBitmap(bg, new Int32Rect(Math.Max(0, x), Math.Max(0, y), bw, bh));
                kırpma.Freeze();
                b = kırpma;
            }
            else b ??= Get("haber_yok.png");
        // Cached per wrapped index, so 1 and 5 share one entry.
        _newsFb[i] = b;
        return b;
    }
    private readonly Dictionary<int, BitmapSource?> _newsFb = new();

    private readonly Dictionary<string, Thickness?> _win = new();

    /// <summary>Şablonun kendi cam alanı (piksel şeffaflığına göre, oransal kenar payları olarak).</summary>
    public Thickness? Window(string name, double sx, double sy)
    {
        // Results are cached per image name and probe fractions.
        var key = $"{name}|{sx}|{sy}";
        if (_win.TryGetValue(key, out var cached)) return cached;
        Thickness? sonuc = null;
        var b = Get(name);
        if (b is not null && HasAlpha(b.Format))
        {
            var a = Alpha(b, out int w, out int h);
            byte A(int x, int y) => a[(y * w + x) * 4 + 3];
            // sx and sy are fractions of the size that pick a probe point, e.g. 0.5 and 0.5 for
            // the centre; they are expected in [0,1) so the point lands inside the image.
            int cx = (int)(w * sx), cy = (int)(h * sy);
            // An opaque probe point (alpha 40 or more) leaves the result null.
            if (A(cx, cy) < 40) // camın ortası da saydam; etrafını yay
            {
                // Scanning follows only the probe's row and column, so the margins come from the
                // transparent cross through that point, not from the whole clear region.
                int l = cx, r = cx, t = cy, bm = cy;
                while (l > 0 && A(l - 1, cy) < 40) l--;
                while (r < w - 1 && A(r + 1, cy) < 40) r++;
                while (t > 0 && A(cx, t - 1) < 40) t--;
                while (bm < h - 1 && A(cx, bm + 1) < 40) bm++;
                // Example: w=1000, l=100, r=899 gives left 0.1 and right (1000-1-899)/1000 = 0.1.
                sonuc = new Thickness((double)l / w, (double)t / h, (double)(w - 1 - r) / w, (double)(h - 1 - bm) / h);
            }
        }
        _win[key] = sonuc;
        return sonuc;
    }

    private BitmapSource? FromFile(string? dir, string name)
    {
        if (dir is null) return null;
        var p = Path.Combine(dir, name);
        if (!File.Exists(p)) return null;
        // Bozuk/okunamayan dosya uyarı bırakır; arama sıradaki kaynağa geçer.
        try { using var fs = File.OpenRead(p); return Decode(fs); }
        catch (Exception ex) { Warnings.Add($"{name}: okunamadı ({ex.Message})"); return null; }
    }

    // ---------------------------------------------------------------- gömülü

    private static readonly Dictionary<string, string> Embedded = Assembly.GetExecutingAssembly()
        .GetManifestResourceNames()
        .Where(n => n.Replace('\\', '/').StartsWith("temalar/", StringComparison.OrdinalIgnoreCase))
        .ToDictionary(n => n.Replace('\\', '/')[8..], n => n, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Supports binding paths such as Has[name]; every lookup calls Get and shares its cache.
    /// </summary>
    public sealed class HasIndexer
    {
        private readonly ThemeAssets _t;
        public HasIndexer(ThemeAssets t) => _t = t;
        public bool this[string name] => _t.Get(name) is not null;
    }

    /// <summary>
    /// A theme counts as embedded if any resource lies under its ltemaN/ prefix.
    /// </summary>
    private static bool EmbeddedHas(int n) => Embedded.Keys.Any(k => k.StartsWith($"ltema{n}/", StringComparison.OrdinalIgnoreCase));

    private static BitmapSource? FromEmbedded(int n, string name)
    {
        // Keys drop the "temalar/" prefix and use forward slashes, so a lookup such as
        // "ltema2/logo.png" matches case-insensitively.
        if (!Embedded.TryGetValue($"ltema{n}/{name}", out var res)) return null;
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res)!;
        return Decode(s);
    }

    /// <summary>
    /// Only three names have stock replacements; lowercasing makes the match case-insensitive.
    /// </summary>
    private static BitmapSource? Fallback(string name) => name.ToLowerInvariant() switch
    {
        "arkaplan.png" => AssetStore.Get("hero/hero.jpg"),
        "logo.png" => AssetStore.Get("logo/logo.png"),
        "haber_yok.png" => AssetStore.Get("news/news-placeholder.jpg"),
        _ => null,
    };

    private static BitmapSource Decode(Stream s)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole stream inside EndInit, so callers may dispose the stream right
        // away; Freeze makes the image usable from any thread.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = s;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    private void Check(string name, BitmapSource b)
    {
        // Names without an entry in Sizes are not checked at all.
        if (!ThemeContract.Sizes.TryGetValue(name, out var exp)) return;
        // The expected bar height depends on the theme, 130 for theme 1 and 170 for others,
        // overriding the 150 in Sizes.
        if (name.Equals("ust_cubuk.png", StringComparison.OrdinalIgnoreCase))
            exp = Number == 1 ? (2200, 130) : (2200, 170);
        if (b.PixelWidth != exp.W || b.PixelHeight != exp.H)
            Warnings.Add($"{name}: {b.PixelWidth}x{b.PixelHeight} (beklenen {exp.W}x{exp.H}) — ölçeklendi");
        if (ThemeContract.NeedsAlpha(name) && !HasAlpha(b.Format))
            Warnings.Add($"{name}: şeffaf değil (PNG alfa yok) — kenarlarda kutu görünebilir");
    }

    /// <summary>
    /// Indexed formats are included because their palettes can carry transparent entries.
    /// </summary>
    private static bool HasAlpha(System.Windows.Media.PixelFormat f) =>
        f == PixelFormats.Bgra32 || f == PixelFormats.Pbgra32 || f == PixelFormats.Prgba64 || f == PixelFormats.Rgba64
        || f == PixelFormats.Prgba128Float || f == PixelFormats.Rgba128Float || f == PixelFormats.Indexed8
        || f == PixelFormats.Indexed4 || f == PixelFormats.Indexed2 || f == PixelFormats.Indexed1;
}

/// <summary>Tema görsellerinin beklenen ölçüleri (referans 2200×1280) ve saydamlık gereksinimi.</summary>
public static class ThemeContract
{
    /// <summary>
    /// Any name missing from Opaque needs alpha, including names that have no entry in Sizes.
    /// </summary>
    public static bool NeedsAlpha(string name) => !Opaque.Contains(name);
    private static readonly HashSet<string> Opaque = new(StringComparer.OrdinalIgnoreCase)
        { "arkaplan.png", "haber_yok.png", "onizleme.png", "kanal_resim_1.png", "kanal_resim_2.png", "kanal_resim_3.png", "kanal_resim_4.png", "ilerleme_dolgu_pul.png" };

    public static readonly Dictionary<string, (int W, int H)> Sizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arkaplan.png"] = (2200, 1280), ["logo.png"] = (1000, 440),
        ["haber_kart.png"] = (820, 560), ["haber_kart_ust.png"] = (820, 560), ["haber_satir.png"] = (940, 170),
        ["panel.png"] = (900, 1100), ["btn_oyna.png"] = (760, 220), ["btn_oyna_ust.png"] = (760, 220),
        ["btn_oyna_bas.png"] = (760, 220), ["btn_oyna_pasif.png"] = (760, 220), ["btn_kucuk.png"] = (360, 96),
        ["btn_kucuk_ust.png"] = (360, 96), ["ilerleme_yol.png"] = (1800, 80), ["ilerleme_dolgu.png"] = (1800, 80),
        ["girdi.png"] = (900, 110), ["girdi_odak.png"] = (900, 110), ["ikon_kullanici.png"] = (64, 64),
        ["ikon_kilit.png"] = (64, 64), ["ikon_eposta.png"] = (64, 64), ["ikon_ayarlar.png"] = (64, 64),
        ["ikon_site.png"] = (64, 64), ["ikon_instagram.png"] = (64, 64), ["pencere_kucult.png"] = (64, 64),
        ["pencere_kapat.png"] = (64, 64), ["pencere_kapat_ust.png"] = (64, 64), ["kanal_satir.png"] = (640, 96),
        ["nokta_yesil.png"] = (32, 32), ["nokta_sari.png"] = (32, 32), ["nokta_kirmizi.png"] = (32, 32),
        ["nokta_gri.png"] = (32, 32), ["ayirici.png"] = (800, 30), ["haber_yok.png"] = (820, 460),
        ["onizleme.png"] = (440, 256), ["ust_cubuk.png"] = (2200, 150), ["ilerleme_uc_sol.png"] = (300, 240),
        ["ilerleme_uc_sag.png"] = (300, 240), ["pencere_kenar.png"] = (2200, 1280),
        ["kanal_resim_1.png"] = (240, 170), ["kanal_resim_2.png"] = (240, 170),
        ["kanal_resim_3.png"] = (240, 170), ["kanal_resim_4.png"] = (240, 170), ["sayac_kart.png"] = (760, 220),
        ["sekme_alt_cizgi.png"] = (260, 30), ["canli_panel.png"] = (700, 1080), ["isik_cizgisi.png"] = (400, 60),
        ["amblem.png"] = (760, 760), ["kanal_rozet.png"] = (180, 180),
        ["kanal_rozet_parilti_yesil.png"] = (180, 180), ["kanal_rozet_parilti_sari.png"] = (180, 180), ["kanal_rozet_parilti_kirmizi.png"] = (180, 180), ["ilerleme_dolgu_pul.png"] = (512, 64), ["alt_serit.png"] = (2200, 260),
    };
}
