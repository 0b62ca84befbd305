using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace bravilio
{
    // BelreTro brand colours + bundled fonts in one place, so every window / dialog
    // shares one look. Includes the "BelreTro" wordmark layout:
    // "Num" rendered in Violet and "Proof" in Emerald, Bricolage Grotesque ExtraBold,
    // sitting directly beside each other (zero gap).
    internal static class Brand
    {
        /// <summary>
        /// All palette entries are opaque RGB values, since the three-argument FromArgb sets alpha
        /// to 255. Tint and TintStrong are pre-blended solid colours, not translucent overlays.
        /// </summary>
        public static readonly Color Violet = Color.FromArgb(0x5B, 0x2A, 0x86);
        public static readonly Color VioletDark = Color.FromArgb(0x4a, 0x21, 0x70);
        public static readonly Color Emerald = Color.FromArgb(0x1E, 0x8A, 0x5B);
        public static readonly Color EmeraldDark = Color.FromArgb(0x17, 0x6e, 0x48);
        public static readonly Color Ink = Color.FromArgb(0x24, 0x1E, 0x2B);
        public static readonly Color Paper = Color.FromArgb(0xFA, 0xF7, 0xF2);
        public static readonly Color Lilac = Color.FromArgb(0xb7, 0x9b, 0xdb);
        public static readonly Color Mint = Color.FromArgb(0x46, 0xc6, 0x8c);
        public static readonly Color InkSoft = Color.FromArgb(0x4b, 0x44, 0x55);
        public static readonly Color Muted = Color.FromArgb(0x7d, 0x76, 0x8a);
        public static readonly Color Faint = Color.FromArgb(0xa9, 0xa2, 0xb4);
        public static readonly Color Line = Color.FromArgb(0xe6, 0xe0, 0xd6);
        public static readonly Color LineStrong = Color.FromArgb(0xd3, 0xcb, 0xbe);
        public static readonly Color PaperDeep = Color.FromArgb(0xf3, 0xee, 0xe6);
        public static readonly Color Tint = Color.FromArgb(0xf2, 0xec, 0xf8);          // violet @ ~7%
        public static readonly Color TintStrong = Color.FromArgb(0xe3, 0xd7, 0xf0);    // violet @ ~16%
        public static readonly Color EmeraldTint = Color.FromArgb(0xe7, 0xf4, 0xec);
        public static readonly Color Amber = Color.FromArgb(0xb7, 0x79, 0x1f);
        public static readonly Color AmberTint = Color.FromArgb(0xfb, 0xf1, 0xda);
        public static readonly Color Red = Color.FromArgb(0xb2, 0x30, 0x30);
        public static readonly Color RedTint = Color.FromArgb(0xfb, 0xea, 0xea);
        public static readonly Color InkRaised = Color.FromArgb(0x2e, 0x27, 0x37);
        public static readonly Color InkLine = Color.FromArgb(0x3d, 0x35, 0x48);

        private const string DisplayFamily = "Bricolage Grotesque";
        private const string BodyFamily = "Hanken Grotesk";

        /// <summary>
        /// Null means not loaded yet. Load assigns it before trying any file, so loading is
        /// attempted only once per process.
        /// </summary>
        private static PrivateFontCollection _pfc;
        public static string FontDir; // if null we look beside the exe

        // Load bundled fonts into a PrivateFontCollection so we aren't limited by what's
        // installed on the machine. Silent no-op if the files aren't there (falls back to Segoe UI).
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string name, uint fl, IntPtr res);
        private const uint FR_PRIVATE = 0x10;

        private static void Load()
        {
            // Set before the try so a missing folder or failed load still counts as loaded. Later
            // calls return at once and Make falls back to Segoe UI.
            if (_pfc != null) return;
            _pfc = new PrivateFontCollection();
            try
            {
                string dir = FontDir ?? DefaultFontDir();
                // FontDir is read only on this first load. Setting it after the first font request
                // does not change which fonts are loaded.
                if (dir == null || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "*.ttf"))
                {
                    _pfc.AddFontFile(f);
                    // Register PRIVATELY so GDI+ can resolve the family by name.
                    AddFontResourceEx(f, FR_PRIVATE, IntPtr.Zero);
                }
                // Family names are keyed case-insensitively, so a lookup like "Bricolage Grotesque
                // ExtraBold" matches however the TTF cases its name.
                foreach (FontFamily fam in _pfc.Families) _families[fam.Name] = fam;
            }
            catch { /* fall back to Segoe UI if the font can't be loaded */ }
        }

        // Fonts live under <exe dir>/Resources/fonts or <exe dir>/fonts
        private static string DefaultFontDir()
        {
            try
            {
                // CodeBase is a file URI. LocalPath turns it into a filesystem path, so fonts are
                // looked up beside the assembly, not in the current directory.
                string appDir = Path.GetDirectoryName(new Uri(typeof(Brand).Assembly.CodeBase).LocalPath);
                foreach (string candidate in new[] {
                    Path.Combine(appDir, "Resources", "fonts"),
                    Path.Combine(appDir, "fonts") })
                    if (Directory.Exists(candidate)) return candidate;
            }
            catch { }
            return null;
        }

        // Public path to one of the bundled TTFs (e.g. "Hanken-Medium.ttf"), or null if missing.
        public static string FontFile(string name)
        {
            try
            {
                string dir = FontDir ?? DefaultFontDir();
                // This does not call Load, so it works whether or not the fonts were registered.
                string p = dir == null ? null : Path.Combine(dir, name);
                return p != null && File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        // Pick the exact weight file (e.g. "FamilyName SemiBold"), falling back to the family name.
        private static Font Make(string family, string weightSuffix, float size, FontStyle style)
        {
            // Size is formatted with the current culture, e.g. "Hanken Grotesk|SemiBold|10.5|0".
            // The key only needs to stay consistent within one process.
            string cacheKey = family + "|" + weightSuffix + "|" + size + "|" + (int)style;
            // The lock guards _cache, _families and the one-time Load.
            lock (_lock)
            {
                Font cached;
                if (_cache.TryGetValue(cacheKey, out cached)) return cached;

                Load();
                Font f = null;
                // ("Bricolage Grotesque", "ExtraBold") looks up "Bricolage Grotesque ExtraBold".
                // An empty suffix looks up the bare family name.
                string wantName = weightSuffix.Length > 0 ? family + " " + weightSuffix : family;
                try
                {
                    FontFamily want;
                    if (_families.TryGetValue(wantName, out want)
                        && want.IsStyleAvailable(style))
                        f = new Font(want, size, style, GraphicsUnit.Point);
                    else
                    {   // requested family+weight not in our private set → fall back to any
                        // weight of the same family we do have
                        FontFamily fam;
                        if (_families.TryGetValue(family, out fam)
                            && fam.IsStyleAvailable(style))
                            f = new Font(fam, size, style, GraphicsUnit.Point);
                    }
                }
                catch { f = null; }
                if (f == null)
                {
                    // Fall back to Segoe UI, bold for the heavier weights.
                    bool wantBold = (style & FontStyle.Bold) != 0 || weightSuffix == "SemiBold" || weightSuffix == "ExtraBold";
                    f = new Font("Segoe UI", size, wantBold ? (style | FontStyle.Bold) : style, GraphicsUnit.Point);
                }
                // Cached fonts are shared by every caller and are never disposed here, so callers
                // must not dispose what they get back.
                _cache[cacheKey] = f;
                return f;
            }
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, FontFamily> _families =
            new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Font> _cache =
            new Dictionary<string, Font>();

        public static Font Body(float size, FontStyle style = FontStyle.Regular) => Make(BodyFamily, "", size, style);
        public static Font BodySemi(float size) => Make(BodyFamily, "SemiBold", size, FontStyle.Regular);
        public static Font Display(float size) => Make(DisplayFamily, "", size, FontStyle.Bold);
        public static Font Wordmark(float size) => Make(DisplayFamily, "ExtraBold", size, FontStyle.Regular);
        public static Font Tagline(float size) => Make(DisplayFamily, "Medium", size, FontStyle.Regular);

        // Paints "Num" + "Proof" directly adjacent (zero gap), each half in its own brand colour.
        // `x,y` is the top-left of the "N"; returns the total width.
        public static float DrawWordmark(Graphics g, float x, float y, float size, bool onDark = false)
        {
            Font f = Wordmark(size);
            using (SolidBrush numBrush = new SolidBrush(onDark ? Lilac : Violet))
            using (SolidBrush proofBrush = new SolidBrush(onDark ? Mint : Emerald))
            {
                // GenericTypographic drops GDI+'s default side padding, so the measured width of
                // "Num" puts "Proof" flush against it.
                StringFormat sf = StringFormat.GenericTypographic;   // no extra inner padding
                // This changes the caller's Graphics and leaves the hint set after returning.
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                float numW = g.MeasureString("Num", f, PointF.Empty, sf).Width;
                g.DrawString("Num", f, numBrush, x, y, sf);
                g.DrawString("Proof", f, proofBrush, x + numW, y, sf);
                // The result is the sum of both measured widths, so callers can place content
                // right after the wordmark.
                return numW + g.MeasureString("Proof", f, PointF.Empty, sf).Width;
            }
        }
    }
}
