/*
 * Loads images by relative name, first from an assets folder beside the executable and then from
 * resources embedded in the assembly, and decodes them into frozen WPF bitmaps. Every lookup
 * result is cached under a case-insensitive name, including a miss or a decode failure, so later
 * calls for that name return the cached result without trying again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace SollaVan.App.Services
{
    /// <summary>Görseller: önce uygulama yanındaki assets/ dizini, yoksa derlemeye
    /// gömülü kaynak. Sonuç (bulunamadıysa null) önbelleğe alınır.</summary>
    public static class AssetStore
    {
        static Dictionary<string, string> BuildIndex()
        {
            var idx = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rn in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // Resource names are normalised to forward slashes and the 7-character "assets/"
                // prefix is cut off. For example, "assets/ui/logo.png" is indexed as
                // "ui/logo.png", the same form callers pass to Get.
                var n = rn.Replace('\\', '/');
                if (n.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
                    idx[n[7..]] = rn;
            }
            return idx;
        }
        static readonly Dictionary<string, string> Embedded = BuildIndex();
        static readonly Dictionary<string, BitmapSource?> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        public static bool Exists(string name) => Get(name) is not null;

        public static BitmapSource? Get(string name)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            BitmapSource? bmp = null;
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "assets",
                    name.Replace('/', Path.DirectorySeparatorChar));
                // A loose file takes precedence over an embedded resource of the same name.
                if (File.Exists(path))
                {
                    using var s = File.OpenRead(path);
                    bmp = Decode(s);
                }
                else if (Embedded.TryGetValue(name, out var rn))
                {
                    using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(rn)!;
                    bmp = Decode(s);
                }
            }
            catch { bmp = null; }
            // Null results are stored too, so a missing or broken image is not looked up again.
            Cache[name] = bmp;
            return bmp;
        }

        private static BitmapSource Decode(Stream s)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;   // akıştan sonra açık tutma
            bi.StreamSource = s;
            bi.EndInit();
            // Freezing makes the bitmap immutable and usable from threads other than the one that
            // created it.
            bi.Freeze();
            return bi;
        }
    }
}
