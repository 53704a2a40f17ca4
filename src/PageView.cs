using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace LorveLix {
    /// <summary>
    /// 인쇄 미리보기의 페이지 보기. 페이지 그림을 위에서 아래로 간격을 두고 Zoom 배율로 그린다.
    /// 배율 1.0 은 종이의 실제 크기(PhysicalSize, 1/100 인치)를 화면 DPI 로 옮긴 크기다.
    /// </summary>
    internal class PageView : Control {
        private const int Gap = 16;
        // ZoomStep 이 오가는 배율들.
        private static readonly double[] levels = { 0.1, 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0, 4.0 };
        private readonly PreviewPageInfo[] pages;
        // 배율 1.0 에서 각 페이지의 화면 크기(픽셀).
        private readonly Size[] sizes;
        private readonly VScrollBar vbar = new VScrollBar();
        private readonly HScrollBar hbar = new HScrollBar();
        private double zoom = 1.0, shownZoom = 1.0;
        // 0 = 쪽 맞춤, 1 = 폭 맞춤, -1 = 배율 고정. 맞춤은 창 크기가 바뀌어도 유지되고 배율 단계로 풀린다.
        private int fit = 0;
        private int current;
        private int viewW, viewH;
        // Whether each bar is in use (a child's Visible reads false while the window is hidden).
        private bool vOn, hOn, busy;

        public event EventHandler StateChanged;

        public PageView(PreviewPageInfo[] pages) {
            this.pages = pages ?? new PreviewPageInfo[0];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = Theme.Ground;
            float dpiX, dpiY;
            // The screen's DPI, read without creating this control's window yet.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
                dpiX = g.DpiX;
                dpiY = g.DpiY;
            }
            sizes = new Size[this.pages.Length];
            for (int i = 0; i < sizes.Length; i++) {
                // Without a physical size the image is taken as it is.
                Size paper = this.pages[i].PhysicalSize;
                sizes[i] = paper.IsEmpty ? this.pages[i].Image.Size
                    : new Size((int)Math.Round(paper.Width * dpiX / 100), (int)Math.Round(paper.Height * dpiY / 100));
            }
            vbar.SmallChange = 40;
            hbar.SmallChange = 40;
            vbar.Visible = false;
            hbar.Visible = false;
            vbar.ValueChanged += delegate { if (!busy) { Invalidate(); Report(); } };
            hbar.ValueChanged += delegate { if (!busy) { Invalidate(); } };
            Controls.Add(vbar);
            Controls.Add(hbar);
        }

        /// <summary>보기 맨 위에 걸친 페이지(0부터).</summary>
        public int CurrentPage { get { return current; } }

        public double Zoom { get { return zoom; } }

        public void GoToPage(int i) {
            if (pages.Length == 0) { return; }
            ScrollTo(SlotTop(Math.Max(0, Math.Min(i, pages.Length - 1))));
            Report();
        }

        public void SetFit(int f) {
            fit = f;
            Relayout(zoom);
        }

        public void ZoomStep(int d) {
            // +1: the smallest level above the zoom; -1: the largest below it.
            double next = zoom;
            if (d > 0) {
                for (int i = levels.Length - 1; i >= 0; i--) { if (levels[i] > zoom + 0.001) { next = levels[i]; } }
            } else {
                foreach (double z in levels) { if (z < zoom - 0.001) { next = z; } }
            }
            fit = -1;
            Relayout(next);
        }

        private int PageW(int i) { return (int)Math.Round(sizes[i].Width * zoom); }

        private int PageH(int i) { return (int)Math.Round(sizes[i].Height * zoom); }

        // Page i's slot starts with the gap above it; GoToPage scrolls the slot to the top.
        private int SlotTop(int i) {
            int y = 0;
            for (int k = 0; k < i; k++) { y += PageH(k) + Gap; }
            return y;
        }

        private int ContentW() {
            int w = 0;
            for (int i = 0; i < pages.Length; i++) { w = Math.Max(w, PageW(i) + 2 * Gap); }
            return w;
        }

        // The content always reaches one view height below the last slot's top, so that every
        // page, the last one too, can be scrolled to the top.
        private int ContentH(int view) {
            int n = pages.Length;
            return n == 0 ? 0 : Math.Max(SlotTop(n) + Gap, SlotTop(n - 1) + view);
        }

        private double FitZoom(int barW) {
            double w = 1, h = 1;
            foreach (Size s in sizes) {
                w = Math.Max(w, s.Width);
                h = Math.Max(h, s.Height);
            }
            double z = (Width - barW - 2 * Gap) / w;
            if (fit == 0) { z = Math.Min(z, (Height - 2 * Gap) / h); }
            return Math.Max(0.05, z);
        }

        /// <summary>
        /// Sets the zoom (or the fit's zoom), places the scroll bars and keeps the top page at the
        /// same place within it.
        /// </summary>
        private void Relayout(double z) {
            int n = pages.Length;
            if (n == 0) { Invalidate(); return; }
            int vw = SystemInformation.VerticalScrollBarWidth, hh = SystemInformation.HorizontalScrollBarHeight;
            double into = vOn ? (double)(vbar.Value - SlotTop(current)) / (PageH(current) + Gap) : 0;
            zoom = z;
            if (fit >= 0) {
                zoom = FitZoom(0);
                if (n > 1 || ContentH(Height) > Height) { zoom = FitZoom(vw); }
            }
            bool needV = ContentH(Height) > Height;
            int w = Math.Max(1, Width - (needV ? vw : 0));
            bool needH = ContentW() > w;
            int h = Math.Max(1, Height - (needH ? hh : 0));
            if (!needV && ContentH(h) > h) {
                needV = true;
                w = Math.Max(1, w - vw);
            }
            viewW = w;
            viewH = h;
            vOn = needV;
            hOn = needH;
            busy = true;
            SetBar(vbar, needV, ContentH(h), h, new Rectangle(w, 0, vw, h));
            SetBar(hbar, needH, ContentW(), w, new Rectangle(0, h, w, hh));
            busy = false;
            ScrollTo(SlotTop(current) + (int)Math.Round(into * (PageH(current) + Gap)));
            if (needH) { hbar.Value = Math.Min(hbar.Value, hbar.Maximum - hbar.LargeChange + 1); }
            Invalidate();
            Report();
        }

        private static void SetBar(ScrollBar bar, bool need, int content, int view, Rectangle r) {
            bar.Visible = need;
            if (!need) {
                bar.Value = 0;
                return;
            }
            bar.Bounds = r;
            bar.Maximum = content - 1;
            bar.LargeChange = view;
        }

        private void ScrollTo(int y) {
            if (!vOn) { return; }
            vbar.Value = Math.Max(0, Math.Min(y, vbar.Maximum - vbar.LargeChange + 1));
        }

        // CurrentPage follows the scroll position; StateChanged only when the page or zoom changed.
        private void Report() {
            int page = 0, y = 0;
            int top = vOn ? vbar.Value : 0;
            for (int i = 0; i < pages.Length; i++) {
                if (y <= top) { page = i; }
                y += PageH(i) + Gap;
            }
            if (page == current && zoom == shownZoom) { return; }
            current = page;
            shownZoom = zoom;
            if (StateChanged != null) { StateChanged(this, EventArgs.Empty); }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            Relayout(zoom);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            ScrollTo(vbar.Value - e.Delta);
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            if (handled != null) { handled.Handled = true; }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Theme.Ground);
            if (pages.Length == 0) { return; }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Pages are centred in the wider of the view and the widest page.
            int span = Math.Max(viewW, ContentW());
            int y = Gap - (vOn ? vbar.Value : 0);
            using (Pen line = new Pen(Theme.Line)) {
                for (int i = 0; i < pages.Length; i++) {
                    Rectangle r = new Rectangle((span - PageW(i)) / 2 - (hOn ? hbar.Value : 0), y, PageW(i), PageH(i));
                    y += r.Height + Gap;
                    if (r.Bottom < 0 || r.Top > viewH) { continue; }
                    // The rendered page may be transparent; the paper is white.
                    g.FillRectangle(Brushes.White, r);
                    g.DrawImage(pages[i].Image, r);
                    g.DrawRectangle(line, r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
                }
            }
        }
    }
}
