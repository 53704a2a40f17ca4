/*
 * Shows the metal detector's records. A background thread fills a new RecordStore, and then, on
 * the UI thread, Loaded registers its slots (one per unit and date) lazily in a RecordGrid,
 * rebuilds the unit bar and fills the date list. The chosen date sets slot, which drives the
 * virtual record grid, the KPI strip and printing. A 250 ms timer refreshes the status line while
 * a read runs. The view owns the current store and disposes of it when it is replaced or when the
 * view is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace LorveLix {
    // 금속 검출기 탭: 로그 폴더의 기록을 기기번호 · 날짜별로 보여 주고 하루치를 인쇄한다.
    internal class MetalView : UserControl {
        static string T(string k) { return Lang.T(k); }

        /// <summary>인쇄 한 쪽에 싣는 기록 줄 수. 줄 높이는 용지에 맞춰 나눈다.</summary>
        public const int PageRows = 40;

        // 기록 표 칸: 구분, 제품번호, 제품명, R, G, 시각, 추가 값 여섯. 칸 c 는 기록 줄의 c+2 번째 값이다.
        static readonly string[] columns = { "구분", "제품번호", "제품명", "R", "G", "시각",
            "추가 1", "추가 2", "추가 3", "추가 4", "추가 5", "추가 6" };
        /// <summary>
        /// Relative column widths, used for the grid's FillWeight and again to split the printed
        /// page. They add up to 850, so on paper the first column takes 100/850 of the width.
        /// </summary>
        static readonly int[] weights = { 100, 70, 160, 55, 55, 80, 55, 55, 55, 55, 55, 55 };

        /// <summary>
        /// Read as grid[slot, row, field], where field 1 is used as the day's date and field 2 as
        /// the kind code.
        /// </summary>
        readonly RecordGrid grid = new RecordGrid();
        RecordStore store;
        volatile bool loading;
        /// <summary>
        /// Non-null only while a read runs; ShowStatus reads its Done and Total from it.
        /// </summary>
        RecordStore reading;
        string readError;
        System.Windows.Forms.Timer progress;

        Label labelUnit;
        SegmentBar unitBar;
        Button buttonReload, buttonPrint;
        InfoText textStatus, textDay;
        KpiStrip kpi;
        Theme.CardPanel cardDates, cardRows;
        DataGridView gridDates, gridRows;
        List<string> units = new List<string>();           // 막대의 기기번호들
        readonly List<int> dateSlots = new List<int>();   // 날짜 목록 줄 → 기록 칸 번호
        int slot = -1;                                     // 보이는 날의 칸 번호
        /// <summary>
        /// Set while FillDates rebuilds the date list, so the SelectionChanged events it causes
        /// don't each call ShowDay.
        /// </summary>
        bool busy;

        public MetalView() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            AutoScaleMode = AutoScaleMode.None;

            labelUnit = new Label();
            labelUnit.Text = "기기번호";
            labelUnit.AutoSize = true;
            Controls.Add(labelUnit);
            unitBar = new SegmentBar();
            // Hidden until the first load, when Loaded replaces it with a bar that has one segment
            // per unit.
            unitBar.Visible = false;
            Controls.Add(unitBar);

            buttonReload = new Button();
            buttonReload.Text = "다시 읽기";
            Controls.Add(buttonReload);
            buttonReload.Click += (a, b) => Reload();
            buttonPrint = new Button();
            buttonPrint.Text = "인쇄";
            Controls.Add(buttonPrint);
            buttonPrint.Click += (a, b) => Print();

            textStatus = new InfoText();
            textStatus.BackColor = Theme.Ground;
            Controls.Add(textStatus);

            kpi = new KpiStrip();
            Controls.Add(kpi);

            cardDates = Card("날짜");
            gridDates = Grid(cardDates, "날짜", "건수");
            gridDates.SelectionChanged += (a, b) => { if (!busy) ShowDay(); };
            cardRows = Card("검출 기록");
            textDay = new InfoText();
            textDay.Align = ContentAlignment.MiddleRight;
            cardRows.Controls.Add(textDay);
            gridRows = Grid(cardRows, columns);
            for (int i = 0; i < weights.Length; i++) gridRows.Columns[i].FillWeight = weights[i];
            // In virtual mode no cell values are stored; CellValueNeeded asks Cell for the
            // currently chosen slot each time a cell is drawn.
            gridRows.VirtualMode = true;
            gridRows.CellValueNeeded += (a, e) => e.Value = Cell(slot, e.RowIndex, e.ColumnIndex);

            progress = new System.Windows.Forms.Timer();
            progress.Interval = 250;
            progress.Tick += (a, b) => ShowStatus();
            // Draws the empty state before any read, with zero counts and a blank status line.
            ShowKpi();
            ShowStatus();
        }

        Theme.CardPanel Card(string title) {
            Theme.CardPanel c = new Theme.CardPanel();
            c.HeaderHeight = 40;
            Label label = new Label();
            label.Text = title;
            label.Tag = "cardtitle";
            label.AutoSize = true;
            label.Location = new Point(14, 9);
            c.Controls.Add(label);
            Controls.Add(c);
            return c;
        }

        DataGridView Grid(Theme.CardPanel card, params string[] heads) {
            DataGridView g = new DataGridView();
            // Columns are named c0, c1 and so on in the order of the heads.
            foreach (string h in heads) g.Columns.Add("c" + g.Columns.Count, h);
            Viz.StyleGrid(g);
            Viz.DoubleBuffer(g);
            card.Controls.Add(g);
            return g;
        }

        // ---- 읽기 ----------------------------------------------------------

        /// <summary>로그를 새 저장소로 백그라운드에서 읽는다. 읽는 중이면 false.</summary>
        public bool Reload() {
            // Only one read runs at a time; a call while loading does nothing and returns false.
            if (loading) return false;
            loading = true;
            RecordStore s = new RecordStore();
            reading = s;
            readError = null;
            progress.Start();
            ShowStatus();
            // An exception from Load is kept as its message, and the store is still handed to
            // Loaded, so the view switches to it either way.
            new Thread(() => {
                string err = null;
                try { s.Load(); } catch (Exception ex) { err = ex.Message; }
                Post(() => Loaded(s, err));
            }) { IsBackground = true }.Start();
            return true;
        }

        void Post(MethodInvoker m) {
            // 창이 닫힌 뒤 끝난 읽기는 버린다.
            if (IsDisposed) return;
            // BeginInvoke can throw if the window handle is already gone, and the result is then
            // dropped.
            try { BeginInvoke(m); } catch (Exception) { }
        }

        void Loaded(RecordStore s, string err) {
            progress.Stop();
            reading = null;
            loading = false;
            readError = err;
            // 앞 저장소의 칸을 비운 뒤에 닫는다. 새 칸은 새 저장소에서 필요할 때 읽는다.
            grid.Clear();
            if (store != null) store.Dispose();
            store = s;
            // Each slot is registered with its SlotInfo and s.LoadSlot, so its rows are read from
            // the new store only when first needed.
            foreach (RecordStore.SlotInfo si in s.Slots) grid.AddLazy(si.Unit, si.Date, si.Count, si, s.LoadSlot);

            // Distinct unit numbers in ordinal order; slots whose unit is null are left out.
            units = new List<string>();
            for (int i = 0; i < grid.SlotCount; i++) {
                string u = grid.UnitOf(i);
                if (u != null && !units.Contains(u)) units.Add(u);
            }
            units.Sort(StringComparer.Ordinal);
            // The bar is built with its segments, so a new one replaces the old after every load.
            Controls.Remove(unitBar);
            unitBar.Dispose();
            unitBar = new SegmentBar(units.ToArray());
            // 기기가 없으면 막대를 감춘다 (빈 막대는 칸을 나눌 수 없다).
            unitBar.Visible = units.Count > 0;
            Controls.Add(unitBar);
            // Selects the store's last unit formatted to two digits (3 becomes "03"); when that
            // unit is not in the list, IndexOf gives -1 and the first segment is chosen.
            unitBar.SetSelected(Math.Max(0, units.IndexOf(s.LastUnitNum.ToString("d2"))));
            // The handler is attached after SetSelected, so the initial choice doesn't reach
            // FillDates through the event; FillDates is called once below instead.
            unitBar.SelectedChanged += (a, b) => FillDates();
            Arrange();
            FillDates();
            ShowStatus();
        }

        void ShowStatus() {
            RecordStore r = reading;
            // While a read runs, only its progress is shown and the earlier summary and colour are
            // left as they were.
            if (r != null) {
                textStatus.Value = Lang.F("기록을 읽는 중 … {0} / {1}", r.Done, r.Total);
                return;
            }
            if (store == null) { textStatus.Value = ""; return; }
            // Says where records are held: the database, memory, or memory together with the
            // database error.
            string where = store.UsingDb ? T("데이터베이스")
                : store.DbError == null ? T("메모리") : Lang.F("메모리 (데이터베이스 오류: {0})", store.DbError);
            string text = Lang.F("로그 파일 {0}개 · 새로 읽음 {1}개 · 기록 {2}줄 · {3}",
                store.FileCount, store.ImportedFiles, Viz.N0(store.RowTotal), where);
            // A read error replaces the whole summary, and the line turns the danger colour.
            if (readError != null) text = Lang.F("기록을 읽지 못했습니다: {0}", readError);
            textStatus.Value = text;
            textStatus.ForeColor = readError != null ? Theme.Danger : Theme.Muted;
        }

        // ---- 목록 ----------------------------------------------------------

        static DateTime DateOf(string d) {
            DateTime t;
            // A date that doesn't parse becomes MinValue, so it sorts to the bottom of the list.
            return DateTime.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }

        // 고른 기기의 날짜들, 최근 날이 위에 오고 그 날을 고른다.
        void FillDates() {
            // With no units the bar is empty, the index is not below 0, and unit stays null, so
            // the list comes out empty.
            string unit = unitBar.Selected < units.Count ? units[unitBar.Selected] : null;
            dateSlots.Clear();
            for (int i = 0; i < grid.SlotCount; i++) {
                if (unit != null && grid.UnitOf(i) == unit) dateSlots.Add(i);
            }
            // Slots are sorted newest first by the date in their first row.
            dateSlots.Sort((a, b) => DateOf(grid[b, 0, 1]).CompareTo(DateOf(grid[a, 0, 1])));
            busy = true;
            try {
                gridDates.Rows.Clear();
                foreach (int i in dateSlots) gridDates.Rows.Add(grid[i, 0, 1], Viz.N0(grid.RowCount(i)));
                // Chooses the top row while busy is set, and ShowDay then runs exactly once after
                // the list is filled.
                if (gridDates.Rows.Count > 0) gridDates.CurrentCell = gridDates.Rows[0].Cells[0];
            } finally {
                busy = false;
            }
            ShowDay();
        }

        void ShowDay() {
            int row = gridDates.CurrentCell != null ? gridDates.CurrentCell.RowIndex : -1;
            // No current row, or a row outside the list, gives slot -1, which disables printing
            // and clears the day text.
            slot = row >= 0 && row < dateSlots.Count ? dateSlots[row] : -1;
            int n = grid.RowCount(slot);
            // Resetting to 0 before setting n makes the virtual grid ask for every cell again,
            // even when the new day has the same number of rows.
            gridRows.RowCount = 0;
            gridRows.RowCount = n;
            textDay.Value = slot < 0 ? "" : Lang.F("기기번호 {0} · {1} · {2}건", grid.UnitOf(slot), grid[slot, 0, 1], Viz.N0(n));
            buttonPrint.Enabled = slot >= 0;
            ShowKpi();
        }

        // 구분(A/B/C)을 이름으로, 그 밖의 칸은 그대로.
        string Cell(int i, int k, int c) {
            // Display column c reads field c+2, so the kind column reads field 2 and the time
            // column (c = 5) reads field 7.
            string v = grid[i, k, c + 2];
            if (c != 0) return v;
            // Kind codes 1, 2 and 3 become their labels, and any other value, including null,
            // shows as "-".
            return v == "1" ? T("선별 끝") : v == "2" ? T("M CHECK") : v == "3" ? T("M F") : "-";
        }

        void ShowKpi() {
            int n = grid.RowCount(slot);
            int[] parts = new int[4];
            for (int k = 0; k < n; k++) {
                int p;
                // Only codes 1 to 3 are counted, so parts[0] stays unused and rows with other
                // codes count only in the total.
                if (int.TryParse(grid[slot, k, 2], out p) && p >= 1 && p <= 3) parts[p]++;
            }
            kpi.Set(new KpiStrip.Item("전체", Viz.N0(n), slot < 0 ? "" : grid[slot, 0, 1], Theme.Accent),
                new KpiStrip.Item("선별 끝", Viz.N0(parts[1]), null, Viz.Ok),
                new KpiStrip.Item("M CHECK", Viz.N0(parts[2]), null, Viz.Under),
                new KpiStrip.Item("M F", Viz.N0(parts[3]), null, Viz.Over));
        }

        // ---- 배치 ----------------------------------------------------------

        /// <summary>Design.Layout 0 = 기록 중심, 1 = 요약 중심. 배치만 바뀐다.</summary>
        public void Arrange() {
            // OnResize can call this during construction, before the cards exist.
            if (cardRows == null) return;
            // The layout never shrinks below 900×500, so at smaller sizes the controls run past
            // the edge instead of overlapping.
            int w = Math.Max(Width, 900), h = Math.Max(Height, 500);
            int m = 24, top = 14;
            labelUnit.Location = new Point(m, top + 7);
            int x = m + labelUnit.PreferredWidth + 10;
            int bw = Math.Max(90, TextRenderer.MeasureText(buttonReload.Text, buttonReload.Font).Width + 30);
            int pw = Math.Max(90, TextRenderer.MeasureText(buttonPrint.Text, buttonPrint.Font).Width + 30);
            // Both buttons sit at the right edge, sized to their text plus 30 pixels and at least
            // 90 wide; the print button comes last.
            buttonPrint.SetBounds(w - m - pw, top, pw, 32);
            buttonReload.SetBounds(buttonPrint.Left - 8 - bw, top, bw, 32);
            // 한 줄에 다 들어가지 않으면 두 줄로.
            int room = buttonReload.Left - 20 - x;
            // For example, with 500 pixels of room and a one-row width of 620, the bar takes two
            // rows and 62 pixels of height.
            unitBar.Rows = unitBar.FitWidth(1) <= room ? 1 : 2;
            unitBar.SetBounds(x, top, Math.Max(60, Math.Min(room, unitBar.FitWidth(unitBar.Rows))), unitBar.Rows == 1 ? 34 : 62);
            textStatus.SetBounds(m, unitBar.Bottom + 6, w - 2 * m, 24);
            int y = textStatus.Bottom + 8;
            int bottom = h - 16;
            // Layout 1 puts a 96-pixel KPI strip on top and a 380-wide date card; any other value
            // puts a 74-pixel strip at the bottom and a 220-wide date card.
            if (Design.Layout == 1) {
                kpi.SetBounds(m - 1, y, w - 2 * m + 2, 96);
                y = kpi.Bottom + 12;
                PutCard(cardDates, gridDates, m, y, 380, bottom - y);
            } else {
                kpi.SetBounds(m - 1, bottom - 74, w - 2 * m + 2, 74);
                bottom = kpi.Top - 12;
                PutCard(cardDates, gridDates, m, y, 220, bottom - y);
            }
            // The record card fills the width left of the date card, with a 12-pixel gap between
            // them.
            PutCard(cardRows, gridRows, cardDates.Right + 12, y, w - m - cardDates.Right - 12, bottom - y);
            textDay.SetBounds(cardRows.Width / 2, 8, cardRows.Width - cardRows.Width / 2 - 14, 24);
            Invalidate(true);
        }

        static void PutCard(Theme.CardPanel c, DataGridView g, int x, int y, int w, int h) {
            c.SetBounds(x, y, w, h);
            // The grid sits below the card header and inside a 1-pixel border on each side.
            g.SetBounds(1, c.HeaderHeight + 1, w - 2, h - c.HeaderHeight - 3);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            Arrange();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The card frames are drawn on this control at the panels' bounds, behind the panels
            // themselves.
            Viz.Card(e.Graphics, cardDates.Bounds, true);
            Viz.Card(e.Graphics, cardRows.Bounds, true);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                progress.Dispose();
                if (store != null) store.Dispose();
            }
            base.Dispose(disposing);
        }

        public void AfterTheme() {
            // Reapplied after every theme change because StyleTree sets the button's colours
            // again.
            buttonPrint.BackColor = Theme.Accent;
            buttonPrint.ForeColor = Color.White;
            buttonPrint.FlatAppearance.BorderSize = 0;
            buttonPrint.FlatAppearance.MouseOverBackColor = Color.FromArgb(32, 158, 216);
            buttonPrint.FlatAppearance.MouseDownBackColor = Theme.AccentDark;
            ShowStatus();
        }

        // ---- 인쇄 ----------------------------------------------------------

        void Print() {
            if (slot < 0) return;
            // The slot and its rows are captured at this point, so choosing another day while the
            // preview is open doesn't change what gets printed.
            int s = slot;
            int n = grid.RowCount(s);
            string unit = grid.UnitOf(s), date = grid[s, 0, 1];
            // Rounds up to whole pages; for example, 85 rows give (85 + 39) / 40 = 3 pages, and 0
            // rows still print 1 page with only the headers.
            int pages = Math.Max(1, (n + PageRows - 1) / PageRows);
            int page = 0;
            PrintDocument doc = new PrintDocument();
            doc.DocumentName = Lang.F("금속 검출 기록 {0} {1}", unit, date);
            // The page counter is reset for each print run, so the preview and the real print both
            // start at page 1.
            doc.BeginPrint += (a, e) => page = 0;
            doc.PrintPage += (a, e) => {
                Graphics g = e.Graphics;
                // 인쇄기에는 점(1/72 인치) 단위로 그린다: Mono 의 인쇄 면(PostScript)은 글 위치를 늘 점으로 읽어, 기본
                // 단위(1/100 인치)로는 글이 선과 어긋나거나 빠진다. 미리보기 그림은 기본 단위 그대로 (점 단위면 Mono 가 글을 빠뜨린다).
                float u = 1f;
                if (!doc.PrintController.IsPreview) { g.PageUnit = GraphicsUnit.Point; u = 0.72f; }
                Rectangle mb = e.MarginBounds;
                // Margins are given in hundredths of an inch and scaled by 0.72 into points; for
                // example, 100 becomes 72.
                RectangleF r = new RectangleF(mb.X * u, mb.Y * u, mb.Width * u, mb.Height * u);
                // The height is split into PageRows + 3 rows: 1.5 for the title, a half-row gap, 1
                // for the column heads, then 40 records ending exactly at the bottom margin.
                float rowH = r.Height / (PageRows + 3);
                float[] x = new float[columns.Length + 1];
                int total = 0;
                foreach (int wt in weights) total += wt;
                x[0] = r.Left;
                // Column edges add up the weights; for example, on an 850-unit width the first
                // column spans 100 units.
                for (int c = 0; c < columns.Length; c++) x[c + 1] = x[c] + r.Width * weights[c] / (float)total;
                // 글꼴 크기도 쪽 단위(World)로 준다: 점 단위 쪽에서 Mono 는 점 크기 글꼴을 4/3 배로 키운다.
                using (Font head = new Font(Theme.BodyFont.FontFamily, 11f * u / 0.72f, FontStyle.Bold, GraphicsUnit.World))
                using (Font body = new Font(Theme.BodyFont.FontFamily, 8f * u / 0.72f, FontStyle.Regular, GraphicsUnit.World))
                using (StringFormat left = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                using (Pen line = new Pen(Color.Gray, 0.5f)) {
                    RectangleF title = new RectangleF(r.Left, r.Top, r.Width, rowH * 1.5f);
                    g.DrawString(Lang.F("금속 검출 기록 — 기기번호 {0} · {1}", unit, date), head, Brushes.Black, title, left);
                    g.DrawString(Lang.F("{0} / {1} 쪽", page + 1, pages), body, Brushes.Black, title, right);
                    float y = r.Top + rowH * 2;
                    for (int c = 0; c < columns.Length; c++)
                        g.DrawString(T(columns[c]), body, Brushes.Black, new RectangleF(x[c] + 2, y, x[c + 1] - x[c] - 4, rowH), left);
                    g.DrawLine(Pens.Black, r.Left, y + rowH, r.Right, y + rowH);
                    // Each page draws its own block of rows; for example, page index 1 draws
                    // records 40 to 79, or up to n if that is smaller.
                    for (int k = page * PageRows; k < Math.Min(n, (page + 1) * PageRows); k++) {
                        y += rowH;
                        for (int c = 0; c < columns.Length; c++)
                            g.DrawString(Cell(s, k, c) ?? "", body, Brushes.Black, new RectangleF(x[c] + 2, y, x[c + 1] - x[c] - 4, rowH), left);
                        g.DrawLine(line, r.Left, y + rowH, r.Right, y + rowH);
                    }
                }
                page++;
                // The last page is the one where the counter reaches pages.
                e.HasMorePages = page < pages;
            };
            // The preview window gets the print action, and a print failure is shown in a warning
            // box rather than thrown.
            PreviewForm.ShowPreview(FindForm(), doc, doc.DocumentName, () => {
                try { doc.Print(); }
                catch (Exception ex) { MessageBox.Show(FindForm(), ex.Message, T("인쇄"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }, Lang.F("기기번호 {0} · {1} · 기록 {2}건", unit, date, Viz.N0(n)));
        }
    }
}
