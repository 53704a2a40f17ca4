/*
 * Draws a clickable card with a small preview: a light or dark window mock-up, or an outline of
 * the records or summary screen layout, with a caption underneath. The kind passed to the
 * constructor picks the preview once. Chosen and the hover flag only change the frame and caption
 * styling, and each change repaints the card. A left mouse press raises Picked but does not set
 * Chosen, so the owner decides which card is marked. OnPaint draws the frame, hands the preview
 * area to PaintTheme or PaintLayout, which build their shapes through Box, and then draws the
 * caption.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorveLix {
    // 라이트/다크 미리보기, 기록/요약 화면 구성 미리보기를 그리는 카드
    internal class ChoiceCard : Control {
        /// <summary>
        /// Kind codes passed to the constructor: 0 and 1 select the theme preview, and any other
        /// value selects the layout preview.
        /// </summary>
        public const int ThemeLight = 0;
        public const int ThemeDark = 1;
        public const int LayoutRecords = 2;
        public const int LayoutSummary = 3;

        public event EventHandler Picked;

        private readonly int kind;
        private readonly string captionKey;
        private bool chosen;
        /// <summary>
        /// Set by mouse enter and leave. It only tints the background of a card that is not chosen.
        /// </summary>
        private bool hover;

        public ChoiceCard(int kind, string captionKey) {
            this.kind = kind;
            this.captionKey = captionKey;
            // Double buffering, with all painting done in WM_PAINT, avoids flicker. ResizeRedraw
            // repaints the whole card on any size change, because every shape is computed from
            // Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Font = Theme.BodyFont;
            Cursor = Cursors.Hand;
        }

        public bool Chosen {
            get { return chosen; }
            // Repaints only when the value actually changes, so owners can reassign it on every
            // sync at no cost.
            set { if (chosen != value) { chosen = value; Invalidate(); } }
        }

        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                // Fires when the left button is pressed, not when it is released. Other buttons
                // are ignored.
                if (Picked != null) { Picked(this, EventArgs.Empty); }
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Clearing to the ground colour first fills the corners that lie outside the rounded
            // frame.
            g.Clear(Theme.Ground);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The frame is inset by one pixel and made three pixels smaller, so a 2-pixel border
            // still lies inside the client area.
            using (GraphicsPath path = Theme.RoundedRect(new Rectangle(1, 1, Width - 3, Height - 3), 10)) {
                // A chosen card gets no hover tint. It is marked instead by a 2-pixel accent
                // border.
                using (SolidBrush back = new SolidBrush((hover && !chosen) ? Theme.ButtonHover : Theme.Panel))
                using (Pen line = new Pen(chosen ? Theme.Accent : Theme.Line, chosen ? 2f : 1f)) {
                    g.FillPath(back, path);
                    g.DrawPath(line, path);
                }
            }
            // The preview area keeps a 12-pixel margin and leaves 30 pixels at the bottom for the
            // caption. A 204 by 138 card gives a 180 by 84 area at (12, 12).
            Rectangle area = new Rectangle(12, 12, Width - 24, Height - 24 - 30);
            // Only LayoutSummary draws the summary outline. Any other non-theme kind falls back to
            // the records outline.
            if (kind == ThemeLight || kind == ThemeDark) { PaintTheme(g, area, kind == ThemeDark); }
            else { PaintLayout(g, area, kind == LayoutSummary); }
            // For a card 138 pixels high, the caption band spans y 102 to 130. The caption is
            // passed through Lang.T from captionKey on every paint.
            Rectangle caption = new Rectangle(8, Height - 36, Width - 16, 28);
            Viz.Text(g, Lang.T(captionKey), Viz.F(this, 10f, chosen), caption, chosen ? Theme.AccentDark : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        // ------ 테마 미리보기: 실제 화면을 색만 다르게 축소한 것 ------

        private static void Box(Graphics g, Rectangle r, Color fill, Color line, int radius) {
            // Rectangles thinner than 3 pixels in either direction are skipped entirely, so tiny
            // areas draw nothing.
            if (r.Width < 3 || r.Height < 3) { return; }
            // The path is one pixel smaller so the outline stays inside r. The radius is clamped
            // to half the shorter side: a 12 by 10 box given radius 6 gets 5, and given radius 3
            // keeps 3.
            using (GraphicsPath path = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Math.Min(radius, Math.Min(r.Width, r.Height) / 2)))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(line)) {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
        }

        private void PaintTheme(Graphics g, Rectangle r, bool dark) {
            // The colours are fixed per mode and do not depend on the current Theme, so each card
            // shows its own theme whatever is active. Only the right-hand bars use Theme.Accent.
            Color winGround = dark ? Color.FromArgb(17, 22, 29) : Color.FromArgb(238, 242, 246);
            Color panelFill = dark ? Color.FromArgb(26, 33, 43) : Color.White;
            Color line = dark ? Color.FromArgb(50, 61, 76) : Color.FromArgb(214, 222, 231);
            Color textLine = dark ? Color.FromArgb(148, 162, 180) : Color.FromArgb(91, 107, 127);
            Color accent = dark ? Color.FromArgb(22, 46, 76) : Color.FromArgb(30, 77, 126);

            Box(g, r, winGround, line, 6);
            // 창 제목줄
            GraphicsState state = g.Save();
            // The 14-pixel title strip is clipped to the rounded outline so its square corners do
            // not spill past the rounded top. Save and Restore drop the clip before the panes are
            // drawn.
            using (GraphicsPath clip = Theme.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), 6)) {
                g.SetClip(clip, CombineMode.Intersect);
            }
            using (SolidBrush strip = new SolidBrush(accent)) {
                g.FillRectangle(strip, r.X, r.Y, r.Width, 14);
            }
            g.Restore(state);
            // 좌우 두 칸
            int inner = 8;
            int top = r.Y + 14 + inner;
            // With r.Y=12 and r.Height=84, top is 34 and the height is 96-34-8=54.
            int height = r.Bottom - top - inner;
            // Three 8-pixel gaps split the width into two panes. With r.Width 180, each pane is 78
            // wide and the right pane starts at x 106. The right pane's width is whatever remains,
            // so rounding cannot push it past r.
            int half = (r.Width - inner * 3) / 2;
            Rectangle leftPane = new Rectangle(r.X + inner, top, half, height);
            Rectangle rightPane = new Rectangle(r.X + inner * 2 + half, top, r.Right - (r.X + inner * 2 + half) - inner, height);
            Box(g, leftPane, panelFill, line, 5);
            Box(g, rightPane, panelFill, line, 5);
            using (SolidBrush ink = new SolidBrush(textLine))
            using (SolidBrush emphasis = new SolidBrush(Theme.Accent)) {
                // 좌: 글 줄
                for (int k = 0; k < 3; k++) {
                    int y = leftPane.Y + 8 + k * 9;
                    if (y + 4 < leftPane.Bottom - 4) {
                        g.FillRectangle(ink, leftPane.X + 7, y, leftPane.Width - 14 - k * 12, 3);
                    }
                }
                // 우: 강조 막대
                for (int k = 0; k < 3; k++) {
                    int y = rightPane.Y + 8 + k * 11;
                    if (y + 6 < rightPane.Bottom - 4) {
                        // Each bar is a third shorter than the one above. For a pane 78 wide, the
                        // bars are 64, 42 and 21 pixels long.
                        g.FillRectangle(emphasis, rightPane.X + 7, y, (rightPane.Width - 14) * (3 - k) / 3, 6);
                    }
                }
            }
        }

        // ------ 구성 미리보기: 회색 골격 + 파랑, 글/숫자 없음 ------

        private void PaintLayout(Graphics g, Rectangle r, bool summary) {
            Color headerCell = Theme.HeaderCell;
            Color blue = Theme.AccentDim;
            Color outline = Theme.Line;
            int inner = 6;
            // The outline sits in a 6-pixel inset, so an r of 180 by 84 gives a box of (18, 18,
            // 168, 72), used in the numbers below.
            Box(g, r, Theme.Ground, outline, 6);
            Rectangle box = new Rectangle(r.X + inner, r.Y + inner, r.Width - inner * 2, r.Height - inner * 2);
            int gap = 4;

            if (summary) {
                // Summary layout: a row of four accent tiles, 14 high and 39 wide with 4-pixel
                // gaps, ending exactly at box's right edge of 186.
                int h = Math.Max(10, box.Height / 5);
                int w = (box.Width - gap * 3) / 4;
                for (int k = 0; k < 4; k++) {
                    Box(g, new Rectangle(box.X + k * (w + gap), box.Y, w, h), blue, Theme.Accent, 3);
                }
                int lowerY = box.Y + h + gap;
                int lower = box.Height - h - gap;
                // 54 pixels remain below the tiles. The left column takes 39% of the width (65),
                // with a 20-pixel chart box above a body holding bars. The right column is 99
                // wide, with a 7-pixel tab strip over a table body.
                int leftW = box.Width * 39 / 100;
                int chartH = lower * 38 / 100;
                Box(g, new Rectangle(box.X, lowerY, leftW, chartH), headerCell, outline, 3);
                Rectangle leftBody = new Rectangle(box.X, lowerY + chartH + gap, leftW, lower - chartH - gap);
                Box(g, leftBody, Theme.Panel, outline, 3);
                Bars(g, leftBody);
                int rightX = box.X + leftW + gap;
                int rightW = box.Width - leftW - gap;
                int tabH = Math.Max(7, lower / 7);
                Box(g, new Rectangle(rightX, lowerY, rightW, tabH), Theme.Panel, outline, 3);
                Rectangle rightBody = new Rectangle(rightX, lowerY + tabH + gap, rightW, lower - tabH - gap);
                Box(g, rightBody, headerCell, outline, 3);
                // 표 머리줄만 파랑
                using (Pen head = new Pen(Theme.Accent, 2f)) {
                    // A short accent stroke marks the table header, and a thin line below it marks
                    // the first row. Both are drawn at fixed offsets from rightBody's top.
                    g.DrawLine(head, rightBody.X + 6, rightBody.Y + 7, rightBody.X + 6 + rightBody.Width / 5, rightBody.Y + 7);
                }
                using (Pen row = new Pen(outline)) {
                    g.DrawLine(row, rightBody.X + 1, rightBody.Y + 9, rightBody.Right - 2, rightBody.Y + 9);
                }
            } else {
                // Records layout: the width splits into 60% table (100), 19% side column (31), and
                // the remaining 29 pixels for the middle column after two gaps.
                int tableW = box.Width * 60 / 100;
                int lateralW = box.Width * 19 / 100;
                int middle = box.Width - tableW - lateralW - gap * 2;
                int btnH = Math.Max(7, box.Height / 8);
                // A button bar two thirds of the table width sits above two stacked table boxes
                // (27 and 28 high) and a side column of full table height.
                Box(g, new Rectangle(box.X, box.Y, tableW * 2 / 3, btnH), Theme.Panel, outline, 3);
                int tableY = box.Y + btnH + gap;
                int tableH = box.Height - btnH - gap;
                int trendH = (tableH - gap) / 2;
                Box(g, new Rectangle(box.X, tableY, tableW, trendH), headerCell, outline, 3);
                Box(g, new Rectangle(box.X, tableY + trendH + gap, tableW, tableH - trendH - gap), headerCell, outline, 3);
                Box(g, new Rectangle(box.X + tableW + gap, tableY, lateralW, tableH), headerCell, outline, 3);
                int midX = box.X + tableW + lateralW + gap * 2;
                int tileW = (middle - gap) / 2;
                int tileH = Math.Max(8, box.Height / 7);
                for (int k = 0; k < 4; k++) {
                    // k % 2 picks the column and k / 2 the row, giving a 2 by 2 grid of 12 by 10
                    // tiles starting at midX 157.
                    Box(g, new Rectangle(midX + (k % 2) * (tileW + gap), box.Y + (k / 2) * (tileH + gap), tileW, tileH), blue, Theme.Accent, 3);
                }
                // The bar box fills what is left of the middle column under the two tile rows:
                // (157, 46, 29, 44).
                Rectangle bottom = new Rectangle(midX, box.Y + 2 * (tileH + gap), middle, box.Height - 2 * (tileH + gap));
                Box(g, bottom, Theme.Panel, outline, 3);
                Bars(g, bottom);
            }
        }

        private static void Bars(Graphics g, Rectangle r) {
            // Fixed bar lengths, as percentages of the inner width. The array length caps how many
            // bars can appear.
            int[] bars = { 70, 45, 85, 30, 60, 50 };
            // One bar per 7 pixels of height after an 8-pixel margin, at least 2 and at most 6. A
            // 30-pixel body gives 3 bars and a 44-pixel body gives 5. The minimum of 2 can draw
            // below a very short box.
            int count = Math.Min(bars.Length, Math.Max(2, (r.Height - 8) / 7));
            using (SolidBrush blue = new SolidBrush(Theme.Accent)) {
                for (int k = 0; k < count; k++) {
                    // Each bar is 4 pixels high and at least 3 pixels wide.
                    g.FillRectangle(blue, r.X + 5, r.Y + 5 + k * 7, Math.Max(3, (r.Width - 10) * bars[k] / 100), 4);
                }
            }
        }
    }
}
