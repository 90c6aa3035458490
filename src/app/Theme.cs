/*
 * Holds the app's shared colors, fonts and DPI scale factor, and the text, rounded-box and gauge
 * drawing helpers built on them. Initialize must run before any font property is read: it sets the
 * scale on every call but creates the fonts only on the first. S converts sizes given for 96 DPI
 * into pixels using that scale. The text helpers wrap TextRenderer with fixed flags, and DrawGauge
 * draws a track and a fill through FillRounded, which gets its outline from Rounded.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcLoadNavigator
{
    /// <summary>色・フォント・DPI 倍率と、共通の描画処理。</summary>
    public static class Theme
    {
        /// <summary>
        /// Ratio of the current DPI to 96, set by Initialize; until then it is 1, so S returns its
        /// input unchanged.
        /// </summary>
        private static float scale = 1f;

        public static readonly Color Background = Color.FromArgb(244, 246, 249);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceAlt = Color.FromArgb(249, 250, 252);
        public static readonly Color Border = Color.FromArgb(220, 225, 232);
        public static readonly Color Hover = Color.FromArgb(238, 243, 250);
        public static readonly Color Selection = Color.FromArgb(220, 235, 255);
        public static readonly Color Text = Color.FromArgb(31, 41, 51);
        public static readonly Color TextSub = Color.FromArgb(107, 119, 133);
        public static readonly Color Info = Color.FromArgb(31, 111, 235);
        public static readonly Color Caution = Color.FromArgb(217, 130, 43);
        public static readonly Color Danger = Color.FromArgb(208, 52, 44);
        public static readonly Color Stable = Color.FromArgb(46, 158, 91);

        // Categorizer の分類順
        public static readonly Color[] CategoryColors = new Color[]
        {
            Color.FromArgb(0, 120, 212),    // Windows Update
            Color.FromArgb(16, 137, 62),    // ウイルス対策
            Color.FromArgb(234, 67, 53),    // Webブラウザ
            Color.FromArgb(124, 77, 255),   // Codex & Claude
            Color.FromArgb(233, 30, 140),   // AIイラスト
            Color.FromArgb(96, 125, 139),   // Windows機能
            Color.FromArgb(0, 172, 193),    // クラウド同期
            Color.FromArgb(255, 160, 0)     // その他のアプリ
        };

        /// <summary>
        /// These stay null until Initialize runs; they are sized in points, so the system enlarges
        /// them for DPI and they do not use S.
        /// </summary>
        public static Font Base { get; private set; }
        public static Font BaseBold { get; private set; }
        public static Font Small { get; private set; }
        public static Font SmallBold { get; private set; }
        public static Font Headline { get; private set; }
        public static Font Title { get; private set; }
        public static Font Chip { get; private set; }
        public static Font Mono { get; private set; }

        /// <summary>dpi が null なら画面の DPI を使う。フォントは pt 指定なので DPI に合わせて大きくなる。</summary>
        public static void Initialize(float? dpi)
        {
            // If reading the screen DPI throws, this 96 remains and the scale becomes 1.
            float value = 96f;
            if (dpi.HasValue) value = dpi.Value;
            else
            {
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) value = g.DpiX; }
                catch (Exception) { }
            }
            // For example, 144 DPI gives 1.5, and a zero or negative DPI gives 1.
            scale = value > 0 ? value / 96f : 1f;
            // Fonts are built once; later calls only change the scale.
            if (Base != null) return;
            string face = PickFace("Yu Gothic UI", "Meiryo UI");
            Base = new Font(face, 9.5f);
            BaseBold = new Font(face, 9.5f, FontStyle.Bold);
            Small = new Font(face, 8.5f);
            SmallBold = new Font(face, 8.5f, FontStyle.Bold);
            Headline = new Font(face, 13f, FontStyle.Bold);
            Title = new Font(face, 16f, FontStyle.Bold);
            Chip = new Font(face, 7.5f);
            Mono = new Font(PickFace("BIZ UDGothic", "MS Gothic"), 9.5f);
        }

        // 入っている方の書体 (どちらも無ければ先の名前のまま: 代わりの書体が選ばれる)
        private static string PickFace(string first, string second)
        {
            // The first name wins whenever it is installed, even if the second appears earlier in
            // the family list.
            foreach (FontFamily f in FontFamily.Families)
                if (f.Name == first) return first;
            foreach (FontFamily f in FontFamily.Families)
                if (f.Name == second) return second;
            return first;
        }

        public static int S(int px)
        {
            // Math.Round rounds halves to the even number: at scale 1.25, S(10) is 12.5 and
            // returns 12, while S(6) is 7.5 and returns 8.
            return (int)Math.Round(px * scale);
        }

        public static Color LevelColor(LoadLevel level)
        {
            // Any value other than High or Medium gets Stable.
            if (level == LoadLevel.High) return Danger;
            if (level == LoadLevel.Medium) return Caution;
            return Stable;
        }

        /// <summary>落ち着き (緑) から混雑 (赤) まで。</summary>
        public static Color GaugeColor(double percent)
        {
            // For example, 85 and above is Danger, 45 up to just under 85 is Caution, and 44.9 is
            // Stable.
            if (percent >= 85) return Danger;
            if (percent >= 45) return Caution;
            return Stable;
        }

        public static Color DriveColor(int index)
        {
            // Index 0 is blue; every other index, negative ones included, is purple.
            return index == 0 ? Color.FromArgb(0, 120, 212) : Color.FromArgb(142, 68, 173);
        }

        private static TextFormatFlags Align(ContentAlignment a)
        {
            // Left and Top are both zero flags, so the horizontal flag is picked first and a
            // vertical flag is then added only for middle and bottom rows.
            TextFormatFlags f = TextFormatFlags.Left;
            if (a == ContentAlignment.TopCenter || a == ContentAlignment.MiddleCenter || a == ContentAlignment.BottomCenter) f = TextFormatFlags.HorizontalCenter;
            if (a == ContentAlignment.TopRight || a == ContentAlignment.MiddleRight || a == ContentAlignment.BottomRight) f = TextFormatFlags.Right;
            if (a == ContentAlignment.MiddleLeft || a == ContentAlignment.MiddleCenter || a == ContentAlignment.MiddleRight) f |= TextFormatFlags.VerticalCenter;
            if (a == ContentAlignment.BottomLeft || a == ContentAlignment.BottomCenter || a == ContentAlignment.BottomRight) f |= TextFormatFlags.Bottom;
            return f;
        }

        /// <summary>1 行で描き、入りきらない分は … にする。</summary>
        public static void DrawText(Graphics g, string text, Font font, Rectangle rect, Color color, ContentAlignment align)
        {
            // Empty text or an empty rectangle draws nothing.
            if (string.IsNullOrEmpty(text) || rect.Width <= 0 || rect.Height <= 0) return;
            TextRenderer.DrawText(g, text, font, rect, color,
                Align(align) | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static void DrawWrapped(Graphics g, string text, Font font, Rectangle rect, Color color)
        {
            if (string.IsNullOrEmpty(text) || rect.Width <= 0 || rect.Height <= 0) return;
            TextRenderer.DrawText(g, text, font, rect, color,
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static Size Measure(string text, Font font)
        {
            // Size.Empty sets no width limit, so the result is the width of one unbroken line;
            // null is measured as an empty string.
            return TextRenderer.MeasureText(text ?? string.Empty, font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static Size MeasureWrapped(string text, Font font, int width)
        {
            // The unlimited height lets the result report the full wrapped height, and the width
            // is kept at least 1.
            return TextRenderer.MeasureText(text ?? string.Empty, font, new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>角丸の四角。border が Color.Empty なら枠なし。</summary>
        public static void FillRounded(Graphics g, Rectangle rect, int radius, Color fill, Color border)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            using (GraphicsPath path = Rounded(rect, radius))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                // Only Color.Empty itself skips the outline.
                if (border != Color.Empty)
                    using (Pen p = new Pen(border)) g.DrawPath(p, path);
            }
        }

        public static void DrawGauge(Graphics g, Rectangle rect, double percent, Color color)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            // The percent is clamped to 0–100 before the fill width is worked out.
            double p = Math.Max(0, Math.Min(100, percent));
            // The full-width track uses a radius of half the height, which makes a pill shape.
            FillRounded(g, rect, rect.Height / 2, Border, Color.Empty);
            int w = (int)Math.Round(rect.Width * p / 100.0);
            // The fill is never narrower than the height, so a small value still shows a rounded
            // cap: with width 200, height 8 and 2 percent, w is 4, but 8 pixels are drawn.
            if (w > 0) FillRounded(g, new Rectangle(rect.X, rect.Y, Math.Max(w, rect.Height), rect.Height), rect.Height / 2, color, Color.Empty);
        }

        private static GraphicsPath Rounded(Rectangle r, int radius)
        {
            // The diameter is capped at the shorter side and is at least 1. For example, a 100×10
            // rectangle with radius 8 gives d = 10.
            int d = Math.Max(1, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
            var path = new GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            // The -1 keeps the right and bottom arcs inside the rectangle, so the outline pen
            // stays within its pixels.
            path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
            // Each AddArc joins the previous arc with a straight line; CloseFigure adds the last
            // edge back to the first arc.
            path.CloseFigure();
            return path;
        }
    }
}
