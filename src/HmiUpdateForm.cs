/*
 * Runs the update tool for HMI devices found on the network and for the terminal app on each
 * machine, and also makes USB update disks and fresh SD cards. Blocking work (finding, probing,
 * fetching packages, installing, writing disks) runs on background threads, and each result is
 * handed back to the UI thread through Post, so the fields are read and written on the UI thread.
 * A 1.5 second timer polls terminal update jobs, the grid, removable drives and card readers, and
 * offers updates or new USB disks when it finds them. The busy flag lets only one of a network
 * install, a USB disk or an SD card run at a time. The prompting flag and DialogOpen keep a second
 * question from opening while one is showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LorveLix
{
    /// <summary>도구 ▸ HMI 업데이트.</summary>
    internal class HmiUpdateForm : Form
    {
        /// <summary>
        /// Used both as the key passed to Lang and, once translated in Relang, as the window title.
        /// </summary>
        public const string TitleKey = "HMI 업데이트";

        /// <summary>
        /// Windows disables an owner window while a modal dialog it owns is open. DialogOpen uses
        /// this to notice message boxes and dialogs that were opened without setting prompting.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr h);

        /// <summary>
        /// Checked before any automatic question (OfferNext, Tick, AskPassword) so prompts never
        /// stack. IsHandleCreated is tested first because reading Handle would otherwise create the
        /// window handle.
        /// </summary>
        private bool DialogOpen
        {
            get { return prompting || (IsHandleCreated && !IsWindowEnabled(Handle)); }
        }

        private InfoText textServer;
        private InfoText textUsbHint;
        private InfoText textSdHint;
        private Button buttonRefresh;
        private Button buttonAdd;
        private Button buttonFind;
        private Button buttonInstall;
        private Button buttonUsb;
        private Button buttonSd;
        private Button buttonSdFile;
        private Label titleNet;
        private Label titleUsb;
        private Label titleSd;
        private Label titleLog;
        private Label labelIp;
        private ComboBox comboCard;
        private TextBox textIp;
        private TextBox textLog;
        private DataGridView grid;
        private Theme.CardPanel cardGrid;
        private ComboBox comboDrive;
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Created and started in the constructor and disposed in FormClosed. It reports each
        /// sighting through its Seen callback from its own thread.
        /// </summary>
        private HmiUpdate.Finder finder;

        /// <summary>
        /// Latest package per HMI variant. The "raspi4" entry is the main one shown in the header
        /// and used for USB and SD cards. A variant is in at most one of packages and
        /// missingVariants, so FetchPackage asks the server about it once until the refresh button
        /// clears both.
        /// </summary>
        private readonly Dictionary<string, HmiUpdate.Package> packages = new Dictionary<string, HmiUpdate.Package>();
        private readonly List<string> missingVariants = new List<string>();
        /// <summary>
        /// Devices in the order they were found or typed in. That order is also their order in the
        /// grid.
        /// </summary>
        private readonly List<HmiUpdate.Device> devices = new List<HmiUpdate.Device>();
        /// <summary>
        /// Names of removable drives already known. The constructor fills it with the drives
        /// present at startup, so only drives plugged in later make Tick offer a USB disk.
        /// </summary>
        private readonly List<string> seenDrives = new List<string>();
        /// <summary>
        /// Parallel to the grid: rows[i] describes grid.Rows[i]. Selected depends on this.
        /// </summary>
        private List<Row> rows = new List<Row>();
        /// <summary>
        /// Shared by network install, USB disk and SD card, so starting any one of them blocks the
        /// other two.
        /// </summary>
        private bool busy;
        private bool prompting;   // 묻는 창이 열린 동안은 또 표시하지 않습니다.
        /// <summary>
        /// Lets the password prompt appear only once for the life of the form, even if the user
        /// cancels it.
        /// </summary>
        private bool passAsked;
        /// <summary>
        /// Set in FormClosed so that Post drops callbacks from workers that finish after the window
        /// is gone.
        /// </summary>
        private bool closed;
        private bool filling;     // 칸을 채우는 동안 선택 변경 처리를 막습니다.

        /// <summary>
        /// Per unit, text that overrides the computed progress cell of a terminal row while the APK
        /// is being prepared or after a failure. Removing the entry brings back the computed text.
        /// </summary>
        private readonly Dictionary<string, string> appNote = new Dictionary<string, string>();
        /// <summary>
        /// Units already asked about automatically or picked by hand, so OfferNext does not ask
        /// about them again.
        /// </summary>
        private readonly List<string> appAsked = new List<string>();
        /// <summary>
        /// Latest terminal app on the server. It is null until fetched and after a failed fetch,
        /// and then app rows show no update offer.
        /// </summary>
        private CombiApk.Info apkInfo;
        /// <summary>
        /// Stops FetchApk from starting a second request while one is running.
        /// </summary>
        private bool apkFetching;
        private string appUnit = "";   // 지금 업데이트 명령을 낸 단말기
        /// <summary>
        /// IP of the unit in appUnit, kept for log lines while WatchApp follows its job.
        /// </summary>
        private string appIp = "";
        /// <summary>
        /// Last progress stage written to the log for the watched job, so each stage is logged
        /// once.
        /// </summary>
        private string appProgress = "";
        private bool appPreparing;     // 서버에서 APK 를 받는 중

        /// <summary>
        /// These three describe only the main "raspi4" fetch and pick the header text in
        /// ShowServer.
        /// </summary>
        private bool fetching;
        private bool fetchFailed;
        private bool fromCache;

        /// <summary>
        /// Last removable drive list. comboDrive item i shows drives[i].
        /// </summary>
        private List<DriveInfo> drives = new List<DriveInfo>();

        /// <summary>
        /// Image the SD card section will write. It comes from FindSdImage or from a file the user
        /// picked.
        /// </summary>
        private HmiSdCard.Image sdImage;
        private bool sdChecking;
        private bool sdFromCache;
        /// <summary>
        /// Once a file is picked, later server lookups leave sdImage alone.
        /// </summary>
        private bool sdPicked;
        /// <summary>
        /// When not empty, replaces the SD hint text so progress is shown instead of image details.
        /// </summary>
        private string sdProgress = "";
        /// <summary>
        /// Last card list. comboCard item i shows cards[i].
        /// </summary>
        private List<HmiSdCard.Card> cards = new List<HmiSdCard.Card>();

        public HmiUpdateForm()
        {
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(900, 780);
            MinimumSize = new Size(820, 700);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            ShowIcon = false;
            ShowInTaskbar = false;
            MaximizeBox = false;

            Build();
            Theme.StyleTree(this);
            Viz.StyleGrid(grid);
            Relang();

            // Drives already plugged in when the tool opens are marked as seen before the first
            // tick, so they are listed but not offered.
            foreach (DriveInfo d in HmiUpdate.RemovableDrives())
                seenDrives.Add(d.Name);
            RefreshDrives();

            finder = new HmiUpdate.Finder();
            // Seen runs on the finder's thread, so each sighting is posted to the UI thread before
            // OnSeen touches devices or the grid.
            finder.Seen = (ip, unit, isStatus, run, comm) =>
                Post(new MethodInvoker(() => OnSeen(ip, unit, isStatus, run, comm)));
            finder.Start();
            // First network search, right after the finder starts.
            finder.Sweep();

            // These fetches post their results back through BeginInvoke. Starting them on Shown
            // means the window handle exists by the time those results arrive.
            Shown += (a, b) =>
            {
                FetchPackage("raspi4", true);
                FetchApk();
                FindSdImage();
            };

            RefreshCards();

            // Each tick (every 1.5 s) runs Tick on the UI thread.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1500;
            timer.Tick += (a, b) => Tick();
            timer.Start();

            // closed is set first so that any worker still running drops its result in Post. Then
            // the timer and finder are stopped.
            FormClosed += (a, b) =>
            {
                closed = true;
                timer.Stop();
                timer.Dispose();
                finder.Dispose();
            };
        }

        /// <summary>
        /// Short form of the translation lookup, used for every visible string.
        /// </summary>
        private static string T(string k) { return Lang.T(k); }

        /// <summary>
        /// Creates all controls at fixed starting positions for the 900 x 780 client area. The row
        /// under the grid and the button widths are set later by Reflow, because they depend on the
        /// translated text.
        /// </summary>
        private void Build()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int pad = 20;

            textServer = new InfoText();
            textServer.BackColor = Theme.Ground;
            textServer.Bold = true;
            textServer.FontSize = 10.5f;
            // Leaves 150 px on the right for the refresh button: 140 px wide plus a 10 px gap.
            textServer.SetBounds(pad, 14, w - pad * 2 - 150, 30);
            textServer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(textServer);

            buttonRefresh = new Button();
            buttonRefresh.Text = "다시 확인";
            buttonRefresh.SetBounds(w - pad - 140, 13, 140, 30);
            buttonRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonRefresh);
            buttonRefresh.Click += (a, b) =>
            {
                // Only this button empties the package cache. FetchPackage skips any variant
                // already known.
                packages.Clear();       // 버튼은 항상 서버에 새로 묻습니다. 받아 둔 파일이 남아 있으면 확인이 안 됩니다.
                missingVariants.Clear();
                FetchPackage("raspi4", true);
                // 이미 확인한 장비의 다른 기종 파일도 다시 받습니다.
                foreach (HmiUpdate.Device d in devices)
                    if (d.Probed && d.Variant != "raspi4") FetchPackage(d.Variant, false);
                // Dropping the old APK info hides stale app offers until FetchApk posts a new
                // answer.
                apkInfo = null;
                FetchApk();
            };

            titleNet = new Label();
            titleNet.Text = "네트워크로 업데이트";
            titleNet.Tag = "cardtitle";
            titleNet.AutoSize = true;
            titleNet.Location = new Point(pad, 58);
            Controls.Add(titleNet);

            grid = new DataGridView();
            string[] headers = { "종류", "주소", "기기번호", "지금 버전", "상태", "진행" };
            // Columns are named c0 to c5 from their position at the moment they are added.
            foreach (string s in headers) grid.Columns.Add("c" + grid.Columns.Count, s);
            // Relative fill weights that add up to 800, so the progress column gets 300 of 800
            // shares, about 37% of the width.
            int[] weights = { 130, 110, 70, 120, 70, 300 };
            for (int i = 0; i < weights.Length; i++) grid.Columns[i].FillWeight = weights[i];

            cardGrid = new Theme.CardPanel();
            cardGrid.Location = new Point(pad, 86);
            cardGrid.Size = new Size(w - pad * 2, 190);
            cardGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            grid.Location = new Point(2, 2);
            // The grid sits inset 2 px inside the card panel that draws its frame. With a 190 px
            // panel, the grid is 185 px tall.
            grid.Size = new Size(cardGrid.Width - 4, cardGrid.Height - 5);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            // 고른 줄에 따라 아래 영역의 배치가 바뀝니다.
            grid.SelectionChanged += (a, b) => { if (!filling) Reflow(); };
            // 빈 곳을 누르면 선택을 풉니다.
            grid.MouseDown += (s, e) =>
            {
                // A hit type of None means the click landed on empty grid space below the rows.
                // That clears the selection and brings the USB and SD sections back.
                if (grid.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None)
                {
                    grid.ClearSelection();
                    grid.CurrentCell = null;
                    Reflow();
                }
            };
            cardGrid.Controls.Add(grid);
            Controls.Add(cardGrid);

            labelIp = new Label();
            labelIp.Text = "주소 직접 넣기";
            labelIp.AutoSize = true;
            Controls.Add(labelIp);

            textIp = new TextBox();
            textIp.Size = new Size(150, 25);
            // Fifteen characters is the length of the longest dotted IPv4 address, such as
            // 255.255.255.255.
            textIp.MaxLength = 15;
            Controls.Add(textIp);
            textIp.KeyDown += (s, e) =>
            {
                // Enter adds the address. Suppressing the key stops it from reaching the
                // single-line box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddManual(); }
            };

            buttonAdd = new Button();
            buttonAdd.Text = "추가";
            Controls.Add(buttonAdd);
            buttonAdd.Click += (a, b) => AddManual();

            buttonFind = new Button();
            buttonFind.Text = "다시 찾기";
            buttonFind.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonFind);
            // Asks the finder to search again. Devices already listed stay in the list.
            buttonFind.Click += (a, b) => { finder.Sweep(); Log(T("HMI 를 찾는 중…")); };

            buttonInstall = new Button();
            buttonInstall.Text = "업데이트";
            buttonInstall.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonInstall);
            buttonInstall.Click += (a, b) => InstallSelected();

            // --- USB 업데이트 디스크 ---
            titleUsb = new Label();
            titleUsb.Text = "USB 업데이트 디스크 만들기";
            titleUsb.Tag = "cardtitle";
            titleUsb.AutoSize = true;
            titleUsb.Location = new Point(pad, 338);
            Controls.Add(titleUsb);

            comboDrive = new ComboBox();
            // A drop-down list, so the selected index always refers to an entry in drives.
            comboDrive.DropDownStyle = ComboBoxStyle.DropDownList;
            comboDrive.SetBounds(pad, 368, 300, 28);
            Controls.Add(comboDrive);

            buttonUsb = new Button();
            buttonUsb.Text = "만들기";
            Controls.Add(buttonUsb);
            buttonUsb.Click += (a, b) => MakeUsbSelected();

            textUsbHint = new InfoText();
            textUsbHint.BackColor = Theme.Ground;
            textUsbHint.ForeColor = Theme.Muted;
            textUsbHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(textUsbHint);

            // --- SD 카드 처음 만들기 ---
            titleSd = new Label();
            titleSd.Text = "SD 카드 처음 만들기 (빈 카드에 설치)";
            titleSd.Tag = "cardtitle";
            titleSd.AutoSize = true;
            titleSd.Location = new Point(pad, 414);
            Controls.Add(titleSd);

            comboCard = new ComboBox();
            comboCard.DropDownStyle = ComboBoxStyle.DropDownList;
            comboCard.SetBounds(pad, 444, 300, 28);
            Controls.Add(comboCard);

            buttonSd = new Button();
            buttonSd.Text = "만들기";
            Controls.Add(buttonSd);
            buttonSd.Click += (a, b) => MakeSd();

            buttonSdFile = new Button();
            buttonSdFile.Text = "이미지 파일…";
            Controls.Add(buttonSdFile);
            buttonSdFile.Click += (a, b) => PickSdFile();

            textSdHint = new InfoText();
            textSdHint.BackColor = Theme.Ground;
            textSdHint.ForeColor = Theme.Muted;
            textSdHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(textSdHint);

            // --- 진행 기록 ---
            titleLog = new Label();
            titleLog.Text = "진행 기록";
            titleLog.Tag = "cardtitle";
            titleLog.AutoSize = true;
            titleLog.Location = new Point(pad, 514);
            Controls.Add(titleLog);

            textLog = new TextBox();
            textLog.Multiline = true;
            textLog.ReadOnly = true;
            textLog.ScrollBars = ScrollBars.Vertical;
            textLog.BackColor = Theme.Panel;
            // The log fills the rest of the height with a 16 px bottom margin. Reflow later moves
            // it when the USB and SD sections are hidden.
            textLog.SetBounds(pad, 542, w - pad * 2, h - 542 - 16);
            textLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(textLog);
        }

        /// <summary>
        /// The card frame is drawn on the form around the grid panel's bounds, so each resize
        /// invalidates the form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (cardGrid != null) Viz.Card(e.Graphics, cardGrid.Bounds, true);
        }

        // --- 화면 배치 ---
        // 텍스트가 들어가는 버튼 폭을 글자 수에 맞춰 잡고 오른쪽에서 왼쪽으로 채웁니다.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // OnResize can run while the constructor sets ClientSize, before Build has created the
            // controls. The buttonFind check skips Reflow until then.
            if (buttonFind != null) Reflow();
            Invalidate();
        }

        /// <summary>
        /// Width is the measured text plus 30 px of padding, never less than min. For example, text
        /// measuring 50 px with min 70 gives max(70, 80) = 80.
        /// </summary>
        private static int Fit(Button b, int min)
        {
            return Math.Max(min, TextRenderer.MeasureText(b.Text, b.Font).Width + 30);
        }

        /// <summary>
        /// Places the row under the grid at y = 290: the manual IP entry runs left to right, and
        /// Install then Find run right to left. It also places the USB and SD rows and moves the
        /// log. With a 900 px width and Install at 110 px, Install starts at 900 - 20 - 110 = 770.
        /// A 100 px Find button then starts at 770 - 10 - 100 = 660.
        /// </summary>
        private void Reflow()
        {
            int pad = 20;
            int w = ClientSize.Width;
            int y = 290;

            labelIp.Location = new Point(pad, y + 7);
            int x = pad + labelIp.PreferredWidth + 8;
            textIp.Location = new Point(x, y + 3);
            x += textIp.Width + 8;
            buttonAdd.SetBounds(x, y, Fit(buttonAdd, 70), 30);

            int installW = Fit(buttonInstall, 110);
            int findW = Fit(buttonFind, 100);
            buttonInstall.SetBounds(w - pad - installW, y, installW, 30);
            buttonFind.SetBounds(buttonInstall.Left - 10 - findW, y, findW, 30);

            int usbW = Fit(buttonUsb, 90);
            buttonUsb.SetBounds(comboDrive.Right + 10, 367, usbW, 30);
            textUsbHint.SetBounds(buttonUsb.Right + 14, 368, Math.Max(40, w - pad - buttonUsb.Right - 14), 28);
            buttonSd.SetBounds(comboCard.Right + 10, 443, Fit(buttonSd, 90), 30);
            buttonSdFile.SetBounds(buttonSd.Right + 10, 443, Fit(buttonSdFile, 110), 30);
            textSdHint.SetBounds(pad, 478, w - pad * 2, 26);

            // 단말기 앱을 고른 동안은 USB · SD 카드 만들기를 감춥니다.
            bool piFocus = !SelectedIsApp();
            foreach (Control c in new Control[] { titleUsb, comboDrive, buttonUsb, textUsbHint,
                                                  titleSd, comboCard, buttonSd, buttonSdFile, textSdHint })
                if (c.Visible != piFocus) c.Visible = piFocus;

            // The log starts at 514 normally and at 338 when the USB and SD sections are hidden.
            // Its height is what is left minus 16, but never below 60 px.
            int ly = piFocus ? 514 : 338;
            titleLog.Location = new Point(pad, ly);
            textLog.SetBounds(pad, ly + 28, w - pad * 2, Math.Max(60, ClientSize.Height - (ly + 28) - 16));
        }

        // ------------------------------------------------------------------
        // 표시
        // ------------------------------------------------------------------

        public void Relang()
        {
            // Lang.Apply translates the controls first. Then come the texts this form builds
            // itself, then Reflow, because button widths depend on the translated text. The grid
            // is refilled last.
            Lang.Apply(this);
            Text = T(TitleKey);
            textUsbHint.Value = T("USB 메모리를 꽂으면 물어봅니다");
            ShowServer();
            ShowSd();
            Reflow();
            RefreshGrid();
            Invalidate(true);
        }

        private void Post(MethodInvoker m)
        {
            // Used by every worker thread to return to the UI thread. Callbacks are dropped once
            // the form is closed or disposed.
            if (closed || IsDisposed) return;
            // The form can close between the check above and this call. The exception BeginInvoke
            // then throws is swallowed.
            try { BeginInvoke(m); } catch (Exception) { }
        }

        private void Log(string s)
        {
            // Adds an HH:mm:ss timestamp. The multi-line TextBox needs \r\n line ends.
            textLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
        }

        // ---------------------------------------------------------------- 데이터 받기

        private void FetchPackage(string variant, bool isMain)
        {
            // A variant already fetched, or already known to be missing, is not asked for again.
            // Several devices of the same variant therefore cause one download.
            if (packages.ContainsKey(variant) || missingVariants.Contains(variant)) return;
            // Only the main "raspi4" fetch changes the header state. Fetches for other variants
            // report only through the grid.
            if (isMain) { fetching = true; fetchFailed = false; ShowServer(); }
            new Thread(() =>
            {
                HmiUpdate.Package p = null;
                bool cached = false;
                string err = "";
                // A null progress callback means no percentage is reported for these background
                // fetches.
                try { p = HmiUpdate.Fetch(variant, null, out cached); }
                catch (Exception ex) { err = ex.Message; }
                Post(new MethodInvoker(() =>
                {
                    if (p != null)
                    {
                        packages[variant] = p;
                        if (isMain)
                        {
                            fromCache = cached;
                            // Release notes use \n, which the log box would not break on, so they
                            // are converted before logging.
                            if (p.Notes != "") Log(p.Version + "\r\n" + p.Notes.Replace("\n", "\r\n"));
                        }
                    }
                    else
                    {
                        // A failed variant is remembered so PiCells can say it is not on the
                        // server and FetchPackage does not retry it.
                        if (!missingVariants.Contains(variant)) missingVariants.Add(variant);
                        if (isMain)
                        {
                            fetchFailed = true;
                            Log(T("HMI 파일을 받지 못했습니다. 인터넷 연결을 확인해 주세요.") + " (" + err + ")");
                        }
                    }
                    if (isMain) { fetching = false; ShowServer(); ShowSd(); }
                    RefreshGrid();
                    // A new package can make a stopped, older device worth offering, so the offer
                    // check runs after every fetch.
                    OfferNext();
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Picks the header text in priority order: checking, then failure or nothing yet (in the
        /// danger colour), then a cached version, then the fresh server version. When known, the
        /// latest terminal app version is added after a separator.
        /// </summary>
        private void ShowServer()
        {
            HmiUpdate.Package main;
            packages.TryGetValue("raspi4", out main);

            textServer.ForeColor = Theme.Text;
            if (fetching) textServer.Value = T("서버 확인 중…");
            else if (main == null)
            {
                textServer.Value = fetchFailed ? T("HMI 파일을 받지 못했습니다. 인터넷 연결을 확인해 주세요.") : "";
                textServer.ForeColor = Theme.Danger;
            }
            else if (fromCache) textServer.Value = Lang.F("서버에 연결할 수 없어 받아 둔 버전을 씁니다: {0} ({1})", main.Version, main.Variant);
            else textServer.Value = Lang.F("서버의 HMI 버전: {0} ({1})", main.Version, main.Variant);

            if (apkInfo != null)
                textServer.Value = (textServer.Value == "" ? "" : textServer.Value + "   ·   ")
                                 + Lang.F("서버의 단말기 앱 버전: {0}", apkInfo.Name);
        }

        // ---------------------------------------------------------------- 단말기 APK

        private void FetchApk()
        {
            // One APK query at a time. A failed query leaves info null, and that null replaces
            // apkInfo, which removes the app version from the header.
            if (apkFetching) return;
            apkFetching = true;
            new Thread(() =>
            {
                CombiApk.Info info = null;
                try { info = CombiApk.Latest(); }
                catch (Exception) { }
                Post(new MethodInvoker(() => { apkFetching = false; apkInfo = info; ShowServer(); RefreshGrid(); OfferNext(); }));
            })
            { IsBackground = true }.Start();
        }

        // ---------------------------------------------------------------- HMI

        private HmiUpdate.Device Find(string ip)
        {
            // Linear search by IP. Devices are matched only by address, so one address is one row.
            foreach (HmiUpdate.Device d in devices) if (d.Ip == ip) return d;
            return null;
        }

        /// <summary>
        /// Runs on the UI thread for each sighting. A new address is added, logged and probed once.
        /// Later sightings only update the unit and, for status messages, the run state.
        /// </summary>
        private void OnSeen(string ip, int unit, bool isStatus, bool run, bool comm)
        {
            HmiUpdate.Device d = Find(ip);
            if (d == null)
            {
                d = new HmiUpdate.Device();
                d.Ip = ip;
                d.Unit = unit;
                devices.Add(d);
                Log(Lang.F("장비를 찾았습니다: {0}", ip));
                ProbeAsync(d);
            }
            // The unit number is taken from every sighting, so a device that reports a new number
            // shows it on the next refresh.
            d.Unit = unit;
            if (isStatus)
            {
                d.HasStatus = true;
                // A device counts as running only while it also reports communication. For
                // example, run = true with comm = false is stored as stopped.
                d.Run = run && comm;
                d.Comm = comm;
            }
            RefreshGrid();
            OfferNext();
        }

        private void AddManual()
        {
            System.Net.IPAddress ip;
            string s = textIp.Text.Trim();
            // IPAddress.TryParse also accepts short forms like "10.1" and IPv6 text. Requiring
            // four dot-separated parts keeps only dotted IPv4. For example, "10.1" parses but has
            // 2 parts and is rejected.
            if (!System.Net.IPAddress.TryParse(s, out ip) || s.Split('.').Length != 4)
            {
                MessageBox.Show(this, T("올바른 주소가 아닙니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            textIp.Text = "";
            // A duplicate address is not added again, but it is still passed to the finder and the
            // grid is refreshed.
            if (Find(s) == null)
            {
                HmiUpdate.Device d = new HmiUpdate.Device();
                d.Ip = s;
                devices.Add(d);
                ProbeAsync(d);
            }
            finder.Add(s);
            RefreshGrid();
        }

        /// <summary>
        /// Probes one device on a worker thread. The password is read before the thread starts, so
        /// a password entered later applies only to the next probe. Success clears the note and
        /// fetches that device's variant. An authentication error asks for the password. Any other
        /// error is shown, shortened, in the progress column.
        /// </summary>
        private void ProbeAsync(HmiUpdate.Device d)
        {
            d.Note = T("확인 중");
            string pass = HmiUpdate.SshPass;
            new Thread(() =>
            {
                string err = "";
                bool auth = false;
                try { HmiUpdate.Probe(d, pass); }
                catch (Exception ex) { err = ex.Message; auth = HmiUpdate.IsAuthError(ex); }
                Post(new MethodInvoker(() =>
                {
                    if (err == "")
                    {
                        d.Note = "";
                        // The variant is known only after a successful probe, so the package fetch
                        // for non-main variants starts here.
                        FetchPackage(d.Variant, false);
                    }
                    else if (auth)
                    {
                        d.Note = T("암호 확인 필요");
                        AskPassword(d);
                    }
                    else
                    {
                        d.Note = T("접속 실패") + " : " + Short(err);
                    }
                    RefreshGrid();
                    OfferNext();
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Keeps an error message on one line and at most 90 characters so it fits in a grid cell.
        /// A 120-character message keeps its first 90.
        /// </summary>
        private static string Short(string s)
        {
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 90 ? s.Substring(0, 90) : s;
        }

        /// <summary>
        /// Asks for the device password at most once per form and never over another dialog. An
        /// empty answer or cancel leaves the stored password unchanged. A new password re-probes
        /// every device that has not been probed successfully yet.
        /// </summary>
        private void AskPassword(HmiUpdate.Device d)
        {
            if (passAsked || DialogOpen) return;
            passAsked = true;
            // prompting is set before the modal box because timer ticks still run during its
            // message loop, and OfferNext must see a dialog as open.
            prompting = true;
            string p = PasswordBox.Ask(this, Lang.F("장비의 pi 계정 암호를 넣어 주세요 ({0})", d.Ip), Text);
            prompting = false;
            if (p == null || p == "") return;
            HmiUpdate.SshPass = p;
            // 비밀번호를 바꾸면 다시 확인합니다.
            foreach (HmiUpdate.Device x in devices) if (!x.Probed) ProbeAsync(x);
        }

        /// <summary>
        /// Text for the current version cell. Unprobed devices show nothing, "-" marks a device
        /// from before version reporting, and "none" or empty shows "?".
        /// </summary>
        private string VersionText(HmiUpdate.Device d)
        {
            if (!d.Probed) return "";
            if (d.Version == "-") return T("옛 버전 (업데이트 기능 없음)");
            if (d.Version == "none" || d.Version == "") return "?";
            return d.Version;
        }

        /// <summary>
        /// Decides whether a package is an update for a device. Unknown versions are never treated
        /// as older, so no update is offered for them. A "-" version always counts as older.
        /// Otherwise a positive CompareVersion(package, device) is taken to mean the package is
        /// newer.
        /// </summary>
        private bool IsOlder(HmiUpdate.Device d, HmiUpdate.Package p)
        {
            if (!d.Probed || p == null) return false;
            if (d.Version == "-") return true;                 // 이 기능이 생기기 전 버전
            if (d.Version == "none" || d.Version == "") return false;
            return Updater.CompareVersion(p.Version, d.Version) > 0;
        }

        /// <summary>
        /// Maps the first selected grid row to its Row entry through the shared index. It returns
        /// null when nothing is selected or the index is out of range.
        /// </summary>
        private Row Selected()
        {
            if (grid == null || grid.SelectedRows.Count == 0) return null;
            int i = grid.SelectedRows[0].Index;
            return i < 0 || i >= rows.Count ? null : rows[i];
        }

        private bool SelectedIsApp() { Row r = Selected(); return r != null && r.App; }

        private static string AppVersion(NetSync.Machine m) { return NetSync.JsonValue(m.Json, null, "appVer"); }
        /// <summary>
        /// A missing or non-numeric appCode gives 0, so such a terminal compares as older than any
        /// server code above 0.
        /// </summary>
        private static long AppCode(NetSync.Machine m) { long c; long.TryParse(NetSync.JsonValue(m.Json, null, "appCode"), out c); return c; }

        private static bool AppCanUpdate(NetSync.Machine m)
        {
            // 이 신호가 없으면 업데이트 기능이 없는 옛 APK 입니다.
            return NetSync.JsonValue(m.Json, null, "mgrUpd") == "1";
        }

        /// <summary>HMI 와 단말기 앱을 한 줄에 한 장비로 둡니다.</summary>
        private void RefreshGrid()
        {
            // Remembers the selected row by key before the row list is rebuilt, so the same device
            // can be selected again afterwards.
            if (grid == null) return;
            Row sel = Selected();
            string key = sel != null ? sel.Key : null;

            // HMI devices come first in discovery order, then terminal machines whose Kind is
            // empty. Machines with any other Kind are not listed.
            List<Row> next = new List<Row>();
            foreach (HmiUpdate.Device d in devices)
            {
                Row r = new Row();
                r.D = d;
                r.Key = "pi:" + d.Ip;
                next.Add(r);
            }
            foreach (NetSync.Machine m in NetSync.Machines())
            {
                if (m.Kind != "") continue;
                Row r = new Row();
                r.App = true;
                r.M = m;
                r.Key = "app:" + m.Unit;
                next.Add(r);
            }

            // The grid rows are recreated only when the count or the key order changes. Otherwise
            // cells are updated in place, so the 1.5 s refresh leaves selection and scrolling
            // alone.
            bool rebuild = next.Count != rows.Count;
            for (int i = 0; !rebuild && i < next.Count; i++) rebuild = next[i].Key != rows[i].Key;
            rows = next;

            // filling stays set until the finally block, so the selection events raised while
            // clearing, adding and re-selecting rows do not each call Reflow.
            filling = true;
            try
            {
                if (rebuild)
                {
                    grid.Rows.Clear();
                    while (grid.Rows.Count < rows.Count) grid.Rows.Add();
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    object[] cells = rows[i].App ? AppCells(rows[i].M) : PiCells(rows[i].D);
                    DataGridViewRow r = grid.Rows[i];
                    // Only changed cells are written, so unchanged rows are not redrawn on every
                    // tick.
                    for (int c = 0; c < cells.Length; c++)
                        if (!object.Equals(r.Cells[c].Value, cells[c])) r.Cells[c].Value = cells[c];
                }
                if (rebuild)
                {
                    grid.ClearSelection();
                    grid.CurrentCell = null;
                    // Re-selects the row whose key matches the old selection, wherever it now
                    // sits. If that device has left the list, nothing stays selected.
                    for (int i = 0; key != null && i < rows.Count; i++)
                        if (rows[i].Key == key) { grid.CurrentCell = grid.Rows[i].Cells[0]; grid.Rows[i].Selected = true; break; }
                }
            }
            finally { filling = false; }
            // A rebuild can change whether a terminal row is selected, so the layout is redone
            // once here.
            if (rebuild) Reflow();
        }

        private static string UnitText(HmiUpdate.Device d)
        {
            // Shows only the last two digits, zero-padded. For example, 1203 gives "03" and 7
            // gives "07". Zero or negative gives an empty cell.
            return d.Unit <= 0 ? "" : (d.Unit % 100).ToString("00");
        }

        /// <summary>
        /// Cells for an HMI row. The status stays blank until a status message arrives. A note set
        /// by probe or install wins. Otherwise the progress text is chosen from the package:
        /// missing on the server, update available (or stop the machine first), or up to date.
        /// </summary>
        private object[] PiCells(HmiUpdate.Device d)
        {
            HmiUpdate.Package p;
            packages.TryGetValue(d.Variant, out p);
            string st = !d.HasStatus ? "" : (d.Run ? T("운전") : T("정지"));
            string note = d.Note;
            if (note == "" && d.Probed)
            {
                if (p == null) note = missingVariants.Contains(d.Variant)
                    ? Lang.F("이 기종({0})의 HMI 파일이 서버에 없습니다.", d.Variant) : "";
                else if (IsOlder(d, p)) note = d.Run
                    ? T("운전 중입니다. 장비를 정지한 뒤에 업데이트하세요.")
                    : Lang.F("{0} 버전으로 업데이트할 수 있습니다", p.Version);
                else if (d.Version == p.Version) note = T("최신");
            }
            return new object[] { T("라즈베리파이"), d.Ip, UnitText(d), VersionText(d), st, note };
        }

        /// <summary>
        /// Cells for a terminal row. The progress text comes first from a running job, then from
        /// any appNote override, and is otherwise worked out from the app's update flag, the server
        /// APK and the run state.
        /// </summary>
        private object[] AppCells(NetSync.Machine m)
        {
            bool lost = MachineBoard.IsLost(m);
            bool run = MachineBoard.IsRunning(m);
            string ver = AppVersion(m);
            string st = lost ? T("끊김") : (run ? T("운전") : T("정지"));

            string note;
            NetSync.UpdateJob job = NetSync.Job(m.Unit);
            if (job != null && !job.Done) note = ProgressText(job.Progress);
            else if (!appNote.TryGetValue(m.Unit, out note))
            {
                if (!AppCanUpdate(m)) note = T("옛 버전 (업데이트 기능 없음)");
                else if (apkInfo == null) note = "";
                else if (AppCode(m) < apkInfo.Code)
                    note = run ? T("운전 중입니다. 장비를 정지한 뒤에 업데이트하세요.")
                               : Lang.F("{0} 버전으로 업데이트할 수 있습니다", apkInfo.Name);
                else note = T("최신");
            }
            return new object[] { T("안드로이드 단말기"), m.Ip, m.Unit, ver == "" ? "?" : ver, st, note };
        }

        /// <summary>
        /// Offers updates without being asked, one question per device and per terminal unit. HMI
        /// devices come first. Terminals are considered only once APK info is known and no terminal
        /// update is being prepared or watched. After a Yes the method returns, because the started
        /// work must finish before the next offer.
        /// </summary>
        private void OfferNext()
        {
            if (busy || DialogOpen || closed) return;
            // 정지해 있고 더 새 HMI 가 있는 장비만, 장비마다 한 번씩 묻습니다.
            foreach (HmiUpdate.Device d in devices)
            {
                HmiUpdate.Package p;
                if (d.Asked) continue;
                if (!d.Probed || !d.HasStatus || d.Run) continue;
                if (!packages.TryGetValue(d.Variant, out p)) continue;
                if (!IsOlder(d, p)) continue;
                // Asked and prompting are set before the message box because the timer keeps
                // calling this method during the box's message loop. Without them the same device
                // would be asked about again.
                d.Asked = true;
                prompting = true;
                DialogResult r = MessageBox.Show(this,
                    Lang.F("HMI 를 찾았습니다.\n\n주소: {0}\n기기번호: {1}\n지금 버전: {2}\n\n{3} 버전으로 업데이트할까요?\n(HMI 가 10여 초 동안 다시 시작됩니다. 장비가 정지 중인지 확인하세요.)",
                           d.Ip, UnitText(d), VersionText(d), p.Version).Replace("\n", "\r\n"),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                prompting = false;
                if (r == DialogResult.Yes) { StartInstall(d, p); return; }
            }

            if (apkInfo == null || appUnit != "" || appPreparing) return;
            // 끊김 · 운전 중 · 옛 버전은 묻지 않습니다.
            foreach (NetSync.Machine m in NetSync.Machines())
            {
                // The order of these checks matches CannotUpdate, so a lost, old-app or running
                // terminal is never asked about.
                if (m.Kind != "" || appAsked.Contains(m.Unit)) continue;
                if (CannotUpdate(m) != "") continue;
                if (AppCode(m) >= apkInfo.Code) continue;
                appAsked.Add(m.Unit);
                prompting = true;
                DialogResult r = MessageBox.Show(this, AskText(m, apkInfo), Text,
                                                 MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                prompting = false;
                if (r == DialogResult.Yes) { UpdateTerminal(m, true); return; }
            }
        }

        /// <summary>
        /// Manual install from the Install button. A terminal row goes to UpdateTerminal, which
        /// asks its own question after checking the server. An HMI row is checked in order: busy,
        /// probed (otherwise probe it now), package known, stopped. Then a confirmation is asked.
        /// </summary>
        private void InstallSelected()
        {
            Row r = Selected();
            if (r == null)
            {
                MessageBox.Show(this, T("업데이트할 장비를 목록에서 고르세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (r.App)
            {
                if (!appAsked.Contains(r.M.Unit)) appAsked.Add(r.M.Unit);
                UpdateTerminal(r.M, false);
                return;
            }

            if (busy) { MessageBox.Show(this, T("다른 업데이트가 진행 중입니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            HmiUpdate.Device d = r.D;
            if (!d.Probed) { ProbeAsync(d); return; }
            HmiUpdate.Package p;
            if (!packages.TryGetValue(d.Variant, out p))
            {
                MessageBox.Show(this, missingVariants.Contains(d.Variant)
                    ? Lang.F("이 기종({0})의 HMI 파일이 서버에 없습니다.", d.Variant) : T("서버 확인 중…"),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A device with no status yet is not blocked here. Only a reported running state stops
            // the manual install.
            if (d.HasStatus && d.Run)
            {
                MessageBox.Show(this, T("운전 중입니다. 장비를 정지한 뒤에 업데이트하세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string msg = Lang.F("HMI 를 찾았습니다.\n\n주소: {0}\n기기번호: {1}\n지금 버전: {2}\n\n{3} 버전으로 업데이트할까요?\n(HMI 가 10여 초 동안 다시 시작됩니다. 장비가 정지 중인지 확인하세요.)",
                                d.Ip, UnitText(d), VersionText(d), p.Version).Replace("\n", "\r\n");
            // 같은 버전이어도 다시 넣을 수 있게 막지 않습니다.
            if (d.Version == p.Version) msg = T("이미 같은 버전입니다. 다시 넣을까요?");
            // Marking the device as asked means a later automatic offer will not ask about it
            // again, whatever the answer.
            d.Asked = true;
            if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            StartInstall(d, p);
        }

        /// <summary>
        /// Installs a package on one device on a worker thread while holding busy. Step texts are
        /// logged and shown. Percentages are appended to the last step text, for example "step text
        /// 40%". When it finishes, busy is released and OfferNext runs for the next device.
        /// </summary>
        private void StartInstall(HmiUpdate.Device d, HmiUpdate.Package p)
        {
            if (busy) return;
            busy = true;
            buttonInstall.Enabled = false;
            string from = VersionText(d);
            // The password is read here so the worker uses the value current when the install
            // started.
            string pass = HmiUpdate.SshPass;
            string stepText = "";
            Log(d.Ip + "  " + from + " → " + p.Version);
            new Thread(() =>
            {
                string err = "";
                try
                {
                    HmiUpdate.Install(d, p, pass,
                        s => { stepText = s; Post(new MethodInvoker(() => { d.Note = s; RefreshGrid(); Log(d.Ip + "  " + s); })); },
                        pct => Post(new MethodInvoker(() => { d.Note = stepText + " " + pct + "%"; RefreshGrid(); })));
                }
                catch (Exception ex) { err = ex.Message; }
                Post(new MethodInvoker(() =>
                {
                    busy = false;
                    buttonInstall.Enabled = true;
                    if (err == "")
                    {
                        d.Note = "";
                        Log(d.Ip + "  " + Lang.F("업데이트 완료: {0} → {1}", from, p.Version));
                    }
                    else
                    {
                        d.Note = Lang.F("업데이트 실패: {0}", Short(err));
                        Log(d.Ip + "  " + Lang.F("업데이트 실패: {0}", err));
                    }
                    RefreshGrid();
                    OfferNext();
                }));
            })
            { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------------
        // 단말기 APK 업데이트
        // ------------------------------------------------------------------

        /// <summary>비우면 올릴 수 있다는 뜻, 아니면 못 올리는 까닭입니다. 돌리며 거르는 것과 눌렀을 때를 이 말 하나로 맞춥니다.</summary>
        private static string CannotUpdate(NetSync.Machine m)
        {
            // The order of checks decides which reason the user sees: no connection first, then an
            // app without update support, then a running machine.
            if (MachineBoard.IsLost(m)) return T("단말기가 연결되어 있지 않거나 장비와 통신하고 있지 않습니다.");
            if (!AppCanUpdate(m))
                return T("이 단말기의 앱은 관리 PC 에서 시키는 업데이트를 아직 지원하지 않습니다. 단말기에서 직접 한 번 업데이트해 주세요.");
            if (MachineBoard.IsRunning(m)) return T("운전 중입니다. 장비를 정지한 뒤에 업데이트하세요.");
            return "";
        }

        /// <summary>
        /// Builds the confirmation text from the terminal's unit, IP, current app version and the
        /// server version name.
        /// </summary>
        private static string AskText(NetSync.Machine m, CombiApk.Info info)
        {
            return Lang.F("기기 {0} ({1}) 의 단말기 앱을 {2} → {3} 버전으로 업데이트할까요?",
                          m.Unit, m.Ip, AppVersion(m), info.Name) + "\r\n\r\n"
                 + T("단말기의 앱이 잠시 닫혔다가 다시 시작됩니다. 장비가 정지해 있을 때만 진행됩니다.");
        }

        /// <summary>
        /// Updates one terminal's app in stages: re-read the latest APK info, stop if it is not
        /// newer, ask unless already asked, download the APK, check the machine is still free, then
        /// hand the job to NetSync.StartUpdate. appPreparing covers the stages before appUnit is
        /// set, so only one terminal update runs at a time. From then on WatchApp follows the job
        /// on each tick.
        /// </summary>
        private void UpdateTerminal(NetSync.Machine m, bool asked)
        {
            if (appUnit != "" || appPreparing)
            {
                MessageBox.Show(this, T("다른 업데이트가 진행 중입니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string why = CannotUpdate(m);
            if (why != "")
            {
                MessageBox.Show(this, why, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Unit, IP and version are copied out before the threads start, so the later stages
            // work with the values from when the update began.
            string unit = m.Unit, ip = m.Ip, fromName = AppVersion(m);
            long fromCode = AppCode(m);
            appPreparing = true;
            appNote[unit] = T("서버의 앱 버전을 확인하는 중");
            RefreshGrid();

            new Thread(() =>
            {
                CombiApk.Info info = null;
                string err = "";
                try { info = CombiApk.Latest(); }
                catch (Exception ex) { err = ex.Message; }
                Post(new MethodInvoker(() =>
                {
                    if (err != "")
                    {
                        EndApp(unit, T("앱 파일을 받지 못했습니다") + " : " + Short(err));
                        return;
                    }
                    apkInfo = info;
                    ShowServer();
                    // Codes are compared again against the server's current answer. For example,
                    // server code 42 and terminal code 42 stops here with an already-latest
                    // message.
                    if (info.Code <= fromCode)
                    {
                        EndApp(unit, null);
                        MessageBox.Show(this, Lang.F("이미 최신 버전입니다 ({0}).", fromName), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (!asked)
                    {
                        prompting = true;
                        DialogResult r = MessageBox.Show(this, AskText(m, info), Text,
                                                         MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        prompting = false;
                        if (r != DialogResult.Yes) { EndApp(unit, null); return; }
                    }

                    Log(ip + "  " + fromName + " → " + info.Name);
                    appNote[unit] = Lang.F("앱 파일을 받는 중 {0}%", 0);
                    RefreshGrid();
                    new Thread(() =>
                    {
                        string derr = "";
                        try { CombiApk.Ensure(info, i => Post(new MethodInvoker(() => { appNote[unit] = Lang.F("앱 파일을 받는 중 {0}%", i); RefreshGrid(); }))); }
                        catch (Exception ex) { derr = ex.Message; }
                        Post(new MethodInvoker(() =>
                        {
                            if (derr != "") { EndApp(unit, T("앱 파일을 받지 못했습니다") + " : " + Short(derr)); return; }
                            // 받는 사이 장비가 운전으로 바뀌었을 수 있어 한 번 더 확인합니다.
                            NetSync.Machine cur = NetSync.Machines().Find(x => x.Kind == "" && x.Unit == unit);
                            string now = cur == null ? T("단말기가 연결되어 있지 않거나 장비와 통신하고 있지 않습니다.") : CannotUpdate(cur);
                            if (now != "") { EndApp(unit, now); return; }
                            NetSync.StartUpdate(unit, info, fromName);
                            appPreparing = false;
                            appNote.Remove(unit);

                            // Setting appUnit hands the job to WatchApp and also blocks other
                            // terminal updates until it is done.
                            appUnit = unit;
                            appIp = ip;
                            appProgress = "";
                            Log(ip + "  " + ProgressText(""));
                            RefreshGrid();
                        }));
                    })
                    { IsBackground = true }.Start();
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Ends the preparing stage. A null note removes the override so the computed text returns.
        /// A non-null note stays in the grid and is logged.
        /// </summary>
        private void EndApp(string unit, string note)
        {
            appPreparing = false;
            if (note == null) appNote.Remove(unit);
            else { appNote[unit] = note; Log(note); }
            RefreshGrid();
        }

        /// <summary>
        /// Runs each tick. It adopts an existing job when none is being tracked, logs each new
        /// progress stage once, and on completion takes the result out of NetSync and records
        /// success or the translated failure reason.
        /// </summary>
        private void WatchApp()
        {
            // 도구를 나갔다 다시 들어와도 이어서 봅니다.
            if (appUnit == "" && !appPreparing)
                foreach (NetSync.Machine m in NetSync.Machines())
                    if (m.Kind == "" && NetSync.Job(m.Unit) != null)
                    {
                        appUnit = m.Unit; appIp = m.Ip; appProgress = "";
                        break;
                    }
            if (appUnit == "") return;

            NetSync.UpdateJob j = NetSync.Job(appUnit);
            // If the job has disappeared, tracking stops without a log line.
            if (j == null) { appUnit = ""; return; }
            if (!j.Done)
            {
                // All download percentages collapse to one key, so "downloading:37" and
                // "downloading:80" give a single log line instead of one per percent.
                string key = j.Progress.StartsWith("downloading:", StringComparison.Ordinal) ? "downloading" : j.Progress;
                if (key != appProgress && key != "")
                {
                    appProgress = key;
                    Log(appIp + "  " + (key == "downloading" ? Lang.F("단말기가 파일을 받는 중 {0}%", "…").Replace("…%", "…") : ProgressText(key)));
                }
                return;
            }

            // 끝났습니다. 값과 상자를 지워야 같은 결과를 다시 보지 않습니다.
            string unit = appUnit;
            // The result is taken before appUnit is cleared, so the next tick does not adopt the
            // finished job again.
            NetSync.TakeUpdate(unit);
            appUnit = "";
            appProgress = "";
            if (j.Error == "")
            {
                appNote.Remove(unit);
                Log(appIp + "  " + Lang.F("업데이트 완료: {0} → {1}", j.FromName, j.Name));
            }
            else
            {
                string msg = Lang.F("업데이트 실패: {0}", Reason(j.Error, j.FromName));
                appNote[unit] = msg;
                Log(appIp + "  " + msg);
            }
        }

        /// <summary>
        /// Turns a job progress value into display text. "downloading:" is 12 characters long, so
        /// "downloading:55" shows 55. Any value not recognised, including empty, shows the
        /// notifying-the-terminal text.
        /// </summary>
        private static string ProgressText(string p)
        {
            if (p.StartsWith("downloading:", StringComparison.Ordinal)) return Lang.F("단말기가 파일을 받는 중 {0}%", p.Substring(12));
            if (p == "installing") return T("단말기에 설치하는 중 (앱이 다시 시작됩니다)");
            if (p == "confirm") return T("단말기 화면에서 「설치」 를 눌러 주세요");
            return T("단말기에 업데이트를 알리는 중");
        }

        /// <summary>
        /// Translates a job error code. Codes starting with "install" may carry detail after an 8th
        /// character: "install:perm" has length 12 and shows "perm", while a bare "install" shows
        /// no detail. Unknown codes are shown as they are.
        /// </summary>
        private static string Reason(string code, string name)
        {
            if (code == "running") return T("운전 중입니다. 장비를 정지한 뒤에 업데이트하세요.");
            if (code == "download") return T("단말기가 파일을 받지 못했습니다");
            if (code == "verify") return T("받은 파일이 올바르지 않습니다");
            if (code == "timeout") return T("단말기의 응답이 없습니다");
            if (code == "latest") return Lang.F("이미 최신 버전입니다 ({0}).", name);
            if (code.StartsWith("install", StringComparison.Ordinal)) return T("단말기에 설치하지 못했습니다") + (code.Length > 8 ? " (" + code.Substring(8) + ")" : "");
            return code;
        }

        // ------------------------------------------------------------------
        // USB
        // ------------------------------------------------------------------

        private static string DriveText(DriveInfo di)
        {
            string label = "", fs = "";
            double gb = 0;
            try { label = di.VolumeLabel; fs = di.DriveFormat; gb = di.TotalSize / (1024.0 * 1024 * 1024); }
            catch (Exception) { }
            return di.Name + "  " + (label == "" ? "" : label + ", ") + gb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB, " + fs;
        }

        /// <summary>
        /// Rebuilds the drive combo only when the names or their order change. The previous
        /// selection is kept by drive name. If that drive is gone, the last drive in the list is
        /// selected.
        /// </summary>
        private void RefreshDrives()
        {
            List<DriveInfo> now = HmiUpdate.RemovableDrives();
            bool same = now.Count == drives.Count;
            for (int i = 0; same && i < now.Count; i++) same = now[i].Name == drives[i].Name;
            if (same) return;

            string sel = comboDrive.SelectedIndex >= 0 && comboDrive.SelectedIndex < drives.Count
                ? drives[comboDrive.SelectedIndex].Name : "";
            drives = now;
            comboDrive.Items.Clear();
            foreach (DriveInfo d in drives) comboDrive.Items.Add(DriveText(d));
            for (int i = 0; i < drives.Count; i++) if (drives[i].Name == sel) comboDrive.SelectedIndex = i;
            if (comboDrive.SelectedIndex < 0 && drives.Count > 0) comboDrive.SelectedIndex = drives.Count - 1;
        }

        /// <summary>
        /// WatchApp runs before RefreshGrid so a job that just finished shows its result in the
        /// same tick. The card list is not re-read while busy, so the card combo stays as it was
        /// during any running operation.
        /// </summary>
        private void Tick()
        {
            WatchApp();
            RefreshGrid();
            RefreshDrives();
            if (!busy) RefreshCards();

            // 꽂혔던 USB 가 사라지면 기록을 비워 다시 꽂을 때 또 묻게 합니다.
            for (int i = seenDrives.Count - 1; i >= 0; i--)
            {
                bool alive = false;
                foreach (DriveInfo d in drives) if (d.Name == seenDrives[i]) alive = true;
                if (!alive) seenDrives.RemoveAt(i);
            }

            // At most one newly plugged drive is handled per tick. It is marked seen before the
            // question, so it is offered once. Update offers run only on ticks with no new drive.
            if (busy || DialogOpen) return;
            foreach (DriveInfo d in drives)
            {
                if (seenDrives.Contains(d.Name)) continue;
                seenDrives.Add(d.Name);
                MakeUsb(d, true);   // 새로 꽂힌 것은 묻습니다.
                return;
            }
            OfferNext();
        }

        /// <summary>
        /// Re-reads the drive list first, so a drive removed since the last tick is not used.
        /// </summary>
        private void MakeUsbSelected()
        {
            RefreshDrives();
            if (comboDrive.SelectedIndex < 0 || comboDrive.SelectedIndex >= drives.Count)
            {
                MessageBox.Show(this, T("USB 메모리가 없습니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MakeUsb(drives[comboDrive.SelectedIndex], true);
        }

        /// <summary>
        /// Unlike FetchPackage, this always calls the server, even for a variant already in
        /// packages. Any exception is turned into err with p left null.
        /// </summary>
        private void FetchLatest(string variant, Action<int> progress, out HmiUpdate.Package p, out bool cached, out string err)
        {
            p = null; cached = false; err = "";
            try { p = HmiUpdate.Fetch(variant, progress, out cached); }
            catch (Exception ex) { err = ex.Message; }
        }

        /// <summary>
        /// Stores a freshly fetched package in the same state FetchPackage keeps, and clears any
        /// missing mark for its variant. For the main variant it also updates the header and SD
        /// hint.
        /// </summary>
        private void TakeLatest(HmiUpdate.Package p, bool cached)
        {
            if (p == null) return;
            packages[p.Variant] = p;
            missingVariants.Remove(p.Variant);
            if (p.Variant == "raspi4") { fromCache = cached; fetchFailed = false; ShowServer(); ShowSd(); }
            RefreshGrid();
        }

        private void UsbHint(string s)
        {
            // An empty string brings back the default hint about plugging in a USB stick.
            textUsbHint.Value = s == "" ? T("USB 메모리를 꽂으면 물어봅니다") : s;
        }

        /// <summary>
        /// Makes a USB update disk. First it checks the drive's file system. Then it holds busy
        /// while it fetches the latest main package (showing percent in the hint), optionally asks
        /// for confirmation, warning when only a cached package was available, and passes on to
        /// WriteUsb. Every exit before WriteUsb clears busy again.
        /// </summary>
        private void MakeUsb(DriveInfo di, bool ask)
        {
            if (busy) { MessageBox.Show(this, T("다른 업데이트가 진행 중입니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string name = DriveText(di);
            if (!HmiUpdate.IsReadableByHmi(di))
            {
                // The format is read only for the message. If it cannot be read, the message shows
                // an empty format name.
                string fs = ""; try { fs = di.DriveFormat; } catch (Exception) { }
                prompting = true;
                MessageBox.Show(this, Lang.F("이 USB 메모리는 {0} 형식이라 장비가 읽지 못합니다.\nFAT32 또는 NTFS 로 포맷한 뒤 다시 꽂아 주세요.", fs).Replace("\n", "\r\n"),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                prompting = false;
                return;
            }

            busy = true;
            buttonUsb.Enabled = false;
            UsbHint(T("서버 확인 중…"));
            new Thread(() =>
            {
                HmiUpdate.Package p; string ferr; bool cached;
                FetchLatest("raspi4", pct => Post(new MethodInvoker(() => UsbHint(T("서버 확인 중…") + " " + pct + "%"))), out p, out cached, out ferr);
                Post(new MethodInvoker(() =>
                {
                    UsbHint("");
                    if (p == null)
                    {
                        busy = false;
                        buttonUsb.Enabled = true;
                        Log(T("HMI 파일을 받지 못했습니다. 인터넷 연결을 확인해 주세요.") + " (" + ferr + ")");
                        MessageBox.Show(this, T("HMI 파일을 받지 못했습니다. 인터넷 연결을 확인해 주세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    TakeLatest(p, cached);
                    if (ask)
                    {
                        string msg = cached
                            ? Lang.F("서버에 연결할 수 없어 최신 버전인지 확인하지 못했습니다.\n받아 둔 HMI {1} 로 USB 메모리 {0} 를 업데이트 디스크로 만들까요?\n(USB 에 있던 파일은 지우지 않습니다)", name, p.Version)
                            : Lang.F("USB 메모리 {0} 를 HMI {1} 업데이트 디스크로 만들까요?\n(USB 에 있던 파일은 지우지 않습니다)", name, p.Version);
                        prompting = true;
                        DialogResult r = MessageBox.Show(this, msg.Replace("\n", "\r\n"), Text, MessageBoxButtons.YesNo,
                            cached ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
                        prompting = false;
                        if (r != DialogResult.Yes) { busy = false; buttonUsb.Enabled = true; return; }
                    }
                    WriteUsb(di, p);
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Writes the package to the drive on a worker thread. HmiUpdate.MakeUsb returns the folder
        /// it wrote, which is logged and shown. busy is cleared whether it worked or not.
        /// </summary>
        private void WriteUsb(DriveInfo di, HmiUpdate.Package p)
        {
            new Thread(() =>
            {
                string err = "", dir = "";
                try { dir = HmiUpdate.MakeUsb(di, p); }
                catch (Exception ex) { err = ex.Message; }
                Post(new MethodInvoker(() =>
                {
                    busy = false;
                    buttonUsb.Enabled = true;
                    if (err != "")
                    {
                        Log(Lang.F("USB 디스크를 만들지 못했습니다: {0}", err));
                        MessageBox.Show(this, Lang.F("USB 디스크를 만들지 못했습니다: {0}", err), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Log(dir + "  (HMI " + p.Version + ")");
                    MessageBox.Show(this, Lang.F("USB 업데이트 디스크를 만들었습니다.\n{0}\n\n장비에 꽂고: 메뉴 → 정보 → [업데이트] → [USB 메모리 확인]\n(HMI 1.5.0 이상에서 됩니다. 그 아래 버전은 네트워크로 먼저 업데이트하세요.)", dir).Replace("\n", "\r\n"),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            })
            { IsBackground = true }.Start();
        }

        // ------------------------------------------------------------------
        // SD 카드
        // ------------------------------------------------------------------

        private void FindSdImage()
        {
            sdChecking = true;
            ShowSd();
            new Thread(() =>
            {
                bool cached;
                HmiSdCard.Image im;
                try { im = HmiSdCard.Find("raspi4", out cached); }
                catch (Exception) { im = null; cached = false; }
                Post(new MethodInvoker(() =>
                {
                    sdChecking = false;
                    if (!sdPicked) { sdImage = im; sdFromCache = cached; }
                    ShowSd();
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Bytes to 1024³-byte units with one decimal and a dot separator. For example,
        /// 32,010,928,128 bytes gives "29.8 GB".
        /// </summary>
        private static string Gb(long bytes)
        {
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Chooses the SD hint in priority order: progress, checking, no image, picked file, then
        /// the server image. It returns early if called before Build has created the hint.
        /// </summary>
        private void ShowSd()
        {
            if (textSdHint == null) return;
            if (sdProgress != "") { textSdHint.Value = sdProgress; return; }
            if (sdChecking) { textSdHint.Value = T("서버 확인 중…"); return; }
            if (sdImage == null)
            { textSdHint.Value = T("설치 이미지가 서버에 없습니다. [이미지 파일…] 로 골라 주세요."); return; }
            if (sdPicked)
            { textSdHint.Value = Lang.F("고른 이미지: {0} ({1})", sdImage.File, Gb(sdImage.Size)); return; }

            HmiUpdate.Package p;
            packages.TryGetValue(sdImage.Variant, out p);
            // The card is said to get the latest HMI only when the image has a slot for it and the
            // main package came fresh from the server. A cached package is not described as
            // latest.
            string ver = sdImage.HasSlot && p != null && !fromCache
                ? Lang.F("설치 이미지: {0} ({1}) — 카드에는 최신 HMI {2} 를 넣습니다", sdImage.Built, Gb(sdImage.Size), p.Version)
                : Lang.F("설치 이미지: {0} (HMI {1}, {2})", sdImage.Built, sdImage.Hmi, Gb(sdImage.Size));

            // 파일이 받아져 있지 않나 그것만 알리고, 파일까지 확인하지는 않습니다.
            textSdHint.Value = ver + (HmiSdCard.HasFile(sdImage) ? "" : "  — " + T("만들 때 받습니다"));
        }

        /// <summary>
        /// Returns the HMI line for the confirmation box and sets inject, which decides whether the
        /// package is written into the card. Without a slot, the image's own version is used. If
        /// the package is newer, the user is told to update by USB afterwards. For example, image
        /// "1.4.0" with package "1.5.0" gives that warning, while package "1.4.0" shows plain
        /// "1.4.0".
        /// </summary>
        private static string SdHmiText(HmiSdCard.Image im, HmiUpdate.Package p, bool cached, out bool inject)
        {
            // 최신 HMI 를 넣을 슬롯이 없는 이미지에는 넣지 않습니다.
            inject = im.HasSlot && p != null;
            if (inject) return cached
                ? Lang.F("{0} (서버에 연결할 수 없어 받아 둔 버전 — 최신이 아닐 수 있습니다)", p.Version)
                : Lang.F("{0} (서버의 최신 버전)", p.Version);

            string img = im.Hmi == "" ? "?" : im.Hmi;
            if (p == null) return Lang.F("{0} (이미지에 든 버전 — 최신 HMI 파일을 받지 못했습니다)", img);
            return im.Hmi != "" && Updater.CompareVersion(p.Version, im.Hmi) <= 0
                ? img
                : Lang.F("{0} (이미지에 든 버전 — 이 이미지에는 최신 HMI {1} 를 넣을 수 없습니다. 카드를 만든 뒤 USB 업데이트 디스크로 올려 주세요)", img, p.Version);
        }

        private static string CardText(HmiSdCard.Card c)
        {
            return (c.Letters == "" ? "" : c.Letters + "  ") + c.Model + ", " + Gb(c.Size);
        }

        /// <summary>
        /// Rebuilds the card combo only when disk number, size or drive letters change. The
        /// selection is kept by disk number, with -2 standing for no previous selection, and
        /// otherwise falls back to the last card. If listing fails, the old list is kept.
        /// </summary>
        private void RefreshCards()
        {
            List<HmiSdCard.Card> now;
            try { now = HmiSdCard.Cards(); }
            catch (Exception) { return; }
            bool same = now.Count == cards.Count;
            for (int i = 0; same && i < now.Count; i++)
                same = now[i].Disk == cards[i].Disk && now[i].Size == cards[i].Size && now[i].Letters == cards[i].Letters;
            if (same) return;

            int sel = comboCard.SelectedIndex >= 0 && comboCard.SelectedIndex < cards.Count
                ? cards[comboCard.SelectedIndex].Disk : -2;
            cards = now;
            comboCard.Items.Clear();
            foreach (HmiSdCard.Card c in cards) comboCard.Items.Add(CardText(c));
            for (int i = 0; i < cards.Count; i++) if (cards[i].Disk == sel) comboCard.SelectedIndex = i;
            if (comboCard.SelectedIndex < 0 && cards.Count > 0) comboCard.SelectedIndex = cards.Count - 1;
        }

        /// <summary>
        /// sdPicked is set only when the file loads. A failed load shows the error and keeps the
        /// previous image.
        /// </summary>
        private void PickSdFile()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "HMI image (*.img.gz;*.img)|*.img.gz;*.img";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    sdImage = HmiSdCard.FromFile(dlg.FileName);
                    sdPicked = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                ShowSd();
            }
        }

        /// <summary>
        /// Turns SD write exceptions into user messages. A cancelled operation means the write was
        /// refused without administrator rights. Known message texts get specific advice, and any
        /// other message is shown as it is.
        /// </summary>
        private string SdError(Exception ex)
        {
            if (ex is OperationCanceledException) return T("관리자 권한이 있어야 SD 카드에 쓸 수 있습니다.");
            switch (ex.Message)
            {
                case "card in use": return T("카드를 쓰고 있는 프로그램(탐색기 창 등)을 닫고 다시 해 주세요.");
                case "card changed": return T("카드가 바뀌었습니다. 다시 골라 주세요.");
                case "card too small": return T("카드 용량이 모자랍니다.");
                case "verify failed": return T("쓴 내용을 다시 읽어 보니 다릅니다. 카드가 불량일 수 있습니다.");
                case "sha256 mismatch": case "image sha256 mismatch": case "image size mismatch": return T("설치 이미지 파일이 깨졌습니다. 다시 받아 주세요.");
                case "slot too small": case "slot mismatch": case "package sha256 mismatch":
                    return T("최신 HMI 를 카드에 넣지 못했습니다. 다시 만들어 주세요.") + " (" + ex.Message + ")";
                default: return ex.Message;
            }
        }

        /// <summary>
        /// Makes an SD card in stages: pick and size-check the card, then on a worker thread look
        /// up the image (unless a file was picked) and fetch the latest package. Back on the UI
        /// thread it checks the image and card capacity, asks for confirmation, and calls WriteSd.
        /// busy is held from here until WriteSd or any earlier exit calls EndSd.
        /// </summary>
        private void MakeSd()
        {
            if (busy) { MessageBox.Show(this, T("다른 업데이트가 진행 중입니다."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            RefreshCards();
            if (comboCard.SelectedIndex < 0 || comboCard.SelectedIndex >= cards.Count)
            {
                MessageBox.Show(this, T("SD 카드가 없습니다. 카드 리더에 꽂아 주세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            HmiSdCard.Card card = cards[comboCard.SelectedIndex];
            // SD 카드가 아닌 큰 디스크를 지우지 않도록 막습니다.
            if (card.Size > 300L * 1024 * 1024 * 1024)
            {
                MessageBox.Show(this, T("너무 큰 디스크입니다. SD 카드가 맞는지 확인하세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Copied before the thread starts, so the worker decides on the server lookup by the
            // state at the moment the button was pressed.
            bool picked = sdPicked;

            busy = true;
            buttonSd.Enabled = false;
            buttonSdFile.Enabled = false;
            sdProgress = T("서버 확인 중…");
            ShowSd();

            new Thread(() =>
            {
                // 고른 이미지가 있으면 건드리지 않고, 그렇지 않으면 섞이지 않게 따로 확인한 값을 씁니다.
                HmiUpdate.Package p; bool cached; string ferr;
                HmiSdCard.Image fresh = null; bool imCached = false;
                if (!picked) { try { fresh = HmiSdCard.Find("raspi4", out imCached); } catch (Exception) { } }

                FetchLatest("raspi4", pct =>
                {
                    Post(new MethodInvoker(() => { sdProgress = T("서버 확인 중…") + " " + pct + "%"; ShowSd(); }));
                }, out p, out cached, out ferr);

                Post(new MethodInvoker(() =>
                {
                    // The fresh server image is used only if no file was picked before or during
                    // the lookup.
                    if (!picked && !sdPicked) { sdImage = fresh; sdFromCache = imCached; }
                    TakeLatest(p, cached);
                    if (p == null) Log(T("HMI 파일을 받지 못했습니다. 인터넷 연결을 확인해 주세요.") + " (" + ferr + ")");
                    HmiSdCard.Image im = sdImage;

                    if (im == null)
                    {
                        EndSd();
                        MessageBox.Show(this, T("설치 이미지가 서버에 없습니다. [이미지 파일…] 로 골라 주세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Required size is the larger of the raw image size and MinCardGb ×
                    // 900,000,000 bytes. For MinCardGb = 8 that is 7.2 billion, so a card
                    // reporting 7.8 billion bytes passes.
                    long need = Math.Max(im.RawSize, im.MinCardGb * 900L * 1000 * 1000);
                    if (card.Size < need)
                    {
                        EndSd();
                        MessageBox.Show(this, Lang.F("카드 용량이 모자랍니다. {0} GB 이상인 카드를 쓰세요.", im.MinCardGb), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    bool inject;
                    string hmiText = SdHmiText(im, p, cached, out inject);
                    sdProgress = "";
                    ShowSd();
                    prompting = true;
                    // The default button is No because the card is erased completely.
                    DialogResult r = MessageBox.Show(this, Lang.F(
                        "이 카드의 내용을 모두 지우고 HMI 설치 카드로 만듭니다.\n\n카드: {0}\n이미지: {1}\nHMI: {2}\n\n지워진 내용은 되살릴 수 없습니다. 계속할까요?",
                        CardText(card), im.File, hmiText).Replace("\n", "\r\n"),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    prompting = false;
                    if (r != DialogResult.Yes) { EndSd(); return; }

                    // The package is passed only when SdHmiText decided it can be written into the
                    // card's slot.
                    WriteSd(card, im, inject ? p : null, hmiText);
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Releases busy, re-enables the SD buttons and brings back the normal SD hint.
        /// </summary>
        private void EndSd()
        {
            busy = false;
            buttonSd.Enabled = true;
            buttonSdFile.Enabled = true;
            sdProgress = "";
            ShowSd();
        }

        /// <summary>
        /// Writes the card on a worker thread. It downloads the image first if there is no local
        /// file, then writes with staged progress (write, update, check) shown in the SD hint.
        /// EndSd runs before any message, so the buttons work again once the result is shown. The
        /// reported version is the written package, or the image's own version.
        /// </summary>
        private void WriteSd(HmiSdCard.Card card, HmiSdCard.Image im, HmiUpdate.Package latest, string hmiText)
        {
            Log(Lang.F("SD 카드 만들기: {0} ← {1}", CardText(card), im.File) + "  ·  HMI " + hmiText);
            new Thread(() =>
            {
                string err = "";
                try
                {
                    if (!HmiSdCard.HasFile(im))
                        HmiSdCard.Download(im, pct => Post(new MethodInvoker(() => { sdProgress = Lang.F("설치 이미지를 받는 중 {0}%", pct); ShowSd(); })));
                    HmiSdCard.Write(card, im, latest, (stage, pct) => Post(new MethodInvoker(() =>
                    {
                        sdProgress = Lang.F(stage == "check" ? "쓴 내용을 확인하는 중 {0}%"
                            : stage == "update" ? "최신 HMI 를 카드에 넣는 중 {0}%" : "카드에 쓰는 중 {0}%", pct);
                        ShowSd();
                    })));
                }
                catch (Exception ex) { err = SdError(ex); }
                Post(new MethodInvoker(() =>
                {
                    EndSd();
                    if (err != "")
                    {
                        Log(Lang.F("SD 카드를 만들지 못했습니다: {0}", err));
                        MessageBox.Show(this, Lang.F("SD 카드를 만들지 못했습니다: {0}", err), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    string ver = latest != null ? latest.Version : im.Hmi;
                    string vline = ver == "" ? "" : Lang.F("카드의 HMI 버전: {0}", ver);
                    Log(T("SD 카드를 만들었습니다.") + (vline == "" ? "" : "  " + vline));
                    MessageBox.Show(this, T("SD 카드를 만들었습니다.\n\n1) 카드를 꺼내 장비(라즈베리파이)에 꽂고 전원을 켭니다.\n2) 처음 켤 때는 카드 크기에 맞추느라 1 ~ 2분 더 걸립니다.\n3) HMI 가 뜨면 장비 번호 · DSP 주소 · 장비 설정을 넣습니다(새 카드에는 설정 · 제품 · 이력이 없습니다).").Replace("\n", "\r\n")
                        + (vline == "" ? "" : "\r\n\r\n" + vline),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// One grid line: either an HMI device (D) or a terminal machine (M), chosen by App. Key
        /// keeps the selection stable while rows come and go.
        /// </summary>
        private sealed class Row
        {
            public bool App;          // false 는 HMI(PI) 장비
            public HmiUpdate.Device D;
            public NetSync.Machine M;
            public string Key;        // "pi:IP" · "app:코드" — 장비가 목록을 오가는 동안 고른 줄을 지킵니다.
        }

        /// <summary>
        /// Modal password prompt owned by the form. While it is open the owner is disabled, which
        /// DialogOpen detects. It returns the typed text on OK and null on cancel or close.
        /// </summary>
        internal static class PasswordBox
        {
            public static string Ask(Form owner, string prompt, string title)
            {
                using (Form f = new Form())
                {
                    f.Text = title;
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.MinimizeBox = false;
                    f.MaximizeBox = false;
                    f.ShowInTaskbar = false;
                    f.ShowIcon = false;
                    f.ClientSize = new Size(420, 132);
                    f.BackColor = Theme.Ground;
                    f.ForeColor = Theme.Text;
                    f.Font = Theme.BodyFont;

                    Label l = new Label();
                    l.Text = prompt;
                    l.SetBounds(16, 14, 388, 40);
                    f.Controls.Add(l);

                    TextBox t = new TextBox();
                    t.UseSystemPasswordChar = true;
                    t.SetBounds(16, 56, 388, 25);
                    f.Controls.Add(t);

                    Button ok = new Button();
                    ok.Text = Lang.T("확인");
                    ok.SetBounds(224, 92, 86, 30);
                    ok.DialogResult = DialogResult.OK;
                    f.Controls.Add(ok);

                    Button cancel = new Button();
                    cancel.Text = Lang.T("취소");
                    cancel.SetBounds(318, 92, 86, 30);
                    cancel.DialogResult = DialogResult.Cancel;
                    f.Controls.Add(cancel);

                    f.AcceptButton = ok;
                    f.CancelButton = cancel;
                    Theme.StyleTree(f);
                    // Enter presses OK and Escape presses Cancel through AcceptButton and
                    // CancelButton. The text is read before the using block disposes the box.
                    return f.ShowDialog(owner) == DialogResult.OK ? t.Text : null;
                }
            }
        }
    }
}
