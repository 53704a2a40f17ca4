/*
 * Hosts WeightView in a form on the shared UI thread. It checks the summary grid, detail list,
 * charts, KPI cards and CSV export against event files that the terminal stub uploads for unit 44.
 * Private fields are read by reflection through F, and every read or click goes through Ui so the
 * controls are touched only on their own thread. SaveAs answers the save dialog from a second
 * thread, because the click that opens it does not return until the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace LorveLix.Tests {
    // Weight checker tab: WeightView hosted in a form as the main window hosts it, on the events
    // the terminal stand-in uploaded to the receiver.
    [Collection("app")]
    public class WeightViewTests {
        static T F<T>(object o, string name) {
            // Reads a private instance field by name. If the field is renamed, GetField returns
            // null and the call throws.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        // Summary rows without the drawn ratio column, cells joined by '|'.
        static string[] Sums(WeightView v) {
            // Column 1 is skipped, and each other cell is turned into text, empty when null.
            return Ui.Get(() => F<DataGridView>(v, "gridSum").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Where(c => c.ColumnIndex != 1).Select(c => Convert.ToString(c.Value)))).ToArray());
        }

        static void Click(WeightView v, string button) { Ui.Run(() => F<Button>(v, button).PerformClick()); }

        static string Kpi(WeightView v, int i) {
            // Each KPI card is its Value and Sub joined by a space, so an empty Sub leaves a
            // trailing space, as in "3 ".
            return Ui.Get(() => { var it = F<KpiStrip.Item[]>(F<KpiStrip>(v, "kpi"), "items")[i]; return it.Value + " " + it.Sub; });
        }

        [Fact]
        public void Weight_checker_sums_lists_draws_saves_and_refreshes_the_uploaded_events() {
            int port = Net.Start();
            string dir = Path.Combine(Net.Home(), "term44"), ev = Path.Combine(dir, "events");
            Directory.CreateDirectory(ev);
            DateTime today = DateTime.Today;
            Func<DateTime, string> day = d => Path.Combine(ev, d.ToString("yyyy-MM-dd") + ".csv");
            // In the expected rows, weights are divided by 1000 into grams. 500000, 490000 and
            // 512000 give a mean of 500.67, shown as 500.7, and a population deviation of 8.99.
            // The 80 row counts only in the metal column and shows in mV. Product 2's 0 row counts
            // as other and stays out of the mean.
            File.WriteAllText(day(today), "08:00:00;0;500000;1;사과;\n08:00:01;3;490000;1;사과;\n08:00:02;4;512000;1;사과;\n"
                + "08:00:03;14;80;1;사과;\n09:00:00;0;1000000;2;배;\n09:00:01;5;0;2;배;\n");
            // The rows 3 and 20 days back lie outside today but inside the 7- and 30-day ranges,
            // which add one row each to the total.
            File.WriteAllText(day(today.AddDays(-3)), "10:00:00;0;501000;1;사과;\n");
            File.WriteAllText(day(today.AddDays(-20)), "10:00:00;0;502000;1;사과;\n");
            string got = Path.Combine(Path.Combine(Path.Combine(NetSync.CombiRoot, "44"), "events"), today.ToString("yyyy-MM-dd") + ".csv");
            Form form = null; WeightView v = null;
            using (Net.Terminal(port, "44", dir)) {
                // Waits until the receiver's copy of today's file has the local file's length.
                Assert.True(Net.Wait(() => File.Exists(got) && new FileInfo(got).Length == new FileInfo(day(today)).Length, 15000), "no upload");
                Ui.Run(() => {
                    form = new Form { ClientSize = new Size(1440, 900) };
                    v = new WeightView { Dock = DockStyle.Fill };
                    form.Controls.Add(v);
                    v.Build();
                    form.Show();
                    v.Open();
                    F<ComboBox>(v, "comboUnit").SelectedItem = "44";
                });
                try {
                    // For the total row, four weights give (500+490+512+1000)/4 = 625.5 g. The
                    // total is 5 because product 2's other row counts in it, while the metal row
                    // counts only in its own column.
                    Assert.Equal(new[] { "1 사과|3|1|1|1|0|1|500.7|490.0|512.0|8.99", "2 배|2|1|0|0|1|0|1000.0|1000.0|1000.0|0.00",
                        "합계|5|2|1|1|1|1|625.5|490.0|1000.0|216.36" }, Sums(v));
                    Click(v, "button7");
                    Assert.StartsWith("합계|6|", Sums(v)[2]);
                    Click(v, "button30");
                    Assert.StartsWith("합계|7|", Sums(v)[2]);
                    // Picking a single day three days back shows only that day's one row.
                    Ui.Run(() => F<DateTimePicker>(v, "dateTo").Value = today.AddDays(-3));
                    Click(v, "buttonDay");
                    Assert.Equal(new[] { "1 사과|1|1|0|0|0|0|501.0|501.0|501.0|0.00" }, Sums(v));
                    Click(v, "buttonToday");
                    Assert.Equal(3, Sums(v).Length);

                    // the selected product (first row): its list, histogram, trend and KPI cards
                    Assert.Equal(4, Ui.Get(() => F<DataGridView>(v, "gridDetail").RowCount));
                    Assert.Equal("금속 검출 80 mV", Ui.Get(() => { var r = F<DataGridView>(v, "gridDetail").Rows[3]; return r.Cells[3].Value + " " + r.Cells[4].Value; }));
                    Assert.Equal(3, Ui.Get(() => F<double[]>(F<Control>(v, "hist"), "v").Length));
                    Assert.Equal(3, Ui.Get(() => F<double[]>(F<Control>(v, "trend"), "v").Length));
                    Assert.Equal("3 ", Kpi(v, 0));
                    Assert.Equal("1 33.3 %", Kpi(v, 1));
                    Assert.StartsWith("500.67 g ", Kpi(v, 6));
                    // Selecting the total row widens the list to all six rows and the histogram to
                    // the four weights.
                    Ui.Run(() => F<DataGridView>(v, "gridSum").CurrentCell = F<DataGridView>(v, "gridSum").Rows[2].Cells[0]);
                    Assert.Equal(6, Ui.Get(() => F<DataGridView>(v, "gridDetail").RowCount));
                    Assert.Equal(4, Ui.Get(() => F<double[]>(F<Control>(v, "hist"), "v").Length));
                    Assert.Equal("5 ", Kpi(v, 0));

                    string csv = Path.Combine(Net.Home(), "weight.csv");
                    SaveAs(form, () => Click(v, "buttonCsv"), csv);
                    string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
                    Assert.Equal("제품,전체,정상,미달,초과,기타,금속 검출,평균(g),최소(g),최대(g),표준편차(g)", lines[0]);
                    Assert.Equal("1 사과,3,1,1,1,0,1,500.7,490.0,512.0,8.99", lines[1]);
                    Assert.Equal("날짜,시각,제품,판정,값", lines[5]);
                    Assert.Equal(today.ToString("yyyy-MM-dd") + ",08:00:03,1 사과,금속 검출,80 mV", lines[9]);
                    // The export holds the summary, then, after a header, the detail list of the
                    // current selection. Its six rows run to index 11, with the metal row fourth
                    // among them.
                    Assert.Equal(12, lines.Length);

                    // a new judgement on the terminal: uploaded, and the view of today follows on its tick
                    File.AppendAllText(day(today), "10:00:00;4;1030000;2;배;\n");
                    // Tick is called on each poll, so the appended over-weight row for product 2,
                    // once uploaded, raises the total to 6 and the over count to 2.
                    Assert.True(Ui.WaitFor(() => { v.Tick(); return F<DataGridView>(v, "gridSum").Rows.Count == 3 && Sums(v)[2].StartsWith("합계|6|2|1|2|"); }, 15000), "no refresh");
                } finally {
                    // Closes the form on its own thread even when an assert above failed.
                    Ui.Run(() => form.Close());
                }
            }
        }

        // Runs click, which opens a save dialog, and answers that dialog with path.
        static void SaveAs(Form owner, Action click, string path) {
            Exception err = null;
            var t = new System.Threading.Thread(() => {
                Form dlg = null;
                try {
                    // The dialog is the first visible form other than the owner. Ui.Get still runs
                    // while it is open, because the dialog's modal loop on the UI thread processes
                    // the Invoke.
                    Assert.True(Net.Wait(() => (dlg = Ui.Get(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Visible))) != null, 10000), "no dialog");
                    Ui.Run(() => {
                        var all = new List<Control>(); var todo = new Stack<Control>(); todo.Push(dlg);
                        while (todo.Count > 0) { var c = todo.Pop(); all.Add(c); foreach (Control k in c.Controls) todo.Push(k); }
                        // The file name box is the combo box whose text starts with the default
                        // weight_ name. Setting it to path and clicking Save ends the dialog.
                        all.OfType<ComboBox>().First(c => c.Text.StartsWith("weight_", StringComparison.Ordinal)).Text = path;
                        all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
                    });
                } catch (Exception ex) { err = ex; if (dlg != null) Ui.Run(() => dlg.Close()); }
            });
            // The helper starts first because click blocks on the UI thread until the dialog
            // closes. On failure the helper closes the dialog so click can return.
            t.Start();
            click();
            t.Join();
            // A failure on the helper thread is rethrown here, after Join, so it fails the test.
            if (err != null) throw err;
        }
    }
}
