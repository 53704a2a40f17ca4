/*
 * Three owner-drawn Windows Forms controls chart weighing records and machine status: a stacked
 * histogram, a time-ordered scatter, and a scrolling grid of machine cards. Each control keeps the
 * latest data passed to its SetData or SetMachines method, calls Invalidate, and does all of its
 * drawing in OnPaint, so the data must be set before anything appears. In both charts the class
 * bytes 0, 1 and 2 select the Ok, Under and Over colours, and any other byte is treated as 0. The
 * machine board reads each card's fields from the machine's Json through NetSync.JsonValue and
 * derives a lost, running or stopped state from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorveLix
{
    /// <summary>
    /// Draws a stacked histogram with 30 bins, split within each bin by class, with a dashed
    /// average marker and range labels.
    /// </summary>
    internal class HistogramPanel : Control
    {
        /// <summary>
        /// Holds the values, parallel to cls: the class of v[i] is read from cls[i] at the same
        /// index.
        /// </summary>
        private double[] v = new double[0];
        private byte[] cls = new byte[0];
        private const int Bins = 30;

        public HistogramPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false; Font = Theme.BodyFont; BackColor = Theme.Panel;
        }

        public void SetData(double[] values, byte[] classes)
        {
            // Null inputs become empty arrays, so OnPaint only has to handle Length == 0.
            v = values ?? new double[0]; cls = classes ?? new byte[0]; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            Font small = Viz.F(this, 8.5f);

            if (v.Length == 0)
            { Viz.Text(g, Viz.T("기록이 없습니다"), Viz.F(this, 9.75f), ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); return; }

            double lo, hi; bool below, above;
            // The lo/hi axis comes from RobustRange, not the raw min/max. The below/above flags
            // add the "≤"/"≥" prefixes to the edge labels, which show that some values fall beyond
            // the range.
            Viz.RobustRange(v, out lo, out hi, out below, out above);

            double sum = 0;
            foreach (double x in v) sum += x;
            // The average is taken over every value, including those outside lo..hi.
            double avg = sum / v.Length;

            // This widens a near-flat range so the division by range below can never be by zero.
            // For example, if every value is 12.0, the axis becomes 11.5..12.5 and all values land
            // in bin 15.
            if (hi - lo < 0.05) { lo -= 0.5; hi += 0.5; }
            double range = hi - lo;

            int[,] counts = new int[Bins, 3];
            int peak = 0;
            for (int i = 0; i < v.Length; i++)
            {
                // Values outside lo..hi are clamped into the first or last bin, so outliers stay
                // counted at the edge. For example, with lo=10, hi=13 and v=11.5, (1.5/3)*30 gives
                // bin 15, and v=20 goes to bin 29.
                int bin = (int)((v[i] - lo) / range * Bins);
                if (bin >= Bins) bin = Bins - 1; if (bin < 0) bin = 0;
                // Bytes above 2 are counted in column 0, so the three colour columns always cover
                // every value.
                counts[bin, cls[i] <= 2 ? cls[i] : 0]++;
            }
            // Because v is non-empty, at least one bin has a count, so peak is at least 1 and the
            // height ratio below never divides by zero.
            for (int i = 0; i < Bins; i++) peak = Math.Max(peak, counts[i, 0] + counts[i, 1] + counts[i, 2]);

            // The fixed margins leave room for the count labels on the left and the lo/hi labels
            // underneath. The chart is skipped entirely when the control is too small to hold it.
            Rectangle grid = new Rectangle(46, 26, Width - 46 - 14, Height - 26 - 26);
            if (grid.Width < 40 || grid.Height < 30) return;

            using (Pen soft = new Pen(Theme.LineSoft))
            using (Pen firm = new Pen(Theme.Line))
            {
                for (int i = 0; i <= 2; i++)
                {
                    // These gridlines sit at zero, half and full peak. Math.Round rounds ties to
                    // even, so a peak of 7 gives the labels 0, 4 and 7.
                    int y = grid.Bottom - (int)Math.Round(grid.Height * i / 2.0);
                    g.DrawLine(i == 0 ? firm : soft, grid.Left, y, grid.Right, y);
                    Viz.Text(g, Viz.N0((long)Math.Round(peak * i / 2.0)), small,
                        new Rectangle(0, y - 9, grid.Left - 6, 18), Theme.Muted,
                        TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }

            float bw = grid.Width / (float)Bins;
            Color[] col = { Viz.Ok, Viz.Under, Viz.Over };
            for (int i = 0; i < Bins; i++)
            {
                float top = grid.Bottom;
                for (int c = 0; c < 3; c++)
                {
                    if (counts[i, c] == 0) continue;
                    // Each class segment is at least 1.5 pixels tall so a bin with a single count
                    // stays visible. Segments stack upward from the baseline in the order Ok,
                    // Under, Over.
                    float h = Math.Max(1.5f, grid.Height * (counts[i, c] / (float)peak));
                    using (SolidBrush br = new SolidBrush(col[c]))
                        g.FillRectangle(br, grid.Left + i * bw + 1, top - h, Math.Max(1, bw - 2), h);
                    top -= h;
                }
            }

            // avg includes the outliers, so it can fall outside lo..hi. The dashed line is then
            // skipped, but the label is still drawn.
            float ax = grid.Left + (float)((avg - lo) / range * grid.Width);
            if (avg >= lo && avg <= hi)
                using (Pen ap = new Pen(Theme.Text, 1.2f))
                {
                    ap.DashStyle = DashStyle.Dash;
                    g.DrawLine(ap, ax, grid.Top - 4, ax, grid.Bottom);
                }
            string am = Viz.T("평균(g)") + " " + Viz.G2(avg);
            int amw = Viz.Width(am, small) + 4;
            // The average label is centred on the marker's x position, then clamped so it stays
            // between the grid's left and right edges.
            int amx = (int)Math.Max(grid.Left, Math.Min(grid.Right - amw, ax - amw / 2f));
            Viz.Text(g, am, small, new Rectangle(amx, 4, amw, 18), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // Only the upper label carries the unit, and each label gets a prefix only when
            // RobustRange reported values beyond that end.
            string loText = (below ? "≤ " : "") + Viz.G1(lo), hiText = (above ? "≥ " : "") + Viz.G1(hi) + " g";
            Viz.Text(g, loText, small, new Rectangle(grid.Left, grid.Bottom + 4, 110, 18), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Viz.Text(g, hiText, small, new Rectangle(grid.Right - 110, grid.Bottom + 4, 110, 18), Theme.Muted, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Plots each value as a dot in index order, with off-spec points drawn larger and on top, and
    /// with the first and last labels under the two ends of the time axis.
    /// </summary>
    internal class TrendPanel : Control
    {
        private double[] v = new double[0];
        private byte[] cls = new byte[0];
        private string firstLabel = "", lastLabel = "";
        /// <summary>
        /// This caps how many in-spec dots are drawn. Off-spec dots are never thinned.
        /// </summary>
        private const int MaxPoints = 2500;

        public TrendPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false; Font = Theme.BodyFont; BackColor = Theme.Panel;
        }

        public void SetData(double[] values, byte[] classes, string first, string last)
        {
            v = values ?? new double[0]; cls = classes ?? new byte[0];
            // Null labels become empty strings so the axis captions below can draw them
            // unconditionally.
            firstLabel = first ?? ""; lastLabel = last ?? ""; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor);
            Font small = Viz.F(this, 8.5f);

            if (v.Length == 0)
            { Viz.Text(g, Viz.T("기록이 없습니다"), Viz.F(this, 9.75f), ClientRectangle, Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter); return; }

            double lo, hi; bool below, above;
            Viz.RobustRange(v, out lo, out hi, out below, out above);

            double sum = 0;
            foreach (double x in v) sum += x;
            double avg = sum / v.Length;

            // This applies the same near-flat widening as the histogram, so hi - lo is never zero
            // in the y mapping.
            if (hi - lo < 0.05) { lo -= 0.5; hi += 0.5; }
            // An 8 percent margin keeps dots off the plot edges. For example, lo=10 and hi=13 give
            // a pad of 0.24 and a shown range of 9.76..13.24.
            double pad = (hi - lo) * 0.08;
            lo -= pad; hi += pad;

            Rectangle plot = new Rectangle(62, 10, Width - 62 - 14, Height - 10 - 26);
            if (plot.Width < 40 || plot.Height < 30) return;

            using (Pen soft = new Pen(Theme.LineSoft))
                for (int i = 0; i <= 3; i++)
                {
                    // The four gridlines split the padded range into thirds, and each one is
                    // labelled with its own value.
                    int y = plot.Bottom - (int)Math.Round(plot.Height * i / 3.0);
                    g.DrawLine(soft, plot.Left, y, plot.Right, y);
                    string yl = Viz.G1(lo + (hi - lo) * i / 3.0);
                    if (i == 0 && below) yl = "≤ " + yl;   // cluster floor
                    else if (i == 3 && above) yl = "≥ " + yl;  // cluster ceiling
                    Viz.Text(g, yl, small,
                        new Rectangle(0, y - 9, plot.Left - 6, 18), Theme.Muted,
                        TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            int n = v.Length;
            // This is the thinning stride for in-spec dots. With 6000 values, ceil(6000/2500)=3,
            // so only in-spec points whose index is a multiple of 3 are drawn.
            int step = Math.Max(1, (int)Math.Ceiling(n / (double)MaxPoints));
            // Dots shrink as the series grows so dense runs stay readable: 3 px up to 150 points,
            // 2.2 px up to 600, and 1.6 px beyond that.
            float r = n > 600 ? 1.6f : n > 150 ? 2.2f : 3f;
            Color[] col = { Color.FromArgb(170, Viz.Ok), Viz.Under, Viz.Over };
            // The first pass draws in-spec points and the second draws off-spec ones, so Under and
            // Over dots are painted over the semi-transparent Ok dots.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < n; i++)
                {
                    int c = cls[i] <= 2 ? cls[i] : 0;
                    // This skips a point unless its class matches the pass: class 0 is drawn only
                    // in pass 0, and classes 1 and 2 only in pass 1.
                    if ((c == 0) != (pass == 0)) continue;
                    if (c == 0 && step > 1 && (i % step) != 0) continue;   // keep every off-spec roll
                    // A single value is centred. Otherwise index 0 sits on the left edge and index
                    // n-1 on the right edge.
                    float x = n == 1 ? plot.Left + plot.Width / 2f
                                     : plot.Left + plot.Width * (i / (float)(n - 1));
                    // Values outside the padded range are pinned to the top or bottom edge, so
                    // outliers remain visible as dots on the border.
                    double val = v[i]; if (val < lo) val = lo; if (val > hi) val = hi;
                    float y = plot.Bottom - (float)((val - lo) / (hi - lo) * plot.Height);
                    float rr = c == 0 ? r : r + 1;
                    using (SolidBrush b = new SolidBrush(col[c])) g.FillEllipse(b, x - rr, y - rr, rr * 2, rr * 2);
                }

            // The average is compared with the padded range, so the dashed line is drawn whenever
            // the mean falls inside the visible area.
            float ay = plot.Bottom - (float)((avg - lo) / (hi - lo) * plot.Height);
            if (avg >= lo && avg <= hi)
                using (Pen ap = new Pen(Theme.Text, 1.2f))
                {
                    ap.DashStyle = DashStyle.Dash;
                    g.DrawLine(ap, plot.Left, ay, plot.Right, ay);
                }

            Viz.Text(g, firstLabel, small, new Rectangle(plot.Left, plot.Bottom + 4, plot.Width / 2, 18), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Viz.Text(g, lastLabel, small, new Rectangle(plot.Left + plot.Width / 2, plot.Bottom + 4, plot.Width / 2, 18), Theme.Muted, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Lays out one fixed-height card per machine in as many 340-pixel-minimum columns as fit, and
    /// scrolls vertically when the cards overflow.
    /// </summary>
    internal class MachineBoard : ScrollableControl
    {
        private List<NetSync.Machine> list = new List<NetSync.Machine>();
        private string empty = "";

        private const int CardH = 226;
        private const int Gap = 16;
        /// <summary>
        /// This is public because IsLost uses it as its timeout, and the last-received text on each
        /// card turns red after the same number of seconds.
        /// </summary>
        public const int LostSeconds = 20;

        public MachineBoard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScroll = true; Font = Theme.BodyFont; BackColor = Theme.Ground;
        }

        public void SetMachines(List<NetSync.Machine> machines, string emptyText)
        {
            list = machines ?? new List<NetSync.Machine>(); empty = emptyText ?? "";
            int cols = Columns();
            // The row count is rounded up. For example, 5 machines in 2 columns make 3 rows, and a
            // minimum scroll height of 3*(226+16)+4 = 730.
            int rows = (list.Count + cols - 1) / cols;
            Size next = new Size(0, rows == 0 ? 0 : rows * (CardH + Gap) + 4);
            // The property is assigned only when its value changes, so repeated calls from
            // OnResize with an unchanged layout do not reassign it.
            if (AutoScrollMinSize != next) AutoScrollMinSize = next;
            Invalidate();
        }

        private int Columns()
        {
            // The column count is floor((width+16)/356), and at least 1. For example, a client
            // width of 700 gives 716/356 = 2 columns.
            return Math.Max(1, (ClientSize.Width + Gap) / (340 + Gap));
        }

        public static bool IsLost(NetSync.Machine m)
        {
            // A machine counts as lost if nothing has been received for more than 20 seconds, or
            // if its connected field reads exactly "false".
            return (DateTime.Now - m.Seen).TotalSeconds > LostSeconds || NetSync.JsonValue(m.Json, null, "connected") == "false";
        }

        public static bool IsRunning(NetSync.Machine m)
        {
            // A lost machine is never reported as running, even if its last data said run was
            // "true".
            return !IsLost(m) && NetSync.JsonValue(m.Json, null, "run") == "true";
        }

        public static bool IsDeox(NetSync.Machine m)
        {
            return NetSync.JsonValue(m.Json, null, "deox") == "true";
        }

        private static bool Num(string s, out double v)
        {
            // The invariant culture is used so a value such as "12.5" parses the same way under
            // any system locale.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        private static int Int(string s)
        {
            // Missing or malformed counters become 0 rather than failing, so a card still draws
            // with partial data.
            int n; return int.TryParse(s, out n) ? n : 0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (list.Count == 0)
            {
                // When there are no machines, a single card up to 150 pixels tall shows the empty
                // text, unless the control is too small to hold it.
                Rectangle card = new Rectangle(2, 2, ClientSize.Width - 5, Math.Min(ClientSize.Height - 6, 150));
                if (card.Width < 60 || card.Height < 40) return;
                Viz.Card(g, card, true);
                TextRenderer.DrawText(g, empty, Viz.F(this, 10.5f), Rectangle.Inflate(card, -28, -18), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                return;
            }

            int cols = Columns();
            // The card width shares the client width among the columns after the gaps and a
            // 4-pixel margin. For example, 700 pixels with 2 columns gives (700-4-16)/2 = 340.
            int w = (ClientSize.Width - 4 - Gap * (cols - 1)) / cols;
            // AutoScrollPosition.Y is zero or negative once scrolled, so adding it moves the cards
            // up. Cards entirely outside the visible area are skipped.
            int oy = AutoScrollPosition.Y;
            for (int i = 0; i < list.Count; i++)
            {
                Rectangle r = new Rectangle(2 + (i % cols) * (w + Gap), 2 + (i / cols) * (CardH + Gap) + oy, w, CardH);
                if (r.Bottom < 0 || r.Top > ClientSize.Height) continue;
                DrawCard(g, r, list[i]);
            }
        }

        private void DrawCard(Graphics g, Rectangle r, NetSync.Machine m)
        {
            bool lost = IsLost(m), running = IsRunning(m), deox = IsDeox(m);
            // The status colour uses the alarm colour when the machine is lost, the Ok colour when
            // it is running, and the muted colour when it is stopped.
            Color state = lost ? Viz.Over : running ? Viz.Ok : Theme.Muted;
            Viz.Card(g, r, true);

            Font title = Viz.F(this, 12f, true), body = Viz.F(this, 9.75f);
            Font bold = Viz.F(this, 9.75f, true), small = Viz.F(this, 8.5f);
            Font number = Viz.F(this, 17f, true);

            int x = r.X + 18, w = r.Width - 36, y = r.Y + 14;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (running)
                using (SolidBrush rg = new SolidBrush(Color.FromArgb(50, state)))
                    g.FillEllipse(rg, x - 3, y + 2, 20, 20);
            using (SolidBrush dot = new SolidBrush(state)) g.FillEllipse(dot, x + 1, y + 6, 12, 12);
            Viz.Text(g, Lang.F("기기 {0}", m.Unit), title, new Rectangle(x + 24, y, w - 24, 24), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            string badge = lost ? Viz.T("끊김") : running ? Viz.T("운전") : Viz.T("정지");
            // An update OVERRIDES the run badge inside that card: a line can be producing AND being
            // flashed over it.
            NetSync.UpdateJob job = m.Kind == "" ? NetSync.Job(m.Unit) : null;
            if (job != null && !job.Done) { badge = Viz.T("업데이트 중"); state = Theme.Accent; }
            if (m.Conflict) badge = badge + " · " + Viz.T("기기번호 겹침");
            int bw = Viz.Width(badge, bold) + 24;
            Rectangle b = new Rectangle(r.Right - 18 - bw, y, bw, 24);
            // A duplicated serial takes the alarm colour EVEN WHILE running - it is a settings
            // fault, not a state the operator can ignore.
            Viz.Pill(g, b, Viz.Dim(m.Conflict ? Viz.Over : state), m.Conflict ? Viz.Over : state);
            Viz.Text(g, badge, bold, b, m.Conflict ? Viz.Over : state, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            y += 30;
            string model = NetSync.JsonValue(m.Json, null, "model");
            string dsp = NetSync.JsonValue(m.Json, null, "dsp");
            // Machines of kind "hmi" do not add an HMI version to the info line.
            string app = m.Kind == "hmi" ? "" : NetSync.JsonValue(m.Json, null, "appVer");
            // This builds the card's info line: the IP address, then the model, HMI and DSP parts,
            // each added only when its field is non-empty.
            string machineLine = m.Ip + (model != "" ? "  ·  " + model : "") + (app != "" ? "  ·  HMI " + app : "") + (dsp != "" ? "  ·  DSP " + dsp : "");
            Viz.Text(g, machineLine, small, new Rectangle(x, y, w, 18), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            y += 24;
            // The product number and name are joined and trimmed, so a product with neither field
            // shows "-".
            string product = (NetSync.JsonValue(m.Json, "product", "no") + " " + NetSync.JsonValue(m.Json, "product", "name")).Trim();
            int labw = Viz.Width(Viz.T("제품"), body) + 10;
            Viz.Text(g, Viz.T("제품"), body, new Rectangle(x, y, labw, 22), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            Viz.Text(g, product == "" ? "-" : product, bold, new Rectangle(x + labw, y, w - labw, 22), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            y += 28;
            double current;
            // The weight section takes precedence. If current parses, the card shows the weight
            // gauge; otherwise it falls back to the metal-signal figure.
            if (Num(NetSync.JsonValue(m.Json, "weight", "current"), out current))
            {
                // Raw weights are divided by 1000 before display. For example, a current of 12500
                // is shown as 12.5 g.
                current /= 1000.0;
                Viz.Text(g, Viz.T("현재 중량"), small, new Rectangle(x, y, w, 16), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                string cur = Viz.G1(current) + " g";
                Viz.Text(g, cur, number, new Rectangle(x, y + 14, w, 32), lost ? Theme.Muted : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

                double under, over, nominal;
                // Non-short-circuit & runs all three TryParse calls, so under, over and nominal
                // are definitely assigned before they are divided on the next line. With && the
                // code would not compile.
                bool hasRange = Num(NetSync.JsonValue(m.Json, "weight", "under"), out under)
                                & Num(NetSync.JsonValue(m.Json, "weight", "over"), out over)
                                & Num(NetSync.JsonValue(m.Json, "weight", "nominal"), out nominal);
                under /= 1000.0; over /= 1000.0; nominal /= 1000.0;
                int curw = Viz.Width(cur, number) + 16;
                Rectangle bar = new Rectangle(x + curw, y + 24, w - curw, 10);
                // The gauge is drawn only when all three limits parsed, the limits are in order,
                // and more than 60 pixels remain beside the number.
                if (hasRange && over > under && bar.Width > 60)
                {
                    double span = over - under;
                    // For example, under=10 and over=12 give span=2 and a scale of 8..14, with the
                    // accept window as the middle third.
                    double lo = under - span, hi = over + span;            // under / over sits mid-scale
                    Func<double, int> px = v =>
                    {
                        double f = (v - lo) / (hi - lo);
                        if (f < 0) f = 0; if (f > 1) f = 1;
                        // px clamps its fraction to 0..1, so a weight far outside the scale draws
                        // its marker at a bar end instead of past the card.
                        return bar.X + (int)Math.Round(f * (bar.Width - 1));
                    };
                    // The clip is set to the rounded bar outline so the three zone fills get
                    // rounded ends. Saving and restoring the graphics state removes the clip
                    // before the marker is drawn.
                    GraphicsState gs = g.Save();
                    using (GraphicsPath path = Theme.RoundedRect(new Rectangle(bar.X, bar.Y, bar.Width - 1, bar.Height - 1), 5))
                    {
                        g.SetClip(path, CombineMode.Intersect);
                        using (SolidBrush br = new SolidBrush(Color.FromArgb(90, Viz.Under))) g.FillRectangle(br, bar.X, bar.Y, px(under) - bar.X, bar.Height);
                        using (SolidBrush br = new SolidBrush(Color.FromArgb(110, Viz.Ok))) g.FillRectangle(br, px(under), bar.Y, px(over) - px(under), bar.Height);
                        using (SolidBrush br = new SolidBrush(Color.FromArgb(90, Viz.Over))) g.FillRectangle(br, px(over), bar.Y, bar.Right - px(over), bar.Height);
                    }
                    g.Restore(gs);
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    int cx = px(current);
                    // Grey while stopped: a frozen weight inside the window is not evidence
                    // that anything is being checked.
                    Color tick = lost || !running ? Theme.Muted : current < under ? Viz.Under : current > over ? Viz.Over : Viz.Ok;
                    using (SolidBrush dot = new SolidBrush(tick))
                        g.FillPolygon(dot, new Point[] { new Point(cx - 6, bar.Y - 8), new Point(cx + 6, bar.Y - 8), new Point(cx, bar.Y + 1) });
                    using (Pen mark = new Pen(tick, 2f)) g.DrawLine(mark, cx, bar.Y, cx, bar.Bottom - 1);

                    Viz.Text(g, Viz.G1(under), small, new Rectangle(px(under) - 40, bar.Bottom + 2, 80, 16), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    Viz.Text(g, Viz.G1(over), small, new Rectangle(px(over) - 40, bar.Bottom + 2, 80, 16), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
            else
            {
                double signal, sens;
                bool ok = Num(NetSync.JsonValue(m.Json, "metal", "signal"), out signal)
                          & Num(NetSync.JsonValue(m.Json, "metal", "sensitivity"), out sens);
                Viz.Text(g, Viz.T(deox ? "탈산소제 신호" : "금속 신호"), small, new Rectangle(x, y, w, 16), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                // The signal is shown as an absolute value against the sensitivity, with both
                // rounded to whole millivolts, or "-" if either field fails to parse.
                string figure = ok ? Math.Abs(signal).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " / " + sens.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mV" : "-";
                Viz.Text(g, figure, number, new Rectangle(x, y + 14, w, 32), lost ? Theme.Muted : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (ok && sens > 0)
                {
                    int figw = Viz.Width(figure, number) + 16;
                    Rectangle bar = new Rectangle(x + figw, y + 24, w - figw, 10);
                    // This is the fill in thousandths, capped at full. For example, signal -30
                    // with sensitivity 120 gives 250.
                    int part = (int)Math.Round(Math.Min(1, Math.Abs(signal) / sens) * 1000);
                    // When the signal reaches the sensitivity, a deox machine shows the Ok colour
                    // and a metal machine shows the alarm colour. Below it, deox shows muted and
                    // metal shows Ok.
                    Color fill = deox ? (Math.Abs(signal) >= sens ? Viz.Ok : Theme.Muted) : (Math.Abs(signal) >= sens ? Viz.Over : Viz.Ok);
                    if (bar.Width > 60) Viz.StackBar(g, bar, new[] { part, 1000 - part }, new[] { fill, Viz.Track });
                }
            }

            y += 62;
            // If the weight section has a good counter, that counter is used. Otherwise the metal
            // section's good counter is used.
            bool weighsWeight = NetSync.JsonValue(m.Json, "weight", "good") != "";
            int good = weighsWeight ? Int(NetSync.JsonValue(m.Json, "weight", "good")) : Int(NetSync.JsonValue(m.Json, "metal", "good"));
            // The weight rejects are the sum of the under and over counts. Both are 0 when the
            // fields are absent.
            int rejected = Int(NetSync.JsonValue(m.Json, "weight", "underCount")) + Int(NetSync.JsonValue(m.Json, "weight", "overCount"));
            int ng = Int(NetSync.JsonValue(m.Json, "metal", "ng"));
            Viz.StackBar(g, new Rectangle(x, y, w, 10), new[] { good, rejected, ng }, new[] { Viz.Ok, Viz.Under, Viz.Metal });

            y += 16;
            List<string> items = new List<string>();
            List<Color> marks = new List<Color>();
            items.Add(Viz.T("정상") + " " + Viz.N0(good)); marks.Add(Viz.Ok);
            if (weighsWeight) { items.Add(Viz.T("중량 NG") + " " + Viz.N0(rejected)); marks.Add(Viz.Under); }
            // The metal or deox legend entry appears only when the metal ng field exists, even
            // though ng is always added to the bar.
            if (NetSync.JsonValue(m.Json, "metal", "ng") != "") { items.Add(Viz.T(deox ? "탈산소제 누락" : "금속 검출") + " " + Viz.N0(ng)); marks.Add(Viz.Metal); }
            // The legend is a single line: narrow the gap first, then shrink the font to fit the card.
            Font legend = small;
            int gap = 16;
            for (int guard = 0; guard < 3; guard++)
            {
                // need starts at -gap so the trailing gap after the last item is not counted. Each
                // item adds a 12-pixel swatch-and-padding, its text width and one gap.
                int need = -gap;
                foreach (string s in items) need += 12 + Viz.Width(s, legend) + gap;
                if (need <= w) break;
                // On the first miss the gap drops from 16 to 8. Later misses switch to the
                // 7.5-point font. The third pass only re-measures, so text that still does not fit
                // is left to ellipsis.
                if (guard == 0) gap = 8; else legend = Viz.F(this, 7.5f);
            }
            int lx = x;
            for (int i = 0; i < items.Count; i++) lx = Legend(g, lx, y, marks[i], items[i], legend, gap);

            y += 24;
            using (Pen sep = new Pen(Theme.LineSoft)) g.DrawLine(sep, r.X + 1, y, r.Right - 2, y);

            y += 5;
            string rate = NetSync.JsonValue(m.Json, "weight", "perMinute");
            // The rate is hidden when it is missing, when it is literally "0", or when the machine
            // is lost, so a stale rate is not shown.
            if (rate != "" && rate != "0" && !lost)
                Viz.Text(g, Lang.F("분당 {0}개", rate), small, new Rectangle(x, y, w / 2, 20), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            int age = (int)Math.Max(0, (DateTime.Now - m.Seen).TotalSeconds);
            // The seconds-ago suffix is only added while the age is under an hour. Older data
            // shows just the clock time.
            string last = Viz.T("마지막 수신") + " " + m.Seen.ToString("HH:mm:ss") + (age < 3600 ? "  (" + Lang.F("{0}초 전", age) + ")" : "");
            Viz.Text(g, last, small, new Rectangle(x + w / 3, y, w - w / 3, 20), age > LostSeconds ? Viz.Over : Theme.Muted, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        private static int Legend(Graphics g, int x, int y, Color c, string text, Font f, int gap)
        {
            using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, x, y + 5, 8, 8);
            int wd = Viz.Width(text, f);
            Viz.Text(g, text, f, new Rectangle(x + 12, y, wd + 4, 18), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // This returns the x position for the next legend entry, so consecutive calls lay the
            // items out left to right.
            return x + 12 + wd + gap;
        }

        /// <summary>
        /// A resize can change the column count, so SetMachines is rerun to recompute the scroll
        /// height and repaint.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); SetMachines(list, empty); }
        /// <summary>
        /// Card positions depend on AutoScrollPosition, so any scroll, whether by scrollbar or
        /// wheel, forces a full repaint.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
    }
}
