/*
 * Drives the main window end to end through Form1, each test in a fresh temp working folder that
 * becomes the current directory. Tests write metal logs with Log, open the window with Open, which
 * waits for the status line, and read back what the metal view shows through Dump. The network
 * status and design windows are opened from the first menu and driven through their controls, with
 * modal boxes found among the open forms. Dispose closes every open form and resets the port,
 * NoDb, theme, layout and working folder, because they are static and shared by all tests in the
 * collection.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LorveLix.Tests {
    // Jobs 1-3 (start, metal tab, print), Design and the network status window, through Form1 as Main
    // builds it, each in a fresh working folder where C:\Ralrovan\... is created.
    [Collection("app")]
    public class MainWindowTests : IDisposable {
        /// <summary>
        /// Relative to nothing in the code itself; the existing comment places it inside the
        /// working folder.
        /// </summary>
        const string LogDir = @"C:\Ralrovan\Metal\log";
        /// <summary>
        /// Captured when the instance is built, before the constructor changes the working folder.
        /// </summary>
        readonly string old = Environment.CurrentDirectory;
        readonly string dir = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));

        // The program's -port= test option: the terminal stand-in of the test network posts to the default port.
        const int TestPort = 18190;

        public MainWindowTests() {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            // Set before any Form1 is built; Dispose clears it and resets Port to DefaultPort.
            NetSync.ForcedPort = TestPort;
        }

        public void Dispose() {
            // ToArray copies the list first, because closing a form removes it from OpenForms
            // during the loop.
            Ui.Run(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); });
            NetSync.ForcedPort = 0;
            NetSync.Port = NetSync.DefaultPort;
            RecordStore.NoDb = false;
            Theme.Dark = Design.Dark = false;
            Design.Layout = 0;
            Environment.CurrentDirectory = old;
            // Any exception is swallowed so teardown never fails a test.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // A metal log as the terminal and the HMI pull write it: part;date;product;name;R;G;time;extras.
        static void Log(string name, string day, int rows, int from = 0) {
            Directory.CreateDirectory(LogDir);
            var sb = new StringBuilder();
            // from continues the numbering, so appended rows carry later times than the ones
            // already in the file.
            for (int k = from; k < from + rows; k++) {
                // Row k becomes a time from 08:00:00, e.g. k=3661 gives 09:01:01.
                string t = (8 + k / 3600).ToString("00") + ":" + (k / 60 % 60).ToString("00") + ":" + (k % 60).ToString("00");
                // The letter cycles A, B, C with k%3; B rows carry six flag fields, A and C rows
                // two counters.
                sb.Append("ABC"[k % 3]).Append(';').Append(day).Append(";05;제품 가;00.0;00.0;").Append(t)
                  .Append(k % 3 == 1 ? ";1;0;0;1;0;1;" : ";00010;00001;").Append("\r\n");
            }
            // Appends when from > 0 so continuation rows join the existing file; text is written
            // in code page 949.
            using (var w = new StreamWriter(Path.Combine(LogDir, name), from > 0, Encoding.GetEncoding(949))) w.Write(sb);
        }

        static Form1 Open() {
            Form1 f = Ui.Get(() => { var x = new Form1(); x.Show(); return x; });
            Loaded(f);
            return f;
        }

        static void Loaded(Form1 f) {
            // Up to 30 s for the loaded summary; on failure the message is the current status
            // text.
            Assert.True(Ui.WaitFor(() => Status(f).StartsWith("로그 파일"), 30000), Ui.Get(() => Status(f)));
        }

        static MetalView Metal(Form1 f) { return f.Controls.OfType<MetalView>().Single(); }
        static string Status(Form1 f) { return Metal(f).Controls.OfType<InfoText>().Single().Value; }
        /// <summary>
        /// SingleOrDefault gives null when no such form is open and throws if two are.
        /// </summary>
        static T Find<T>() where T : Form { return Ui.Get(() => Application.OpenForms.OfType<T>().SingleOrDefault()); }
        static Button Btn(Control c, string text) { return c.Controls.OfType<Button>().Single(b => b.Text == text); }

        static void Menu(Form1 f, string title) {
            // Only the first top-level menu is searched, for an item with exactly this text.
            Ui.Run(() => ((ToolStripMenuItem)f.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == title).PerformClick());
        }

        static string Get(int port) {
            using (var c = new WebClient()) {
                // No proxy, so the request goes straight to 127.0.0.1.
                c.Proxy = null;
                return c.DownloadString("http://127.0.0.1:" + port + "/");
            }
        }

        // Every unit of the bar, every day of its date list, every row of the rows grid, as text.
        static string Dump(Form1 f) {
            return Ui.Get(() => {
                MetalView mv = Metal(f);
                SegmentBar bar = mv.Controls.OfType<SegmentBar>().Single();
                var grids = mv.Controls.OfType<Theme.CardPanel>().Select(c => c.Controls.OfType<DataGridView>().Single()).ToArray();
                DataGridView dates = grids[0], rows = grids[1];
                var sb = new StringBuilder();
                // The loop ends when SetSelected(u) leaves the selection elsewhere, i.e. past the
                // last unit of the bar.
                for (int u = 0; ; u++) {
                    bar.SetSelected(u);
                    if (bar.Selected != u) break;
                    for (int d = 0; d < dates.RowCount; d++) {
                        // Moving the current cell selects a day; the rows grid and its card's
                        // InfoText are then read for that day.
                        dates.CurrentCell = dates.Rows[d].Cells[0];
                        sb.Append(rows.Parent.Controls.OfType<InfoText>().Single().Value).Append('\n');
                        for (int r = 0; r < rows.RowCount; r++) {
                            for (int c = 0; c < rows.ColumnCount; c++) sb.Append(rows.Rows[r].Cells[c].Value).Append(';');
                            sb.Append('\n');
                        }
                    }
                }
                return sb.ToString();
            });
        }

        [Fact]
        public void StartOpensWindowListensAndShowsMetalLogs() {
            // Thirty rows with times 08:00:00 to 08:00:29 for unit 05.
            Log("261201_05000000.CSV", "2026-12-01", 30);
            Form1 f = Open();
            Assert.True(Ui.Get(() => f.Visible && Metal(f).Visible));
            Assert.True(Ui.WaitFor(() => NetSync.Listening, 10000));
            // The body of a plain GET on the listening port.
            Assert.Equal("LorveLix receiver", Get(NetSync.Port));
            string d = Dump(f);
            Assert.StartsWith("기기번호 05 · 2026-12-01 · 30건\n", d);
            // Row k=0 is an A row, shown with its own label and the name without its space.
            Assert.Contains("\n선별 끝;05;제품가;00.0;00.0;08:00:00;00010;00001;;;;;\n", d);
            // Row k=1 is a B row with its six flag fields.
            Assert.Contains("\nM CHECK;05;제품가;00.0;00.0;08:00:01;1;0;0;1;0;1;\n", d);
            // Row k=29 has 29%3=2, a C row.
            Assert.Contains("\nM F;05;제품가;00.0;00.0;08:00:29;", d);
            Assert.Equal(NetStatusForm.TitleKey, Ui.Get(() => ((ToolStripMenuItem)f.MainMenuStrip.Items[0]).DropDownItems[1].Text));
        }

        [Fact]
        public void MetalTabSameThroughDbAndMemoryAndFollowsFileChanges() {
            // Unit 05 gets two days and unit 07 one day.
            Log("261201_05000000.CSV", "2026-12-01", 20);
            Log("261202_05000000.CSV", "2026-12-02", 9);
            Log("261202_07000000.CSV", "2026-12-02", 4);
            Form1 f = Open();
            Assert.Contains("데이터베이스", Ui.Get(() => Status(f)));
            string db = Dump(f);
            Assert.Contains("기기번호 05 · 2026-12-02 · 9건\n", db);
            Assert.Contains("기기번호 07 · 2026-12-02 · 4건\n", db);
            // The later day appears before the earlier one in the dump.
            Assert.True(db.IndexOf("2026-12-02 · 9건") < db.IndexOf("2026-12-01 · 20건"));   // newest day first

            RecordStore.NoDb = true;
            // The second call, in the same turn of the UI thread, meets the running read.
            Assert.Equal("True False", Ui.Get(() => f.ReloadAllLogs() + " " + f.ReloadAllLogs()));
            Loaded(f);
            Assert.Contains("메모리", Ui.Get(() => Status(f)));
            // Read from memory, the view must dump exactly as it did from the database.
            Assert.Equal(db, Dump(f));

            // Back on the database: only the changed file is read again, the removed one drops out.
            RecordStore.NoDb = false;
            // Appends rows k=20..24, so the day has 25 rows ending at 08:00:24.
            Log("261201_05000000.CSV", "2026-12-01", 5, 20);
            File.Delete(Path.Combine(LogDir, "261202_07000000.CSV"));
            Assert.True(Ui.Get(() => f.ReloadAllLogs()));
            Loaded(f);
            // Two files remain, one was read again, and 25 + 9 = 34 record lines.
            Assert.StartsWith("로그 파일 2개 · 새로 읽음 1개 · 기록 34줄 · 데이터베이스", Ui.Get(() => Status(f)));
            string after = Dump(f);
            Assert.Contains("기기번호 05 · 2026-12-01 · 25건\n", after);
            Assert.Contains("08:00:24;", after);
            Assert.DoesNotContain("기기번호 07", after);

            // 「다시 읽기」 chooses the unit of the newest file by name, whatever order the folder lists.
            Log("261210_02000000.CSV", "2026-12-10", 2);
            Log("261218_03000000.CSV", "2026-12-18", 2);
            Log("261211_02000000.CSV", "2026-12-11", 2);
            Ui.Run(() => Btn(Metal(f), "다시 읽기").PerformClick());
            Loaded(f);
            // The second card's InfoText is the header of the rows grid.
            Assert.StartsWith("기기번호 03 · 2026-12-18", Ui.Get(() => Metal(f).Controls.OfType<Theme.CardPanel>().ElementAt(1).Controls.OfType<InfoText>().Single().Value));
        }

        [Fact]
        public void PrintPreviewPagesThroughADay() {
            Log("261203_05000000.CSV", "2026-12-03", 200);
            Form1 f = Open();
            Button print = Ui.Get(() => Btn(Metal(f), "인쇄"));
            // BeginInvoke because the preview is modal and would block a direct click.
            f.BeginInvoke(new MethodInvoker(print.PerformClick));   // the preview is modal
            Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<PreviewForm>().Any(), 30000));
            PreviewForm pf = Find<PreviewForm>();
            InfoText pageText = Ui.Get(() => pf.Controls.OfType<Panel>().First().Controls.OfType<InfoText>().First());
            // Ceiling division, e.g. with 45 rows per page (200 + 44) / 45 = 5 pages.
            int pages = (200 + MetalView.PageRows - 1) / MetalView.PageRows;
            Assert.Equal("1 / " + pages, Ui.Get(() => pageText.Value));

            PageView pv = Ui.Get(() => pf.Controls.OfType<PageView>().Single());
            Ui.Run(() => pv.SetFit(1));
            double dpi = Ui.Get(() => { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return (double)g.DpiX; });
            // PaperSize.Width is in hundredths of an inch, so zoom × width × dpi / 100 is the
            // drawn page width in pixels, expected within 60 px of the view after fit mode 1.
            double pageW = Ui.Get(() => pv.Zoom * new PrinterSettings().DefaultPageSettings.PaperSize.Width * dpi / 100);
            int viewW = Ui.Get(() => pv.ClientSize.Width);
            Assert.InRange(pageW, viewW - 60, viewW);

            int raised = 0;
            // A page past the end must clamp to the last, zero-based pages - 1, and raise
            // StateChanged at least once.
            Ui.Run(() => { pv.StateChanged += (a, b) => raised++; pv.GoToPage(pages + 3); });
            Assert.Equal(pages - 1, Ui.Get(() => pv.CurrentPage));
            Assert.True(raised > 0);
            Assert.Equal(pages + " / " + pages, Ui.Get(() => pageText.Value));
            Ui.Run(() => pf.Close());
        }

        static void Pick(Control card) {
            // OnMouseDown is protected, so reflection sends a left click at (5, 5) to pick the
            // card.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(card, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        }

        static bool KpiOnTop(Form1 f) {
            MetalView mv = Metal(f);
            // True when the KPI strip sits above the first card.
            return mv.Controls.OfType<KpiStrip>().Single().Top < mv.Controls.OfType<Theme.CardPanel>().First().Top;
        }

        [Fact]
        public void DesignSwitchesOpenWindowsAndIsKeptForNextStart() {
            Form1 f = Open();
            Menu(f, NetStatusForm.TitleKey);
            Menu(f, DesignForm.TitleKey);
            NetStatusForm ns = Find<NetStatusForm>();
            DesignForm df = Find<DesignForm>();
            // The default design keeps the strip below the cards.
            Assert.False(Ui.Get(() => KpiOnTop(f)));
            // Cards in DesignForm: light, records, dark, summary.
            ChoiceCard[] cards = Ui.Get(() => df.Controls.OfType<ChoiceCard>().ToArray());
            Ui.Run(() => Pick(cards[2]));
            // All four windows must take this background once the dark card is picked.
            Color ground = Color.FromArgb(17, 22, 29);
            Assert.True(Ui.Get(() => Theme.Dark && new Control[] { f, Metal(f), ns, df }.All(c => c.BackColor.ToArgb() == ground.ToArgb())));
            Assert.False(Ui.Get(() => KpiOnTop(f)));
            Ui.Run(() => Pick(cards[3]));
            Assert.True(Ui.Get(() => KpiOnTop(f) && Theme.Dark && Design.Layout == 1));

            Ui.Run(() => f.Close());
            // The static settings are cleared before reopening, so the new Form1 must restore dark
            // mode and layout 1 from what was kept.
            Theme.Dark = Design.Dark = false;
            Design.Layout = 0;
            Form1 g = Open();
            Assert.True(Ui.Get(() => Theme.Dark && KpiOnTop(g) && g.BackColor.ToArgb() == ground.ToArgb()));
        }

        [Fact]
        public void NetworkStatusPortApplyAndReload() {
            Log("261201_05000000.CSV", "2026-12-01", 6);
            Form1 f = Open();
            Menu(f, NetStatusForm.TitleKey);
            NetStatusForm ns = Find<NetStatusForm>();
            TextBox port = Ui.Get(() => ns.Controls.OfType<TextBox>().Single());
            Button apply = Ui.Get(() => Btn(ns, "적용"));
            string ini = Path.Combine(@"C:\Ralrovan\Metal\system", "netsync.ini");

            // 80 lies below the accepted range of 1024 to 65535.
            Ui.Run(() => port.Text = "80");
            ns.BeginInvoke(new MethodInvoker(apply.PerformClick));   // the refusal is a modal message
            Form box = null;
            // The message box is found by a type name containing MessageBox, within 10 s.
            Assert.True(Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains("MessageBox"))) != null, 10000));
            // The message text is read from every private string field of the box and joined with
            // "|".
            string said = Ui.Get(() => string.Join("|", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(box))));
            Ui.Run(() => box.Close());
            Assert.Contains("포트는 1024 ~ 65535 사이로 넣으세요", said);
            // A refused port leaves the current port and writes no ini file.
            Assert.Equal(TestPort, NetSync.Port);
            Assert.False(File.Exists(ini));

            // A valid port is applied by the click: Port changes, the ini is written and the
            // listener answers on it.
            Ui.Run(() => { port.Text = "18111"; apply.PerformClick(); });
            Assert.Equal(18111, NetSync.Port);
            Assert.Contains("port=18111", File.ReadAllText(ini));
            Assert.True(Ui.WaitFor(() => NetSync.Listening, 10000));
            Assert.Equal("LorveLix receiver", Get(18111));

            // 「금속검출 기록 다시 읽기」 from the weight tab: reads the logs again and shows the metal tab.
            Log("261204_09000000.CSV", "2026-12-04", 3);
            // An empty unit folder is created under CombiRoot.
            Directory.CreateDirectory(Path.Combine(NetSync.CombiRoot, "06"));
            TabStrip tabs = Ui.Get(() => f.Controls.OfType<TabStrip>().Single());
            // Tab 1 is the weight tab; tab 0 is the metal tab.
            Ui.Run(() => tabs.SetSelected(1));
            // Events of a new unit arrive after the weight tab was first shown.
            using (var c = new WebClient()) {
                c.Proxy = null;
                // Events for unit 08 are posted to the new port after the weight tab was first
                // shown.
                c.UploadString("http://127.0.0.1:18111/combi/put?unit=08&kind=events&name=2026-12-04.csv&offset=0", "x");
            }
            Ui.Run(() => Btn(ns, "금속검출 기록 다시 읽기").PerformClick());
            // The button closes the status window and switches back to the metal tab.
            Assert.True(Ui.Get(() => ns.IsDisposed && Metal(f).Visible && f.Controls.OfType<TabStrip>().Single().Selected == 0));
            Loaded(f);
            Assert.Contains("기기번호 09 · 2026-12-04 · 3건", Dump(f));
            Ui.Run(() => tabs.SetSelected(1));
            // The weight view's first combo box must now list unit 08 as well.
            Assert.Contains("08", Ui.Get(() => f.Controls.OfType<WeightView>().Single().Controls.OfType<ComboBox>().First().Items.Cast<string>().ToArray()));
        }
    }
}
