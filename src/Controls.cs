/*
 * Custom-painted WinForms controls built on one pattern. Each control turns on user painting with
 * double buffering, recomputes its hit rectangles from the current size both during paint and on
 * every mouse hit test, and draws through Viz for cached fonts and text. InfoText draws a single
 * line. TabStrip and SegmentBar keep a Selected index that only SetSelected or a left click
 * changes; a change triggers a repaint and raises SelectedChanged. TabStrip can also show a chip
 * on its right that raises ChipClick, and KpiStrip lays out a row of cards whose widths follow
 * each Item's Weight. Hover state lives in fields that are cleared on mouse leave.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorveLix
{
    /// <summary>
    /// 描画だけの情報行。
    /// </summary>
    internal class InfoText : Control
    {
        /// <summary>
        /// Only MiddleRight and MiddleCenter change the layout in OnPaint; every other value draws
        /// left-aligned.
        /// </summary>
        public ContentAlignment Align = ContentAlignment.MiddleLeft;
        public float FontSize = 9.75f;
        public bool Bold;
        private string value = "";
        /// <summary>
        /// Setting null stores an empty string, and setting the current text again skips the
        /// repaint.
        /// </summary>
        public string Value
        {
            get { return value; }
            set
            {
                if (this.value == (value ?? "")) return;
                this.value = value ?? "";
                Invalidate();
            }
        }

        public InfoText()
        {
            // Painting happens entirely in OnPaint with double buffering, and ResizeRedraw
            // repaints the whole control on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            ForeColor = Theme.Muted;
            BackColor = Theme.Panel;
            Font = Theme.BodyFont;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // Right and left alignment cut long text with an ellipsis; centered text gets no
            // ellipsis flag.
            TextFormatFlags f = Align == ContentAlignment.MiddleRight
                                    ? TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                              : Align == ContentAlignment.MiddleCenter
                                    ? TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                              : TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            // Viz.F returns a cached font in this control's family, so changes to FontSize or Bold
            // take effect on the next paint.
            Viz.Text(e.Graphics, value, Viz.F(this, FontSize, Bold), ClientRectangle, ForeColor, f);
        }
    }

    /// <summary>
    /// 画面上部のタブ。2系統。
    /// Pills=true : 色付きの角丸ピル。選択中は塗りつぶし。
    /// Pills=false: 下線型。
    /// </summary>
    internal class TabStrip : Control
    {
        /// <summary>
        /// Keys go through Viz.T each time they are drawn or measured; rects holds one bounds per
        /// key and is refilled by Measure.
        /// </summary>
        private readonly string[] keys;
        private readonly Rectangle[] rects;
        /// <summary>
        /// Stays Rectangle.Empty while no chip text is set, so Contains tests on it never succeed.
        /// </summary>
        private Rectangle chipRect = Rectangle.Empty;
        private bool chipHover;

        /// <summary>true で角丸ピル型、false で下線型。</summary>
        public bool Pills;

        /// <summary>
        /// Starts at 0 without raising SelectedChanged and changes only through SetSelected.
        /// </summary>
        public int Selected { get; private set; }
        public event EventHandler SelectedChanged;
        public event EventHandler ChipClick;
        /// <summary>
        /// Index of the tab under the mouse, or -1 when there is none.
        /// </summary>
        private int hover = -1;
        private string chipText = "";
        private Color chipColor = Theme.Muted;

        /// <summary>
        /// ピル型の各タブの色。省略時・空の色は Theme.Accent。
        /// </summary>
        public Color[] TabColors;

        /// <summary>アイコン付きタブ。nullで無し。</summary>
        public Viz.Glyph[] Glyphs;

        public TabStrip(params string[] keys)
        {
            this.keys = keys;
            rects = new Rectangle[keys.Length];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Font = Theme.BodyFont;
        }

        public void SetSelected(int i)
        {
            // Out-of-range indexes and the current index are ignored, so SelectedChanged fires
            // only on a real change, after the repaint is queued.
            if (i == Selected || i < 0 || i >= keys.Length) return;
            Selected = i;
            Invalidate();
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        /// <summary>右端のチップ。空文字で隠す。</summary>
        public void SetChip(string text, Color color)
        {
            // An empty string hides the chip, because Measure and OnPaint skip the chip when its
            // text length is 0.
            if (text == chipText && color == chipColor) return;
            chipText = text;
            chipColor = color;
            Invalidate();
        }

        /// <summary>チップの右余白（既定 24px）。</summary>
        public int RightPad = 24;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Panel);
            using (Pen p = new Pen(Theme.Line))
                g.DrawLine(p, 0, Height - 1, Width, Height - 1);

            // Pill tabs use 11pt bold and underline tabs use 10.5pt bold; Measure uses the same
            // sizes so the hit rectangles match the drawn text.
            Font f = Viz.F(this, Pills ? 11f : 10.5f, true);
            // Recomputing the layout on every paint keeps tab and chip bounds in step with the
            // current Width, Height and chip text.
            Measure();

            for (int i = 0; i < keys.Length; i++)
            {
                string text = Viz.T(keys[i]);
                Rectangle r = rects[i];
                bool sel = i == Selected;

                if (Pills)
                {
                    Color fill = ColorOf(i);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The rectangle is shrunk by one pixel so the rounded outline stays inside the
                    // tab bounds.
                    using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 8))
                    {
                        if (sel)
                            using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
                        else
                        {
                            // A hovered unselected pill gets the hover fill and an outline in its
                            // own tab color; otherwise it gets the ground fill with a neutral
                            // line.
                            using (SolidBrush b = new SolidBrush(i == hover ? Theme.ButtonHover : Theme.Ground)) g.FillPath(b, gp);
                            using (Pen p = new Pen(i == hover ? fill : Theme.Line)) g.DrawPath(p, gp);
                        }
                    }

                    int left = r.X + 14;
                    bool icon = HasGlyph(i);
                    if (icon)
                    {
                        // The 16-pixel glyph is vertically centered, drawn white on the selected
                        // fill and in the tab color otherwise; the text then starts 24 pixels
                        // further right, matching the 24 that Measure adds.
                        Glyphs[i](g, new Rectangle(left, r.Y + (r.Height - 17) / 2, 16, 16), sel ? Color.White : fill);
                        left += 24;
                    }
                    g.SmoothingMode = SmoothingMode.Default;
                    // Text runs from the left start (after any glyph) to 10 pixels short of the
                    // tab's right side.
                    Viz.Text(g, text, f, new Rectangle(left, r.Y, r.Right - 10 - left, r.Height),
                        sel ? Color.White : Theme.Text,
                        TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                else
                {
                    if (!sel && i == hover)
                        using (SolidBrush b = new SolidBrush(Theme.ButtonHover)) g.FillRectangle(b, r);
                    Viz.Text(g, text, f, r,
                        sel ? Theme.AccentDark : (i == hover) ? Theme.Text : Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    // The selected underline tab gets a 3-pixel accent bar, inset 10 pixels on
                    // each side, that ends just above the bottom border line.
                    if (sel)
                        using (SolidBrush b = new SolidBrush(Theme.Accent))
                            g.FillRectangle(b, r.X + 10, Height - 4, r.Width - 20, 3);
                }
            }

            // ピル型では、行の下端に選択中タブの色の線を引く
            if (Pills)
                using (SolidBrush b = new SolidBrush(ColorOf(Selected)))
                    g.FillRectangle(b, 0, Height - 3, Width, 3);

            // The chip is a pill with a 10-pixel dot in chipColor followed by its text; the text
            // box starts 27 pixels in and ends 7 pixels before the chip's right edge.
            if (chipText.Length > 0)
            {
                Font cf = Viz.F(this, 9f, false);
                int w = chipRect.Width;
                Viz.Pill(g, chipRect, chipHover ? Theme.ButtonHover : Theme.Ground, Theme.Line);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(chipColor))
                    g.FillEllipse(b, chipRect.X + 11, chipRect.Y + 8, 10, 10);
                Viz.Text(g, chipText, cf, new Rectangle(chipRect.X + 27, chipRect.Y, w - 34, 26), Theme.Text,
                    TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Tabs are laid out left to right starting at x = 24. For example, a pill tab whose text
        /// measures 60 px and that has a glyph is 60+30+24 = 114 wide, so the next tab starts at
        /// 24+114+8 = 146. An underline tab with the same text is 60+36 = 96 wide and is followed
        /// by a 4-pixel gap. Pill tabs sit 5 px from the top and are Height-13 tall.
        /// </summary>
        private void Measure()
        {
            Font f = Viz.F(this, Pills ? 11f : 10.5f, true);
            int x = 24;
            for (int i = 0; i < keys.Length; i++)
            {
                int w = Viz.Width(Viz.T(keys[i]), f) + (Pills ? 30 + (HasGlyph(i) ? 24 : 0) : 36);
                rects[i] = Pills ? new Rectangle(x, 5, w, Height - 13) : new Rectangle(x, 0, w, Height - 1);
                x += w + (Pills ? 8 : 4);
            }
            chipRect = Rectangle.Empty;
            if (chipText.Length > 0)
            {
                int cw = Viz.Width(chipText, Viz.F(this, 9f, false)) + 38;
                // The chip is 26 px tall, centered vertically, 38 px wider than its measured text,
                // and placed RightPad pixels from the right edge.
                chipRect = new Rectangle(Width - RightPad - cw, (Height - 26) / 2, cw, 26);
            }
        }

        /// <summary>
        /// Measures again first, so hits follow the current layout even before the first paint;
        /// returns -1 when the point misses every tab.
        /// </summary>
        private int HitTab(Point p)
        {
            Measure();
            for (int i = 0; i < rects.Length; i++) if (rects[i].Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Falls back to Theme.Accent when TabColors is null, too short, or holds Color.Empty at
        /// that index; in pill mode the selected tab's color also paints the bottom bar.
        /// </summary>
        private Color ColorOf(int i)
        {
            return (TabColors != null && i >= 0 && i < TabColors.Length && !TabColors[i].IsEmpty)
                ? TabColors[i] : Theme.Accent;
        }

        /// <summary>
        /// Tabs past the end of Glyphs, or with a null entry, draw no icon and get no extra width
        /// in Measure.
        /// </summary>
        private bool HasGlyph(int i) { return Glyphs != null && i < Glyphs.Length && Glyphs[i] != null; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTab(e.Location);
            bool ch = chipRect.Contains(e.Location);
            // Repaints only when the hovered tab or the chip hover state changes, not on every
            // mouse move.
            if (h != hover || ch != chipHover) { hover = h; chipHover = ch; Invalidate(); }
            Cursor = (h >= 0 || ch) ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (hover != -1 || chipHover) { hover = -1; chipHover = false; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int h = HitTab(e.Location);
                // A tab hit takes priority over the chip; ChipClick can only fire while the chip
                // is visible, because chipRect is empty otherwise.
                if (h >= 0) SetSelected(h);
                else if (chipRect.Contains(e.Location) && ChipClick != null) ChipClick(this, EventArgs.Empty);
            }
            base.OnMouseDown(e);
        }
    }

    /// <summary>
    /// セグメント切替ボタン群。Rows で段数を指定し、項目を等分の枠に並べる。
    /// </summary>
    internal class SegmentBar : Control
    {
        private readonly string[] keys;
        private readonly Rectangle[] rects;
        /// <summary>
        /// -1 when no segment is hovered.
        /// </summary>
        private int hover = -1;
        /// <summary>段数。</summary>
        public int Rows = 1;

        /// <summary>
        /// Starts at 0 without raising SelectedChanged.
        /// </summary>
        public int Selected { get; private set; }
        public event EventHandler SelectedChanged;

        public SegmentBar(params string[] keys)
        {
            this.keys = keys;
            rects = new Rectangle[keys.Length];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Font = Theme.BodyFont;
        }

        public void SetSelected(int i)
        {
            // Uses the same guard as TabStrip.SetSelected: unchanged or out-of-range indexes are
            // ignored.
            if (i == Selected || i < 0 || i >= keys.Length) return;
            Selected = i;
            Invalidate();
            if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
        }

        /// <summary>指定段数で全項目が収まる幅の見積もり。</summary>
        public int FitWidth(int rows)
        {
            // Measures with 9.5pt bold, the font of the selected label, so the widest case fits.
            Font f = Viz.F(this, 9.5f, true);
            int w = 0;
            foreach (string k in keys) w = Math.Max(w, Viz.Width(Viz.T(k), f));
            // This is ceiling division, and rows below 1 count as 1. For example, 5 keys in 2 rows
            // give 3 columns; with a widest label of 50 the result is 3 × (50+30) + 6 = 246.
            int cols = (keys.Length + Math.Max(1, rows) - 1) / Math.Max(1, rows);
            return cols * (w + 30) + 6;
        }

        private void Measure()
        {
            // Items fill equal cells row by row inside a 3-pixel margin. For example, 5 keys with
            // Rows = 2 and Width 306 give cols = 3 and a cell width of (306-6)/3 = 100, so item 4
            // lands at column 1, row 1, x = 103. Integer division can leave a few pixels unused on
            // the right or bottom.
            int rows = Math.Max(1, Rows);
            int cols = (keys.Length + rows - 1) / rows;
            int w = (Width - 6) / cols;
            int h = (Height - 6) / rows;
            for (int i = 0; i < keys.Length; i++)
                rects[i] = new Rectangle(3 + (i % cols) * w, 3 + (i / cols) * h, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Ground);
            Measure();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The whole bar is drawn as one rounded panel; only the selected and hovered cells get
            // their own fills on top of it.
            using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            using (SolidBrush b = new SolidBrush(Theme.Panel))
            using (Pen p = new Pen(Theme.Line))
            {
                g.FillPath(b, gp);
                g.DrawPath(p, gp);
            }
            for (int i = 0; i < keys.Length; i++)
            {
                Rectangle r = rects[i];
                bool sel = i == Selected;
                if (sel || i == hover)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 6))
                    using (SolidBrush b = new SolidBrush(sel ? Theme.Accent : Theme.ButtonHover))
                        g.FillPath(b, gp);
                }
                g.SmoothingMode = SmoothingMode.Default;
                // Only the selected label is bold; labels are inset 4 pixels on each side and cut
                // with an ellipsis.
                Viz.Text(g, Viz.T(keys[i]), Viz.F(this, 9.5f, sel),
                    new Rectangle(r.X + 4, r.Y, r.Width - 8, r.Height),
                    sel ? Color.White : i == hover ? Theme.Text : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        private int Hit(Point p)
        {
            // Measures first, so hits follow the current size and Rows.
            Measure();
            for (int i = 0; i < rects.Length; i++) if (rects[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            // Repaints only when the hovered segment changes.
            if (h != hover) { hover = h; Invalidate(); }
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (hover != -1) { hover = -1; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int h = Hit(e.Location);
                if (h >= 0) SetSelected(h);
            }
            base.OnMouseDown(e);
        }
    }

    /// <summary>
    /// 集計値のカード列。各カードは左端の色帯・見出し・値・補足を描き、
    /// 幅は Weight の比で横一列に割り振る。
    /// </summary>
    internal class KpiStrip : Control
    {
        public KpiStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Font = Theme.BodyFont;
            BackColor = Theme.Ground;
        }

        /// <summary>
        /// Never null: Set replaces null with an empty array, and OnPaint draws only the background
        /// when the array is empty.
        /// </summary>
        private Item[] items = new Item[0];

        public void Set(params Item[] list)
        {
            // The array reference itself is kept, so later changes to its items show on the next
            // repaint.
            items = (list ?? new Item[0]);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int n = items.Length;
            if (n == 0) return;

            int total = 0;
            foreach (Item it in items) total += it.Weight;
            // unit is pixels per weight point, after removing 12-pixel gaps between cards and 2
            // pixels of margin. For example, Width 500 with three items of Weight 10 gives unit =
            // (500-24-2)/30 = 15.8, so each card is 158 px wide and the cards start at x = 1, 171
            // and 341.
            double unit = (double)(Width - 12 * (n - 1) - 2) / total;

            Font cap = Viz.F(this, 9f, false);
            Font val = Viz.F(this, 15f, true);
            Font sub = Viz.F(this, 9f, false);

            // x stays a double and advances by the unrounded width, so rounding errors do not pile
            // up across the cards.
            double x = 1;
            for (int i = 0; i < n; i++)
            {
                Item it = items[i];
                int w = (int)Math.Round(unit * it.Weight);
                Rectangle r = new Rectangle((int)Math.Round(x), 1, w, Height - 5);
                x += unit * it.Weight + 12;
                // Viz.Card draws the rounded panel and its shadow; the color bar, caption, value
                // and sub-text are then placed at fixed offsets inside r.
                Viz.Card(g, r, true);

                // 左端の色付きの帯
                using (GraphicsPath gp = Theme.RoundedRect(new Rectangle(r.X + 12, r.Y + 14, 4, r.Height - 29), 2))
                using (SolidBrush b = new SolidBrush(it.Color))
                    g.FillPath(b, gp);

                Viz.Text(g, Viz.T(it.Caption), cap, new Rectangle(r.X + 26, r.Y + 9, r.Width - 34, 20),
                    Theme.Muted, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                                 | TextFormatFlags.EndEllipsis);
                Rectangle vr = new Rectangle(r.X + 26, r.Y + 30, r.Width - 34, 32);
                // The drawn width of the value, capped at its box, decides where the Sub text
                // starts: 10 pixels after the value.
                int vw = Math.Min(Viz.Width(it.Value, val), vr.Width);
                Viz.Text(g, it.Value, val, vr, Theme.Text,
                    TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                  | TextFormatFlags.EndEllipsis);
                // Sub is optional; when it is null or empty only the caption and value are drawn.
                if (!string.IsNullOrEmpty(it.Sub))
                {
                    int sx = r.X + 26 + vw + 10;
                    Viz.Text(g, it.Sub, sub, new Rectangle(sx, r.Y + 38, r.Right - 10 - sx, 22), Theme.Muted,
                        TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.EndEllipsis);
                }
            }
        }

        /// <summary>
        /// Holds the data for one card; Weight defaults to 10, so cards share the width equally
        /// unless some weights are changed.
        /// </summary>
        public class Item
        {
            public string Caption, Value, Sub;
            public Color Color;
            public int Weight = 10;
            public Item(string caption, string value, string sub, Color color)
            { Caption = caption; Value = value; Sub = sub; Color = color; }
        }
    }
}
