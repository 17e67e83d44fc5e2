/*
 * Holds the shared palette as read-only colours and hands out fonts through a cache. The cache is
 * keyed by family, size and style, so every caller asking for the same font gets the same Font
 * instance. That instance is shared and outlives its users, so callers must not dispose it.
 */
using System.Collections.Generic;
using System.Drawing;

namespace BackupBox.Common
{
    public static class Theme
    {
        public static readonly Color Page = Color.FromArgb(242, 244, 247);
        public static readonly Color Card = Color.White;
        public static readonly Color Line = Color.FromArgb(222, 226, 232);
        public static readonly Color Text1 = Color.FromArgb(30, 36, 48);
        public static readonly Color Text2 = Color.FromArgb(110, 118, 132);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color Head = Color.FromArgb(24, 32, 48);
        public static readonly Color Ok = Color.FromArgb(22, 140, 80);
        public static readonly Color OkSoft = Color.FromArgb(225, 245, 234);
        public static readonly Color Warn = Color.FromArgb(200, 120, 10);
        public static readonly Color WarnSoft = Color.FromArgb(253, 243, 222);
        public static readonly Color Err = Color.FromArgb(210, 50, 50);
        public static readonly Color ErrSoft = Color.FromArgb(252, 229, 229);
        public static readonly Color LogBg = Color.FromArgb(28, 32, 40);
        public static readonly Color LogText = Color.FromArgb(210, 216, 224);

        // Fonts are cached so the 5-second refresh does not create new GDI objects.
        private static readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();

        public static Font Body() { return Get("Microsoft YaHei UI", 9f, FontStyle.Regular); }
        public static Font Bold(float size) { return Get("Microsoft YaHei UI", size, FontStyle.Bold); }
        public static Font Mono(float size) { return Get("Consolas", size, FontStyle.Regular); }

        private static Font Get(string family, float size, FontStyle style)
        {
            // The key joins family, size and style as text. For example, Bold(9.5f) keys as the
            // family name followed by "9.5" and "Bold", so two sizes that print the same share one
            // entry.
            string key = family + size + style;
            // The lock lets lookups from any thread share the dictionary. Creation also happens
            // inside it, so each key gets exactly one Font.
            lock (_fonts)
            {
                Font f;
                if (!_fonts.TryGetValue(key, out f)) _fonts[key] = f = new Font(family, size, style);
                return f;
            }
        }
    }
}
