/*
 * Shared drawing toolkit for the custom controls: status and tab colors, common TextRenderer flag
 * sets, two 16-pixel line icons that match the Glyph delegate, and helpers that draw cards, pills
 * and proportional stacked bars. Fonts come from a cache keyed by family, size and weight, so
 * painting code can request them on every frame. Text and Width use the same NoPrefix and
 * NoPadding flags, so measured widths line up with drawn text. RobustRange computes
 * outlier-trimmed bounds, the formatters use the invariant culture, and StyleGrid and DoubleBuffer
 * prepare grids and controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace LorveLix
{
    /// <summary>
    /// グラフ/タブ/表が共有する部品・描画ヘルパー。
    /// </summary>
    internal static class Viz
    {
        // 状態色
        public static readonly Color Ok = Color.FromArgb(0x22, 0xA0, 0x6B);
        public static readonly Color Under = Color.FromArgb(0xEB, 0x96, 0x1E);
        public static readonly Color Over = Color.FromArgb(0xD6, 0x45, 0x45);
        public static readonly Color Etc = Color.FromArgb(0x8C, 0x96, 0xA5);

        /// <summary>
        /// Reads Theme.Track on each access instead of keeping a copy.
        /// </summary>
        public static Color Track
        {
            get { return Theme.Track; }
        }

        /// <summary>
        /// StyleGrid stores this value in a grid's Tag.
        /// </summary>
        public const string TagOwnGrid = "owngrid";

        // よく使う文字描画フラグ
        public const TextFormatFlags Left = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        /// <summary>
        /// Unlike Left, Right and Center carry no EndEllipsis flag.
        /// </summary>
        public const TextFormatFlags Right = TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        public const TextFormatFlags Center = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        public static readonly Color Metal = Color.FromArgb(0x7E, 0x57, 0xC2);

        // 線画アイコンの描画
        public delegate void Glyph(Graphics g, Rectangle r, Color c);

        public static readonly Color TabWeigher = Color.FromArgb(0x00, 0x89, 0x7B);

        /// <summary>フォントは毎回 new すると重いのでキャッシュ</summary>
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        /// <summary>
        /// Draws a rounded 12-pixel square with a filled 4-pixel dot inside and a line along the
        /// bottom of the 16-pixel box; it leaves the Graphics in anti-alias mode, which TabStrip
        /// resets after drawing a glyph.
        /// </summary>
        public static void GlyphMetal(Graphics g, Rectangle r, Color c)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(c, 1.7f))
            using (SolidBrush b = new SolidBrush(c))
            {
                using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X + 2, r.Y + 1, 12, 12), 2))
                    g.DrawPath(p, gp);
                g.FillRectangle(b, r.X + 6, r.Y + 7, 4, 4);
                g.DrawLine(p, r.X, r.Y + 15, r.X + 16, r.Y + 15);
            }
        }

        /// <summary>
        /// Draws an outlined ellipse on top and a filled trapezoid body that widens toward the
        /// bottom of the 16-pixel box.
        /// </summary>
        public static void GlyphWeigher(Graphics g, Rectangle r, Color c)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(c, 1.7f))
            using (SolidBrush b = new SolidBrush(c))
            {
                g.DrawEllipse(p, r.X + 5.5f, r.Y + 0.8f, 5f, 4.6f);
                g.FillPolygon(b, new PointF[]
                {
                    new PointF(r.X + 3.5f, r.Y + 5.6f), new PointF(r.X + 12.5f, r.Y + 5.6f),
                    new PointF(r.X + 15.2f, r.Y + 15.4f), new PointF(r.X + 0.8f, r.Y + 15.4f),
                });
            }
        }

        /// <summary>コントロールのフォントファミリーで、指定サイズ・太さのフォントを返す。</summary>
        public static Font F(Control c, float size, bool bold = false)
        {
            // The key joins the family, the size in invariant culture and the weight, as in
            // "Family|9.5|b", so the decimal point stays the same under any locale and equal
            // requests return the same Font. Nothing in this code removes or disposes cached
            // fonts, and the callers shown here never dispose them.
            string fam = c.Font.FontFamily.Name;
            string key = fam + "|" + size.ToString(CultureInfo.InvariantCulture) + "|" + (bold ? "b" : "r");
            Font f;
            if (!fonts.TryGetValue(key, out f))
            {
                f = new Font(fam, size, bold ? FontStyle.Bold : FontStyle.Regular);
                fonts[key] = f;
            }
            return f;
        }

        /// <summary>表示文言の取得。</summary>
        public static string T(string k)
        {
            return Lang.T(k);
        }

        /// <summary>TextRenderer で描画（プレフィックス・余白なし）。</summary>
        public static void Text(Graphics g, string s, Font f, Rectangle r, Color c, TextFormatFlags flags)
        {
            // NoPrefix draws '&' as a literal character instead of a mnemonic underline, and null
            // is drawn as an empty string.
            TextRenderer.DrawText(g, s ?? "", f, r, c, flags | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static int Width(string s, Font f)
        {
            // Measures with an unbounded size and the same flags as Text, so the result is the
            // single-line width that Text will draw.
            return TextRenderer.MeasureText(s ?? "", f, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>値の比で塗り分ける積み上げバー。</summary>
        public static void StackBar(Graphics g, Rectangle r, int[] values, Color[] colors)
        {
            // Rectangles 2 px or smaller in either dimension draw nothing; negative values count
            // as zero in the total.
            if (r.Width <= 2 || r.Height <= 2) return;
            long total = 0;
            foreach (int v in values) total += Math.Max(0, v);
            // The Graphics state is saved so the clip and smoothing changes below are undone by
            // Restore.
            var save = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The corner radius is half the height, capped at 5.
            using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1),
                Math.Min(r.Height / 2, 5)))
            {
                using (SolidBrush track = new SolidBrush(Track))
                    g.FillPath(track, gp);
                if (total > 0)
                {
                    // Clipping to the rounded track keeps square segment ends inside the corners.
                    g.SetClip(gp, CombineMode.Intersect);
                    float x = r.X;
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (values[i] <= 0) continue;
                        // For example, width 100 with values {3, 1} gives total 4 and segments of
                        // 75 and 25 px. Each segment is drawn at least 2 px wide so tiny shares
                        // stay visible, but x advances only by the exact share, so such a segment
                        // overlaps the next one.
                        float w = (float)(r.Width * ((double)values[i] / total));
                        float seg = Math.Max(w, 2f);
                        using (SolidBrush b = new SolidBrush(colors[i]))
                            g.FillRectangle(b, x, r.Y, seg, r.Height);
                        x += w;
                    }
                }
            }
            g.Restore(save);
        }

        public static void Card(Graphics g, Rectangle r, bool shadow)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (shadow)
            {
                // Ring i of the shadow is i pixels wider on each side, starts 1 px below the
                // card's top and reaches 2i pixels lower, with fading alpha. The panel is filled
                // over the rings, so the shadow shows mostly below the card.
                int[] alphas = { 26, 16, 8 };
                for (int i = 0; i < alphas.Length; i++)
                using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X - i, r.Y - i + i + 1, r.Width - 1 + 2 * i, r.Height - 1 + 2 * i), 10 + i))
                using (Pen p = new Pen(Color.FromArgb(alphas[i], Theme.Shadow)))
                    g.DrawPath(p, gp);
            }
            using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 10))
            using (SolidBrush bg = new SolidBrush(Theme.Panel))
            using (Pen p = new Pen(Theme.Line))
            {
                g.FillPath(bg, gp);
                g.DrawPath(p, gp);
            }
        }

        public static void Pill(Graphics g, Rectangle r, Color fill, Color border)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A radius of half the height gives fully rounded ends.
            using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), r.Height / 2))
            using (SolidBrush b = new SolidBrush(fill))
            using (Pen p = new Pen(border))
            {
                g.FillPath(b, gp);
                g.DrawPath(p, gp);
            }
        }

        public static Color Dim(Color c)
        {
            // Keeps the RGB of c and sets alpha to 0x22 (34 of 255) for a faint tint.
            return Color.FromArgb(0x22, c);
        }

        /// <summary>
        /// トリム（Winsorize）の境界を求める。
        /// 四分位範囲の ±8倍を外れ値とみなすが、階段状の分布（値が一定幅ごとに揃う）では
        /// 四分位範囲が 0 に押し下げられるため、中央値の 0.4% を下限に持たせる。
        /// 8件未満では最小値・最大値をそのまま返す。
        /// </summary>
        public static void RobustRange(double[] v, out double lo, out double hi, out bool cutLo, out bool cutHi)
        {
            // On empty input lo stays double.MaxValue and hi stays double.MinValue, with both cut
            // flags false.
            double min = double.MaxValue, max = double.MinValue;
            foreach (double x in v)
            {
                if (x < min) min = x;
                if (x > max) max = x;
            }
            lo = min; hi = max;
            cutLo = false; cutHi = false;
            // With fewer than 8 values the true min and max are returned unchanged.
            if (v.Length < 8) return;
            double[] s = (double[])v.Clone();
            Array.Sort(s);
            // Quartiles and median are read by index from the sorted copy without interpolation;
            // for 10 values q1 = s[2], q3 = s[7] and median = s[5].
            double q1 = s[(int)(s.Length * 0.25)];
            double q3 = s[(int)(s.Length * 0.75)];
            double median = s[s.Length / 2];
            // Example of the floor: a staircase with q1 = q3 = median = 100 gives iqr = 0.4 and
            // bounds of 96.8 and 103.2. If all three are 0, iqr becomes 0.5 and the bounds are -4
            // and 4.
            double iqr = Math.Max(q3 - q1, Math.Abs(median) * 0.004);
            if (iqr <= 0) iqr = 0.5;
            double nlo = q1 - 8 * iqr, nhi = q3 + 8 * iqr;
            // A bound is replaced, and its cut flag set, only when it lies inside the data range;
            // otherwise the real min or max is kept.
            if (nlo > min) { lo = nlo; cutLo = true; }
            if (nhi < max) { hi = nhi; cutHi = true; }
        }

        /// <summary>数値書式（不変カルチャ）</summary>
        public static string G1(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// G1 and G2 round to one and two decimals with a '.' separator under any locale, for
        /// example G2(3.14159) gives "3.14".
        /// </summary>
        public static string G2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Groups thousands with commas and no decimals, for example 1234567 gives "1,234,567".
        /// </summary>
        public static string N0(long v) { return v.ToString("N0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// 表(DataGridView)をフラット化。編集・行追加・ソートを止めるのはこのアプリで一貫。
        /// </summary>
        public static void StyleGrid(DataGridView g)
        {
            // Marks the grid with TagOwnGrid.
            g.Tag = TagOwnGrid;
            g.ReadOnly = true;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.BackgroundColor = Theme.Panel;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Theme.LineSoft;
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            g.ColumnHeadersDefaultCellStyle.BackColor = Theme.HeaderCell;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.HeaderCell;
            g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Theme.Muted;
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Header height is fixed at 42 px with resizing disabled, while header text may wrap.
            g.ColumnHeadersHeight = 42;
            g.DefaultCellStyle.BackColor = Theme.Row1;
            g.DefaultCellStyle.ForeColor = Theme.Text;
            g.DefaultCellStyle.SelectionBackColor = Theme.AccentDim;
            g.DefaultCellStyle.SelectionForeColor = Theme.Text;
            g.AlternatingRowsDefaultCellStyle.BackColor = Theme.Row2;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.RowTemplate.Height = 26;
            // Only columns present at call time become unsortable, so columns added after
            // StyleGrid runs keep their default sort mode.
            foreach (DataGridViewColumn c in g.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        /// <summary>ちらつき防止のためダブルバッファリングを有効化</summary>
        public static void DoubleBuffer(Control c)
        {
            try
            {
                // DoubleBuffered is a protected property of Control, so it is set through
                // reflection; any exception is swallowed and the control is left unchanged.
                typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(c, true, null);
            }
            catch (Exception) { }
        }
    }
}
