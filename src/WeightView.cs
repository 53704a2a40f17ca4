/*
 * Shows weighing and metal-detection results for one selected unit over a chosen date range, read
 * from per-day event CSV files. Query reads each day's file in the unit's events folder and keeps
 * rows whose type code is a weight code (0–5) or a metal code (14, 26–28). FillSums groups those
 * events by product into Sum rows, adds a total row, fills the summary grid and reselects the
 * earlier row. ApplySelection then filters the events for the virtual detail grid, the histogram,
 * the trend panel and the KPI strip. The busy flag stops handlers reacting while the code itself
 * changes dates or selection, and Build must run before the other methods do useful work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LorveLix
{
	internal class WeightView : UserControl
	{
		/// <summary>
		/// One parsed event line: the file's day plus the line's time of day, type code, raw value,
		/// product text, and Deox, which is set only for metal codes whose sixth field is "D".
		/// </summary>
		private class Ev
		{
			public DateTime T;

			public int Type;

			public int Value;

			public string Product;

			public bool Deox;
		}

		/// <summary>
		/// Running counts and weight statistics for one product, or for the all-products row when
		/// All is true.
		/// </summary>
		private class Sum
		{
			public string Product;

			public bool All;

			public int Total;

			public int Ok;

			public int Under;

			public int Over;

			public int Etc;

			public int Metal;

			public int Deox;

			public int N;

			public double S;

			public double S2;

			/// <summary>
			/// Start at opposite extremes so the first sample replaces both Min and Max.
			/// </summary>
			public double Min = double.MaxValue;

			public double Max = double.MinValue;

			/// <summary>
			/// Metal codes only raise Metal (and Deox) and return early, so they never enter Total
			/// or the weight statistics. Other codes count as Ok (≤2), Under (3), Over (4) or Etc.
			/// Only codes up to 4 feed the gram sums, so code 5 counts in Total and Etc but not in
			/// the mean. For example, Value 25340 adds 25.34 g.
			/// </summary>
			public void Add(Ev e)
			{
				if (IsMetal(e.Type))
				{
					Metal++;
					if (e.Deox)
					{
						Deox++;
					}
					return;
				}
				Total++;
				if (e.Type <= 2)
				{
					Ok++;
				}
				else if (e.Type == 3)
				{
					Under++;
				}
				else if (e.Type == 4)
				{
					Over++;
				}
				else
				{
					Etc++;
				}
				if (e.Type <= 4)
				{
					double grams = e.Value / 1000.0;
					N++;
					S += grams;
					S2 += grams * grams;
					if (grams < Min)
					{
						Min = grams;
					}
					if (grams > Max)
					{
						Max = grams;
					}
				}
			}

			public double Mean
			{
				get
				{
					if (N <= 0)
					{
						return 0.0;
					}
					return S / N;
				}
			}

			/// <summary>
			/// Population standard deviation from the running sums. For samples 10 and 12 g: S=22,
			/// S2=244, N=2, mean 11, so 244/2−121 = 1 and Sd is 1. Rounding can make the difference
			/// slightly negative, which Math.Max clamps to zero.
			/// </summary>
			public double Sd
			{
				get
				{
					double mean = Mean;
					if (N <= 0)
					{
						return 0.0;
					}
					return Math.Sqrt(Math.Max(0.0, S2 / N - mean * mean));
				}
			}
		}

		private const int Edge = 24;

		private const int Gap = 12;

		/// <summary>
		/// Index of the metal column in the summary grid; FillSums renames and resizes it.
		/// </summary>
		private const int MetalColumn = 7;

		/// <summary>
		/// The summary column that PaintRatio draws as a stacked bar; it holds no text and is left
		/// out of the CSV.
		/// </summary>
		private const int RatioColumn = 1;

		private Label labelUnit;

		private Label labelTilde;

		private ComboBox comboUnit;

		private DateTimePicker dateFrom;

		private DateTimePicker dateTo;

		private Button buttonDay;

		private Button buttonToday;

		private Button button7;

		private Button button30;

		private Button buttonQuery;

		private Button buttonCsv;

		private InfoText textCount;

		private InfoText textProduct;

		private InfoText textRange;

		private KpiStrip kpi;

		private Theme.CardPanel cardSum;

		private Theme.CardPanel cardDetail;

		private Theme.CardPanel cardHist;

		private Theme.CardPanel cardTrend;

		private DataGridView gridSum;

		private DataGridView gridDetail;

		private HistogramPanel hist;

		private TrendPanel trend;

		/// <summary>
		/// True while the code itself changes the unit list, dates or grid selection, so the change
		/// handlers ignore those changes.
		/// </summary>
		private bool busy;

		/// <summary>
		/// Set by the first Open; the unit handler, Relang and Tick do nothing until then.
		/// </summary>
		private bool loaded;

		/// <summary>
		/// All events for the current unit and range; view is the subset shown in the detail grid,
		/// and sums lists the summary rows in grid row order, so a grid row index indexes sums
		/// directly.
		/// </summary>
		private List<Ev> events = new List<Ev>();

		private List<Ev> view = new List<Ev>();

		private List<Sum> sums = new List<Sum>();

		/// <summary>
		/// The NetSync.EventChanges value the last Query saw; Tick re-queries when the current
		/// value differs.
		/// </summary>
		private int seenEvents = -1;

		/// <summary>
		/// Time of the last automatic query, used to allow at most one every 5 seconds.
		/// </summary>
		private DateTime lastAuto = DateTime.MinValue;

		/// <summary>
		/// Once the user has picked dates, switching units keeps that range instead of jumping to
		/// the unit's latest file day.
		/// </summary>
		private bool datesTouched;

		public WeightView()
		{
			// Custom double-buffered painting; OnPaint draws the card shadows behind the child
			// cards.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
			BackColor = Theme.Ground;
			ForeColor = Theme.Text;
			Font = Theme.BodyFont;
			AutoScaleMode = AutoScaleMode.None;
		}

		private static bool IsWeight(int t)
		{
			if (t >= 0)
			{
				return t <= 5;
			}
			return false;
		}

		/// <summary>
		/// Metal codes are 14 and 26 through 28.
		/// </summary>
		private static bool IsMetal(int t)
		{
			if (t != 14)
			{
				if (t >= 26)
				{
					return t <= 28;
				}
				return false;
			}
			return true;
		}

		private static string T(string k)
		{
			return Lang.T(k);
		}

		/// <summary>
		/// Picks the metal caption from the Deox mix. With no Deox (or a null Sum) it is the first
		/// caption. With some Deox but fewer than Metal, both captions are joined. When every metal
		/// event is Deox, only the second caption is used.
		/// </summary>
		private static string MetalCaption(Sum s)
		{
			if (s == null || s.Deox == 0)
			{
				return T("금속 검출");
			}
			if (s.Deox < s.Metal)
			{
				return T("금속 검출") + " / " + T("탈산소제 누락");
			}
			return T("탈산소제 누락");
		}

		private Button Btn(string text, int w)
		{
			Button button = new Button();
			button.Text = text;
			button.Size = new Size(w, 32);
			Controls.Add(button);
			return button;
		}

		/// <summary>
		/// Creates a card with a title label and a right-aligned InfoText over the right half of
		/// the header. PutCard uses the same geometry when it repositions the card.
		/// </summary>
		private Theme.CardPanel Card(string title, int x, int y, int w, int h, out InfoText side)
		{
			Theme.CardPanel cardPanel = new Theme.CardPanel();
			cardPanel.Location = new Point(x, y);
			cardPanel.Size = new Size(w, h);
			cardPanel.HeaderHeight = 40;
			Label label = new Label();
			label.Text = title;
			label.Tag = "cardtitle";
			label.AutoSize = true;
			label.Location = new Point(14, 9);
			cardPanel.Controls.Add(label);
			side = new InfoText();
			side.Align = ContentAlignment.MiddleRight;
			side.Location = new Point(w / 2, 8);
			side.Size = new Size(w - w / 2 - 14, 24);
			cardPanel.Controls.Add(side);
			Controls.Add(cardPanel);
			return cardPanel;
		}

		/// <summary>
		/// Columns are named c0, c1, … in order; the grid fills the card below the header with a
		/// 1-pixel inset.
		/// </summary>
		private DataGridView Grid(Theme.CardPanel card, params string[] columns)
		{
			DataGridView dataGridView = new DataGridView();
			foreach (string header in columns)
			{
				dataGridView.Columns.Add("c" + dataGridView.Columns.Count, header);
			}
			Viz.StyleGrid(dataGridView);
			dataGridView.Location = new Point(1, card.HeaderHeight + 1);
			dataGridView.Size = new Size(card.Width - 2, card.Height - card.HeaderHeight - 3);
			Viz.DoubleBuffer(dataGridView);
			card.Controls.Add(dataGridView);
			return dataGridView;
		}

		/// <summary>
		/// Creates every control once, using the current size for a provisional layout that Arrange
		/// recomputes at the end. It must run before Open, Tick, Reflow or Arrange can do anything.
		/// </summary>
		public void Build()
		{
			int width = Width;
			int height = Height;
			labelUnit = new Label();
			labelUnit.Text = "기기번호";
			labelUnit.AutoSize = true;
			Controls.Add(labelUnit);
			comboUnit = new ComboBox();
			comboUnit.DropDownStyle = ComboBoxStyle.DropDownList;
			comboUnit.Size = new Size(70, 28);
			Controls.Add(comboUnit);
			dateFrom = new DateTimePicker();
			dateFrom.Format = DateTimePickerFormat.Custom;
			dateFrom.CustomFormat = "yyyy-MM-dd";
			dateFrom.Size = new Size(130, 27);
			Controls.Add(dateFrom);
			labelTilde = new Label();
			labelTilde.Text = "~";
			labelTilde.AutoSize = true;
			Controls.Add(labelTilde);
			dateTo = new DateTimePicker();
			dateTo.Format = DateTimePickerFormat.Custom;
			dateTo.CustomFormat = "yyyy-MM-dd";
			dateTo.Size = new Size(130, 27);
			Controls.Add(dateTo);
			buttonDay = Btn("하루", 80);
			button7 = Btn("최근 7일", 100);
			button30 = Btn("최근 30일", 100);
			buttonToday = Btn("오늘", 80);
			buttonQuery = Btn("조회", 100);
			buttonCsv = Btn("CSV 저장", 120);
			textCount = new InfoText();
			textCount.BackColor = Theme.Ground;
			textCount.Align = ContentAlignment.MiddleRight;
			textCount.Size = new Size(260, 28);
			Controls.Add(textCount);
			// A unit change jumps to that unit's latest file day unless the user chose dates, then
			// re-queries. This is skipped while FillUnits refills the list under busy.
			comboUnit.SelectedIndexChanged += delegate
			{
				if (!busy && loaded)
				{
					if (!datesTouched)
					{
						GoLatest();
					}
					Query();
				}
			};
			// Dates set by the code are set under busy, so only user edits mark the range as
			// touched.
			dateFrom.ValueChanged += delegate
			{
				if (!busy)
				{
					datesTouched = true;
				}
			};
			dateTo.ValueChanged += delegate
			{
				if (!busy)
				{
					datesTouched = true;
				}
			};
			// SetRange counts days back from dateTo: 0 gives a single day and 6 gives seven days
			// including dateTo.
			buttonDay.Click += delegate
			{
				SetRange(0);
			};
			buttonToday.Click += delegate
			{
				GoToday();
			};
			button7.Click += delegate
			{
				SetRange(6);
			};
			button30.Click += delegate
			{
				SetRange(29);
			};
			buttonQuery.Click += delegate
			{
				Query();
			};
			buttonCsv.Click += delegate
			{
				SaveCsv();
			};
			kpi = new KpiStrip();
			kpi.Location = new Point(23, 58);
			kpi.Size = new Size(width - 48 + 2, 78);
			Controls.Add(kpi);
			int top = 148;
			int bottom = height - 16;
			int leftWidth = 900;
			int rightX = Edge + leftWidth + Gap;
			int rightWidth = width - Edge - rightX;
			int upperHeight = 236;
			int lowerTop = top + upperHeight + Gap;
			cardSum = Card("제품별 집계", Edge, top, leftWidth, upperHeight, out textRange);
			gridSum = Grid(cardSum, "제품", "판정 비율", "전체", "정상", "미달", "초과", "기타", "금속 검출", "평균(g)", "최소(g)", "최대(g)", "표준편차(g)");
			// Relative widths of the 12 summary columns, matched by index.
			int[] weights = new int[12]
			{
				170, 126, 60, 96, 66, 62, 60, 92, 80, 80,
				80, 104
			};
			for (int i = 0; i < weights.Length; i++)
			{
				gridSum.Columns[i].FillWeight = weights[i];
			}
			gridSum.CellPainting += PaintRatio;
			gridSum.SelectionChanged += delegate
			{
				if (!busy)
				{
					ApplySelection();
				}
			};
			cardDetail = Card("판정 목록", Edge, lowerTop, leftWidth, bottom - lowerTop, out var side);
			side.Visible = false;
			gridDetail = Grid(cardDetail, "날짜", "시각", "제품", "판정", "값");
			gridDetail.Columns[2].FillWeight = 200f;
			// Rows are not stored in virtual mode; DetailValue reads from view on demand, so
			// RowCount must follow every change of view.
			gridDetail.VirtualMode = true;
			gridDetail.CellValueNeeded += DetailValue;
			gridDetail.CellFormatting += DetailFormat;
			cardHist = Card("중량 분포", rightX, top, rightWidth, upperHeight, out textProduct);
			hist = new HistogramPanel();
			hist.Location = new Point(6, 46);
			hist.Size = new Size(rightWidth - 12, upperHeight - 52);
			cardHist.Controls.Add(hist);
			cardTrend = Card("중량 추이", rightX, lowerTop, rightWidth, bottom - lowerTop, out side);
			side.Visible = false;
			trend = new TrendPanel();
			trend.Location = new Point(6, 46);
			trend.Size = new Size(rightWidth - 12, cardTrend.Height - 52);
			cardTrend.Controls.Add(trend);
			ShowKpi(null);
			Arrange();
		}

		/// <summary>
		/// Proportional layout with the size clamped to at least 1200×600. The left column takes
		/// 900/1440 of the width left after margins and gap, and the upper row takes 236/537 of the
		/// usable height but at least 200. For width 1500: (1500−48−12)·900/1440 = 900, rightX =
		/// 24+900+12 = 936, and the right width is 1500−24−936 = 540.
		/// </summary>
		private void Arrange()
		{
			// A resize can arrive before Build has created the controls.
			if (kpi == null || cardTrend == null || trend == null)
			{
				return;
			}
			int width = Math.Max(Width, 1200);
			int height = Math.Max(Height, 600);
			kpi.SetBounds(23, 58, width - 48 + 2, 78);
			int top = 148;
			int bottom = height - 16;
			int leftWidth = (width - 48 - Gap) * 900 / 1440;
			int rightX = Edge + leftWidth + Gap;
			int rightWidth = width - Edge - rightX;
			int upperHeight = Math.Max(200, (bottom - top - Gap) * 236 / 537);
			int y = top + upperHeight + Gap;
			PutCard(cardSum, gridSum, textRange, Edge, top, leftWidth, upperHeight);
			PutCard(cardDetail, gridDetail, null, Edge, y, leftWidth, bottom - y);
			PutCard(cardHist, null, textProduct, rightX, top, rightWidth, upperHeight);
			hist.SetBounds(6, 46, rightWidth - 12, upperHeight - 52);
			PutCard(cardTrend, null, null, rightX, y, rightWidth, bottom - y);
			trend.SetBounds(6, 46, rightWidth - 12, cardTrend.Height - 52);
			Reflow();
			Invalidate(invalidateChildren: true);
		}

		/// <summary>
		/// Keeps the side text in the right half of the header and fits the grid below it; a null
		/// part is skipped.
		/// </summary>
		private static void PutCard(Theme.CardPanel c, DataGridView g, InfoText side, int x, int y, int w, int h)
		{
			c.SetBounds(x, y, w, h);
			if (side != null)
			{
				side.SetBounds(w / 2, 8, w - w / 2 - 14, 24);
			}
			if (g != null)
			{
				g.SetBounds(1, c.HeaderHeight + 1, w - 2, h - c.HeaderHeight - 3);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			Arrange();
		}

		public void AfterTheme()
		{
			buttonQuery.BackColor = Theme.Accent;
			buttonQuery.ForeColor = Color.White;
			buttonQuery.FlatAppearance.BorderSize = 0;
			buttonQuery.FlatAppearance.MouseOverBackColor = Color.FromArgb(32, 158, 216);
			buttonQuery.FlatAppearance.MouseDownBackColor = Theme.AccentDark;
		}

		/// <summary>
		/// Lays out the toolbar left to right, measuring label and button text so translated
		/// captions fit. Each button is at least 72 px wide, with wider gaps after button30 and
		/// buttonToday to group them. The count text takes the remaining width and is hidden when
		/// 60 px or less remain.
		/// </summary>
		public void Reflow()
		{
			if (labelUnit == null)
			{
				return;
			}
			int top = 14;
			int x = Edge;
			labelUnit.Location = new Point(x, top + 6);
			x += labelUnit.PreferredWidth + 8;
			comboUnit.Location = new Point(x, top + 2);
			x += comboUnit.Width + 20;
			dateFrom.Location = new Point(x, top + 2);
			x += dateFrom.Width + 6;
			labelTilde.Location = new Point(x, top + 6);
			x += labelTilde.PreferredWidth + 6;
			dateTo.Location = new Point(x, top + 2);
			x += dateTo.Width + 14;
			Button[] buttons = new Button[6] { buttonDay, button7, button30, buttonToday, buttonQuery, buttonCsv };
			foreach (Button button in buttons)
			{
				int buttonWidth = Math.Max(72, TextRenderer.MeasureText(button.Text, button.Font).Width + 26);
				button.Size = new Size(buttonWidth, 32);
				button.Location = new Point(x, top);
				x += buttonWidth + ((button == button30 || button == buttonToday) ? 20 : 8);
			}
			int room = Width - Edge - x - 8;
			textCount.Visible = room > 60;
			textCount.SetBounds(x + 8, top + 2, Math.Max(0, room), 28);
		}

		/// <summary>
		/// Rebuilds the summary so the total row text and the metal header pass through T again,
		/// keeping the selected product.
		/// </summary>
		public void Relang()
		{
			Reflow();
			if (loaded)
			{
				FillSums(SelectedKey());
			}
			Invalidate(invalidateChildren: true);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			foreach (Control control in Controls)
			{
				if (control is Theme.CardPanel && control.Visible)
				{
					Viz.Card(e.Graphics, control.Bounds, shadow: true);
				}
			}
		}

		/// <summary>
		/// Refreshes the unit list. On the first open it moves the range to the latest day, and it
		/// always re-queries.
		/// </summary>
		public void Open()
		{
			FillUnits();
			if (!loaded)
			{
				loaded = true;
				GoLatest();
			}
			Query();
		}

		/// <summary>
		/// Periodic refresh. If the unit list was empty and machines now exist, it fills the list,
		/// moves to the latest day and queries. Otherwise it re-queries when the event counter has
		/// changed, but only when the range ends today or later, spans at most one day, and 5
		/// seconds have passed.
		/// </summary>
		public void Tick()
		{
			if (!Visible || !loaded)
			{
				return;
			}
			if (comboUnit.Items.Count == 0 && NetSync.Machines().Count > 0)
			{
				FillUnits();
				GoLatest();
				Query();
			}
			else if (NetSync.EventChanges != seenEvents)
			{
				if (!(dateTo.Value.Date < DateTime.Today) && !((dateTo.Value.Date - dateFrom.Value.Date).TotalDays > 1.0) && !((DateTime.Now - lastAuto).TotalSeconds < 5.0))
				{
					lastAuto = DateTime.Now;
					Query();
				}
			}
		}

		/// <summary>
		/// Builds the unit list from the subfolder names under the root folder plus each machine's
		/// Unit, sorted ordinally; duplicates merge as dictionary keys. A folder read error is
		/// ignored so machine units still appear. The earlier text is reselected, or index 0 when
		/// it is gone, because IndexOf returns −1 and Max makes it 0.
		/// </summary>
		private void FillUnits()
		{
			busy = true;
			try
			{
				string previous = comboUnit.Text;
				SortedDictionary<string, bool> units = new SortedDictionary<string, bool>(StringComparer.Ordinal);
				try
				{
					if (Directory.Exists("C:\\Ralrovan\\Combi"))
					{
						string[] directories = Directory.GetDirectories("C:\\Ralrovan\\Combi");
						foreach (string path in directories)
						{
							units[Path.GetFileName(path)] = true;
						}
					}
				}
				catch (Exception)
				{
				}
				foreach (NetSync.Machine machine in NetSync.Machines())
				{
					units[machine.Unit] = true;
				}
				comboUnit.Items.Clear();
				foreach (string unit in units.Keys)
				{
					comboUnit.Items.Add(unit);
				}
				if (comboUnit.Items.Count > 0)
				{
					comboUnit.SelectedIndex = Math.Max(0, comboUnit.Items.IndexOf(previous));
				}
			}
			finally
			{
				busy = false;
			}
		}

		private string EventsDir(string unit)
		{
			return Path.Combine(Path.Combine("C:\\Ralrovan\\Combi", unit), "events");
		}

		/// <summary>
		/// Sets both dates to the newest file named yyyy-MM-dd that is not after today. Files dated
		/// in the future are skipped, and with no usable file or an unreadable folder both dates
		/// become today.
		/// </summary>
		private void GoLatest()
		{
			string unit = comboUnit.Text;
			if (unit == "")
			{
				return;
			}
			DateTime latest = DateTime.MinValue;
			try
			{
				string dir = EventsDir(unit);
				if (Directory.Exists(dir))
				{
					string[] files = Directory.GetFiles(dir, "*.csv");
					foreach (string file in files)
					{
						DateTime day;
						if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) && day > latest && day <= DateTime.Today)
						{
							latest = day;
						}
					}
				}
			}
			catch (Exception)
			{
			}
			if (latest == DateTime.MinValue)
			{
				latest = DateTime.Today;
			}
			busy = true;
			try
			{
				dateFrom.Value = latest;
				dateTo.Value = latest;
			}
			finally
			{
				busy = false;
			}
		}

		private void SetRange(int daysBack)
		{
			busy = true;
			try
			{
				dateFrom.Value = dateTo.Value.Date.AddDays(-daysBack);
			}
			finally
			{
				busy = false;
			}
			datesTouched = true;
			Query();
		}

		/// <summary>
		/// Keeps the current span but moves it to end today; a 6-day span from the 3rd to the 9th
		/// becomes today−6 through today.
		/// </summary>
		private void GoToday()
		{
			int spanDays = Math.Max(0, (int)(dateTo.Value.Date - dateFrom.Value.Date).TotalDays);
			busy = true;
			try
			{
				dateTo.Value = DateTime.Today;
				dateFrom.Value = DateTime.Today.AddDays(-spanDays);
			}
			finally
			{
				busy = false;
			}
			datesTouched = true;
			Query();
		}

		/// <summary>
		/// Returns the product of the current summary row, or null for no row or for the total row.
		/// </summary>
		private string SelectedKey()
		{
			if (gridSum.CurrentCell == null)
			{
				return null;
			}
			int rowIndex = gridSum.CurrentCell.RowIndex;
			if (rowIndex < 0 || rowIndex >= sums.Count || sums[rowIndex].All)
			{
				return null;
			}
			return sums[rowIndex].Product;
		}

		private void Query()
		{
			string key = (loaded && sums.Count > 0) ? SelectedKey() : null;
			bool totalSelected = sums.Count > 0 && gridSum.CurrentCell != null && gridSum.CurrentCell.RowIndex < sums.Count && sums[gridSum.CurrentCell.RowIndex].All;
			seenEvents = NetSync.EventChanges;
			List<Ev> parsed = new List<Ev>();
			string unit = comboUnit.Text;
			DateTime start = dateFrom.Value.Date;
			DateTime end = dateTo.Value.Date;
			if (unit != "" && start <= end && (end - start).TotalDays <= 366.0)
			{
				string dir = EventsDir(unit);
				for (DateTime day = start; day <= end; day = day.AddDays(1.0))
				{
					string file = Path.Combine(dir, day.ToString("yyyy-MM-dd") + ".csv");
					if (!File.Exists(file))
					{
						continue;
					}
					// Shared read-write access lets the reader open a file another writer still
					// holds. An exception ends only that file, and lines already added stay in the
					// list.
					try
					{
						using FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
						string line;
						while ((line = streamReader.ReadLine()) != null)
						{
							string[] fields = line.Split(';');
							int type;
							int value;
							TimeSpan time;
							// The expected line is time;type;value;part;part with an optional
							// sixth field. Short or unparsable lines and other type codes are
							// skipped.
							if (fields.Length >= 5 && int.TryParse(fields[1], out type) && int.TryParse(fields[2], out value) && TimeSpan.TryParse(fields[0], out time) && (IsWeight(type) || IsMetal(type)))
							{
								parsed.Add(new Ev
								{
									T = day + time,
									Type = type,
									Value = value,
									Product = (fields[3] + " " + fields[4]).Trim(),
									Deox = (fields.Length > 5 && fields[5] == "D" && IsMetal(type))
								});
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}
			events = parsed;
			textRange.Value = ((start == end) ? start.ToString("yyyy-MM-dd") : (start.ToString("yyyy-MM-dd") + " ~ " + end.ToString("yyyy-MM-dd")));
			textCount.Value = ((parsed.Count == 0) ? T("기록이 없습니다") : "");
			FillSums(totalSelected ? "\u0001" : key);
		}

		/// <summary>
		/// Groups events by exact product text in first-seen order. The total row is appended only
		/// when there are at least two products. The metal column's caption and fill weight follow
		/// the total's Deox mix: 92 with none, 132 when every metal event is Deox, and 225 when
		/// mixed.
		/// </summary>
		private void FillSums(string select)
		{
			Dictionary<string, Sum> byProduct = new Dictionary<string, Sum>();
			List<Sum> rows = new List<Sum>();
			Sum total = new Sum();
			total.Product = T("합계");
			total.All = true;
			foreach (Ev ev in events)
			{
				if (!byProduct.TryGetValue(ev.Product, out var sum))
				{
					sum = new Sum();
					sum.Product = ev.Product;
					byProduct[ev.Product] = sum;
					rows.Add(sum);
				}
				sum.Add(ev);
				total.Add(ev);
			}
			if (rows.Count > 1)
			{
				rows.Add(total);
			}
			sums = rows;
			string caption = MetalCaption(total);
			if (gridSum.Columns[MetalColumn].HeaderText != caption)
			{
				gridSum.Columns[MetalColumn].HeaderText = caption;
			}
			float fillWeight = ((total.Deox == 0) ? 92 : ((total.Deox < total.Metal) ? 225 : 132));
			if (gridSum.Columns[MetalColumn].FillWeight != fillWeight)
			{
				gridSum.Columns[MetalColumn].FillWeight = fillWeight;
			}
			// Rows are rebuilt under busy so SelectionChanged does not call ApplySelection
			// mid-rebuild; ApplySelection runs once at the end instead.
			busy = true;
			try
			{
				gridSum.Rows.Clear();
				foreach (Sum row in rows)
				{
					gridSum.Rows.Add(SumRow(row, forGrid: true));
				}
				// Falls back to row 0 when the requested product or total row no longer exists.
				int selected = 0;
				for (int i = 0; i < rows.Count; i++)
				{
					if (select == "\u0001" && rows[i].All)
					{
						selected = i;
						break;
					}
					if (select != null && !rows[i].All && rows[i].Product == select)
					{
						selected = i;
						break;
					}
				}
				if (rows.Count > 0)
				{
					try
					{
						gridSum.ClearSelection();
						gridSum.CurrentCell = gridSum.Rows[selected].Cells[0];
						gridSum.Rows[selected].Selected = true;
					}
					catch (Exception)
					{
					}
				}
			}
			finally
			{
				busy = false;
			}
			ApplySelection();
		}

		/// <summary>
		/// The detail shows every event when there is no row, the total row is selected, or there
		/// are fewer than two summary rows; otherwise it shows only the matching product.
		/// </summary>
		private void ApplySelection()
		{
			Sum sum = null;
			if (gridSum.CurrentCell != null && gridSum.CurrentCell.RowIndex >= 0 && gridSum.CurrentCell.RowIndex < sums.Count)
			{
				sum = sums[gridSum.CurrentCell.RowIndex];
			}
			List<Ev> shown = ((sum == null || sum.All || sums.Count <= 1) ? events : new List<Ev>());
			if (shown != events)
			{
				foreach (Ev ev in events)
				{
					if (ev.Product == sum.Product)
					{
						shown.Add(ev);
					}
				}
			}
			view = shown;
			// Resetting to 0 first makes the virtual grid drop cached rows even when the count is
			// unchanged; it then scrolls to the last row.
			gridDetail.RowCount = 0;
			gridDetail.RowCount = shown.Count;
			if (shown.Count > 0)
			{
				try
				{
					gridDetail.FirstDisplayedScrollingRowIndex = shown.Count - 1;
				}
				catch (Exception)
				{
				}
			}
			// Only weight codes 0–4 reach the charts, with level 0 for normal, 1 for under and 2
			// for over. The first and last of their times are passed as start and end text.
			List<double> gramList = new List<double>();
			List<byte> levelList = new List<byte>();
			DateTime first = DateTime.MinValue;
			DateTime last = DateTime.MinValue;
			foreach (Ev ev in shown)
			{
				if (ev.Type <= 4 && ev.Type >= 0)
				{
					gramList.Add(ev.Value / 1000.0);
					levelList.Add((byte)((ev.Type == 3) ? 1 : ((ev.Type == 4) ? 2 : 0)));
					if (first == DateTime.MinValue)
					{
						first = ev.T;
					}
					last = ev.T;
				}
			}
			double[] grams = gramList.ToArray();
			byte[] levels = levelList.ToArray();
			hist.SetData(grams, levels);
			trend.SetData(grams, levels, (grams.Length == 0) ? "" : first.ToString("MM-dd HH:mm"), (grams.Length == 0) ? "" : last.ToString("MM-dd HH:mm"));
			textProduct.Value = ((sum == null) ? "" : sum.Product);
			ShowKpi(sum);
		}

		/// <summary>
		/// One decimal place in invariant culture, empty when the total is zero; 3 of 8 gives "37.5
		/// %".
		/// </summary>
		private static string Pct(int part, int total)
		{
			if (total <= 0)
			{
				return "";
			}
			return (part * 100.0 / total).ToString("0.0", CultureInfo.InvariantCulture) + " %";
		}

		/// <summary>
		/// A null Sum becomes an empty one, so the counts show zero and the mean shows "-".
		/// </summary>
		private void ShowKpi(Sum s)
		{
			if (s == null)
			{
				s = new Sum();
			}
			bool hasData = s.N > 0;
			KpiStrip.Item meanItem = new KpiStrip.Item("평균 중량", hasData ? (Viz.G2(s.Mean) + " g") : "-", hasData ? ("σ " + Viz.G2(s.Sd) + "   " + Viz.G1(s.Min) + " ~ " + Viz.G1(s.Max)) : "", Theme.Accent)
			{
				Weight = 19
			};
			kpi.Set(new KpiStrip.Item("전체", Viz.N0(s.Total), "", Theme.Text), new KpiStrip.Item("정상", Viz.N0(s.Ok), Pct(s.Ok, s.Total), Viz.Ok), new KpiStrip.Item("미달", Viz.N0(s.Under), Pct(s.Under, s.Total), Viz.Under), new KpiStrip.Item("초과", Viz.N0(s.Over), Pct(s.Over, s.Total), Viz.Over), new KpiStrip.Item("기타", Viz.N0(s.Etc), "", Viz.Etc), new KpiStrip.Item(MetalCaption(s), Viz.N0(s.Metal), "", Viz.Metal), meanItem);
		}

		/// <summary>
		/// The forGrid row carries a blank placeholder at the ratio column. Without it the cells
		/// line up with CSV headers that skip RatioColumn.
		/// </summary>
		private static object[] SumRow(Sum s, bool forGrid)
		{
			bool hasData = s.N > 0;
			List<object> cells = new List<object>();
			cells.Add(s.Product);
			if (forGrid)
			{
				cells.Add("");
			}
			cells.Add(s.Total);
			cells.Add(s.Ok);
			cells.Add(s.Under);
			cells.Add(s.Over);
			cells.Add(s.Etc);
			cells.Add(s.Metal);
			cells.Add(hasData ? Viz.G1(s.Mean) : "");
			cells.Add(hasData ? Viz.G1(s.Min) : "");
			cells.Add(hasData ? Viz.G1(s.Max) : "");
			cells.Add(hasData ? Viz.G2(s.Sd) : "");
			return cells.ToArray();
		}

		/// <summary>
		/// Paints the background, border and selection, then a 10-px stacked bar of Ok, Under, Over
		/// and Etc centred vertically. Handled skips the default text painting.
		/// </summary>
		private void PaintRatio(object sender, DataGridViewCellPaintingEventArgs e)
		{
			if (e.ColumnIndex == RatioColumn && e.RowIndex >= 0 && e.RowIndex < sums.Count)
			{
				e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
				Sum sum = sums[e.RowIndex];
				Rectangle rc = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y + (e.CellBounds.Height - 10) / 2, e.CellBounds.Width - 17, 10);
				Viz.StackBar(e.Graphics, rc, new int[4] { sum.Ok, sum.Under, sum.Over, sum.Etc }, new Color[4] { Viz.Ok, Viz.Under, Viz.Over, Viz.Etc });
				e.Handled = true;
			}
		}

		/// <summary>
		/// Metal codes are checked first, then 3, 4 and 5; every other code, including 0–2, reads
		/// as normal.
		/// </summary>
		private static string Judge(Ev e)
		{
			int type = e.Type;
			if (IsMetal(type))
			{
				return T(e.Deox ? "탈산소제 누락" : "금속 검출");
			}
			switch (type)
			{
			case 3:
				return T("미달");
			case 4:
				return T("초과");
			case 5:
				return T("기타");
			default:
				return T("정상");
			}
		}

		private static Color JudgeColor(int type)
		{
			if (IsMetal(type))
			{
				return Viz.Metal;
			}
			switch (type)
			{
			case 3:
				return Viz.Under;
			case 4:
				return Viz.Over;
			case 5:
				return Viz.Etc;
			default:
				return Viz.Ok;
			}
		}

		/// <summary>
		/// Metal values show raw in mV; weights show as grams with two decimals, so 25340 becomes
		/// "25.34 g".
		/// </summary>
		private static string ValueText(Ev e)
		{
			if (IsMetal(e.Type))
			{
				return e.Value.ToString(CultureInfo.InvariantCulture) + " mV";
			}
			return (e.Value / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " g";
		}

		/// <summary>
		/// Supplies detail cells from view by row index; rows outside view are left empty.
		/// </summary>
		private void DetailValue(object sender, DataGridViewCellValueEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= view.Count)
			{
				return;
			}
			Ev ev = view[e.RowIndex];
			switch (e.ColumnIndex)
			{
			case 0:
				e.Value = ev.T.ToString("yyyy-MM-dd");
				break;
			case 1:
				e.Value = ev.T.ToString("HH:mm:ss");
				break;
			case 2:
				e.Value = ev.Product;
				break;
			case 3:
				e.Value = Judge(ev);
				break;
			case 4:
				e.Value = ValueText(ev);
				break;
			}
		}

		/// <summary>
		/// Colours the judgement column by type, in both normal and selected states.
		/// </summary>
		private void DetailFormat(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (e.ColumnIndex == 3 && e.RowIndex >= 0 && e.RowIndex < view.Count)
			{
				Color color = JudgeColor(view[e.RowIndex].Type);
				e.CellStyle.ForeColor = color;
				e.CellStyle.SelectionForeColor = color;
			}
		}

		/// <summary>
		/// Quotes a field only when it contains a comma, quote or newline, doubling inner quotes,
		/// so a"b becomes "a""b". A null becomes empty.
		/// </summary>
		private static string Csv(object v)
		{
			string field = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
			if (field.IndexOfAny(new char[3] { ',', '"', '\n' }) < 0)
			{
				return field;
			}
			return "\"" + field.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Writes UTF-8 with a BOM in two blocks separated by a blank line. The summary block has
		/// headers without the ratio column, followed by every sum row. The detail block has its
		/// headers followed by all loaded events, not only the filtered view. Write errors are
		/// shown in a message box.
		/// </summary>
		private void SaveCsv()
		{
			Form form = FindForm();
			string caption = ((form != null) ? form.Text : "");
			// An empty result shows the no-records message instead of opening the save dialog.
			if (events.Count == 0)
			{
				MessageBox.Show(form, T("기록이 없습니다"), caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			using SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "CSV|*.csv";
			saveFileDialog.FileName = "weight_" + comboUnit.Text + "_" + dateFrom.Value.ToString("yyyyMMdd") + "_" + dateTo.Value.ToString("yyyyMMdd") + ".csv";
			if (saveFileDialog.ShowDialog(form) != DialogResult.OK)
			{
				return;
			}
			try
			{
				using StreamWriter streamWriter = new StreamWriter(saveFileDialog.FileName, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
				List<string> headers = new List<string>();
				for (int i = 0; i < gridSum.Columns.Count; i++)
				{
					if (i != RatioColumn)
					{
						headers.Add(Csv(gridSum.Columns[i].HeaderText.Replace("\n", " ")));
					}
				}
				streamWriter.WriteLine(string.Join(",", headers.ToArray()));
				foreach (Sum sum in sums)
				{
					List<string> cells = new List<string>();
					foreach (object v in SumRow(sum, forGrid: false))
					{
						cells.Add(Csv(v));
					}
					streamWriter.WriteLine(string.Join(",", cells.ToArray()));
				}
				streamWriter.WriteLine();
				headers.Clear();
				foreach (DataGridViewColumn column in gridDetail.Columns)
				{
					headers.Add(Csv(column.HeaderText.Replace("\n", " ")));
				}
				streamWriter.WriteLine(string.Join(",", headers.ToArray()));
				foreach (Ev ev in events)
				{
					streamWriter.WriteLine(string.Join(",", new string[5]
					{
						ev.T.ToString("yyyy-MM-dd"),
						ev.T.ToString("HH:mm:ss"),
						Csv(ev.Product),
						Csv(Judge(ev)),
						Csv(ValueText(ev))
					}));
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(form, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}
	}
}
