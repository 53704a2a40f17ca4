/*
 * Shows the network listener's state and every machine reporting over the network, as a grid and
 * as a board, refreshed once a second by Tick from NetSync.Machines(). ApplySettings validates the
 * port, saves the settings and restarts the listener. A history pull runs HmiHistory.Pull on a
 * background thread and sends its progress and result back to the UI thread through Post. The
 * pulling and pullText fields are shared between StartPull, its callbacks and Tick. seenLogs
 * snapshots NetSync.LogChanges so that Tick can highlight the reload button when new logs arrive,
 * and Reload asks the owner form to reread them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace LorveLix {
    // 네트워크 수신 · 장비 상태
    // 장비들이 이더넷으로 올리는 이력을 받아 장비별로 보여 준다.
    internal class NetStatusForm : Form {
        /// <summary>
        /// Lookup key, not display text: Relang passes it through Lang.T to set the window title.
        /// </summary>
        public const string TitleKey = "네트워크 수신 · 장비 상태";
        static string T(string k) { return Lang.T(k); }

        /// <summary>
        /// Used only by Reload, which asks this form to reread logs and switch tabs.
        /// </summary>
        readonly Form1 owner;

        CheckBox checkEnable;
        Label labelPort;
        TextBox textPort;
        Button buttonApply;
        Button buttonReload;
        Button buttonFind;
        Button buttonPull;

        InfoText textState;
        Label titleMachines, titleBoard;
        DataGridView gridMachines;
        Theme.CardPanel cardMachines;
        MachineBoard board;
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// Snapshot of NetSync.LogChanges taken at open and after a successful reload; Tick colours
        /// the reload button when the counter has moved past it.
        /// </summary>
        int seenLogs;
        /// <summary>
        /// Blocks a second pull while one is running; set in StartPull and cleared only in the
        /// posted completion callback.
        /// </summary>
        bool pulling;
        /// <summary>
        /// While non-empty, it replaces the listener status line in Tick; an empty string means
        /// show the normal status.
        /// </summary>
        string pullText = "";

        // 금속 검출 / 탈산소제 누락 칸
        const int MetalColumn = 7;

        /// <summary>
        /// Build must run before StyleTree and StyleGrid because they style controls that Build
        /// creates; Relang then lays out and fills the view once, so content appears before the
        /// first timer tick.
        /// </summary>
        public NetStatusForm(Form1 owner) {
            this.owner = owner;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1140, 790);
            MinimumSize = new Size(920, 600);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            ShowIcon = false;
            ShowInTaskbar = false;
            // Taking the snapshot here makes the reload button start in its normal colour, so only
            // logs that change after opening highlight it.
            seenLogs = NetSync.LogChanges;

            Build();
            Theme.StyleTree(this);
            Viz.StyleGrid(gridMachines);
            Relang();
            Tick();
            HmiMonitor.Sweep();

            // A WinForms timer raises Tick on the UI thread, so Tick can touch controls without
            // marshalling.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += (a, b) => Tick();
            timer.Start();
            // The timer is stopped and disposed with the form so Tick never runs against a closed
            // window.
            FormClosed += (a, b) => { timer.Stop(); timer.Dispose(); };
        }

        /// <summary>
        /// Builds the controls and places the two cards; the top-row controls and the pull and find
        /// buttons get their positions later in Reflow, because their widths depend on the
        /// translated text.
        /// </summary>
        void Build() {
            int w = ClientSize.Width, h = ClientSize.Height;
            int pad = 20;

            checkEnable = new CheckBox();
            checkEnable.Text = "수신 사용";
            checkEnable.AutoSize = true;
            checkEnable.Checked = NetSync.Enabled;
            Controls.Add(checkEnable);

            labelPort = new Label();
            labelPort.Text = "포트";
            labelPort.AutoSize = true;
            Controls.Add(labelPort);

            textPort = new TextBox();
            textPort.Size = new Size(70, 25);
            textPort.Text = NetSync.Port.ToString(CultureInfo.InvariantCulture);
            textPort.MaxLength = 5;
            Controls.Add(textPort);

            buttonApply = new Button();
            buttonApply.Text = "적용";
            buttonApply.Size = new Size(80, 30);
            Controls.Add(buttonApply);
            buttonApply.Click += (a, b) => ApplySettings();

            textState = new InfoText();
            textState.BackColor = Theme.Ground;
            textState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(textState);

            buttonReload = new Button();
            buttonReload.Text = "금속검출 기록 다시 읽기";
            buttonReload.Size = new Size(260, 30);
            buttonReload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonReload);
            buttonReload.Click += (a, b) => Reload();

            titleMachines = new Label();
            titleMachines.Text = "장비 현황";
            titleMachines.Tag = "cardtitle";
            titleMachines.AutoSize = true;
            titleMachines.Location = new Point(pad, 58);
            Controls.Add(titleMachines);

            buttonPull = new Button();
            buttonPull.Text = "이력 가져오기";
            buttonPull.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonPull);
            buttonPull.Click += (a, b) => PullSelected();

            buttonFind = new Button();
            buttonFind.Text = "HMI 찾기";
            buttonFind.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(buttonFind);
            buttonFind.Click += (a, b) => HmiMonitor.Sweep();

            gridMachines = new DataGridView();
            // Columns are named c0..c9 by their position. Their order must match the vals array in
            // Tick, and MetalColumn (7) points at the metal detection column.
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "기기번호");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "주소");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "상태");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "제품");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "전체");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "정상");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "중량 NG");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "금속 검출");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "현재 중량");
            gridMachines.Columns.Add("c" + gridMachines.Columns.Count, "마지막 수신");
            // Relative weights, one per column in order; the metal column's weight is changed
            // again by Tick.
            int[] wts = { 70, 110, 90, 150, 70, 70, 80, 110, 90, 110 };
            for (int i = 0; i < wts.Length; i++) gridMachines.Columns[i].FillWeight = wts[i];

            cardMachines = new Theme.CardPanel();
            cardMachines.Location = new Point(pad, 86);
            // Card spans the client width minus padding on both sides, e.g. 1140 - 40 = 1100
            // pixels.
            cardMachines.Size = new Size(w - pad * 2, 128);
            cardMachines.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gridMachines.Location = new Point(2, 2);
            // The grid is inset 2 pixels inside the card so the frame drawn in OnPaint stays
            // visible around it.
            gridMachines.Size = new Size(cardMachines.Width - 4, cardMachines.Height - 5);
            gridMachines.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            cardMachines.Controls.Add(gridMachines);
            Controls.Add(cardMachines);

            titleBoard = new Label();
            titleBoard.Text = "기기별 상태";
            titleBoard.Tag = "cardtitle";
            titleBoard.AutoSize = true;
            titleBoard.Location = new Point(pad, 228);
            Controls.Add(titleBoard);

            board = new MachineBoard();
            board.Location = new Point(pad - 2, 256);
            // The board fills from y 256 down to 12 pixels above the bottom: at the start size
            // that is 790 - 256 - 12 = 522 high and 1104 wide.
            board.Size = new Size(w - pad * 2 + 4, h - 256 - 12);
            board.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(board);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The card frame is drawn on the form's own surface around cardMachines' bounds, not
            // by the panel itself.
            if (cardMachines != null) Viz.Card(e.Graphics, cardMachines.Bounds, true);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Repaints after a resize so the card frame drawn in OnPaint follows the anchored
            // card's new bounds.
            Invalidate();
        }

        /// <summary>
        /// Lays out the top row left to right, moving x past each control. Button widths come from
        /// the measured text plus a margin, with a floor, e.g. the apply button is max(72, text
        /// width + 26).
        /// </summary>
        void Reflow() {
            int pad = 20, top = 14;
            int x = pad;
            checkEnable.Location = new Point(x, top + 5); x += checkEnable.PreferredSize.Width + 22;
            labelPort.Location = new Point(x, top + 7); x += labelPort.PreferredWidth + 8;
            textPort.Location = new Point(x, top + 3); x += textPort.Width + 10;
            int aw = Math.Max(72, TextRenderer.MeasureText(buttonApply.Text, buttonApply.Font).Width + 26);
            buttonApply.SetBounds(x, top, aw, 30); x += aw + 16;

            int rw = Math.Max(120, TextRenderer.MeasureText(buttonReload.Text, buttonReload.Font).Width + 30);
            buttonReload.SetBounds(ClientSize.Width - pad - rw, top, rw, 30);
            // The status text fills the gap between the apply button and the right-anchored reload
            // button; if the window is too narrow for that, it keeps a 40-pixel minimum width.
            textState.SetBounds(x, top + 1, Math.Max(40, buttonReload.Left - 12 - x), 28);

            int pw = Math.Max(110, TextRenderer.MeasureText(buttonPull.Text, buttonPull.Font).Width + 30);
            int fw = Math.Max(90, TextRenderer.MeasureText(buttonFind.Text, buttonFind.Font).Width + 30);
            buttonPull.SetBounds(ClientSize.Width - pad - pw, 52, pw, 28);
            // The find button sits 10 pixels left of the pull button, both right-aligned on the
            // card title row.
            buttonFind.SetBounds(buttonPull.Left - 10 - fw, 52, fw, 28);
        }

        /// <summary>
        /// Lang.Apply swaps the control texts; Reflow then re-measures the button widths, and Tick
        /// rebuilds the texts it composes itself (status, metal header, board message).
        /// </summary>
        public void Relang() {
            Lang.Apply(this);
            Text = T(TitleKey);
            Reflow();
            Tick();
            Invalidate(true);
        }

        void ApplySettings() {
            int port;
            // Ports below 1024 or unparsable input are rejected before anything changes, so
            // NetSync keeps its old values.
            if (!int.TryParse(textPort.Text.Trim(), out port) || port < 1024 || port > 65535) {
                MessageBox.Show(this, T("포트는 1024 ~ 65535 사이로 넣으세요"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            NetSync.Enabled = checkEnable.Checked;
            NetSync.Port = port;
            // Settings are saved before the listener restarts with the new port. A failed save is
            // told, and the listener still restarts with the new values for this run.
            if (!NetSync.SaveSettings())
                MessageBox.Show(this, T("설정을 저장하지 못했습니다"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            NetSync.Start();
            // Refreshes right away instead of waiting up to a second for the timer.
            Tick();
        }

        void Tick() {
            // Returns until Build has created the controls.
            if (board == null) return;
            string state;
            if (!NetSync.Enabled) state = T("수신 꺼짐");
            else if (NetSync.ListenError != null) state = Lang.F("포트를 열지 못했습니다: {0}", NetSync.ListenError);
            else state = Lang.F("수신 대기 중 (포트 {0}) · 이 PC 주소: {1}", NetSync.Port, NetSync.MyAddresses());
            // An active pull's progress text takes the place of the listener status.
            if (pullText != "") state = pullText;
            textState.Value = state;
            // Red only when the listen error is actually shown, i.e. no pull text, receiving
            // enabled and an error present.
            textState.ForeColor = pullText == "" && NetSync.Enabled && NetSync.ListenError != null ? Theme.Danger : Theme.Muted;

            var machines = NetSync.Machines();

            // Counts machines that report a metal NG value, split by MachineBoard.IsDeox. With no
            // deox machines the header is metal detection, with only deox machines it is the
            // deox-missing text, and with both it joins the two and widens the column from 110 to
            // 190.
            int metalCount = 0, deoxCount = 0;
            foreach (var m in machines) {
                if (NetSync.JsonValue(m.Json, "metal", "ng") == "") continue;
                if (MachineBoard.IsDeox(m)) deoxCount++; else metalCount++;
            }
            string head = deoxCount == 0 ? T("금속 검출")
                : metalCount == 0 ? T("탈산소제 누락")
                : T("금속 검출") + " / " + T("탈산소제 누락");
            // Headers and weights are compared before being set so that the once-a-second tick
            // does not re-apply unchanged values.
            if (gridMachines.Columns[MetalColumn].HeaderText != head)
                gridMachines.Columns[MetalColumn].HeaderText = head;
            float metalWidth = deoxCount > 0 && metalCount > 0 ? 190 : 110;
            if (gridMachines.Columns[MetalColumn].FillWeight != metalWidth)
                gridMachines.Columns[MetalColumn].FillWeight = metalWidth;

            // Any change in the machine count clears and recreates all rows; otherwise rows are
            // reused, with row i matched to machines[i].
            if (gridMachines.Rows.Count != machines.Count) gridMachines.Rows.Clear();
            while (gridMachines.Rows.Count < machines.Count) gridMachines.Rows.Add();

            for (int i = 0; i < machines.Count; i++) {
                var m = machines[i];
                bool lost = MachineBoard.IsLost(m);
                string status = lost ? T("끊김") : MachineBoard.IsRunning(m) ? T("운전") : T("정지");
                if (m.Conflict) status += " · " + T("기기번호 겹침");
                // Product number and name are joined and trimmed, so a missing part leaves no
                // stray space.
                string product = (NetSync.JsonValue(m.Json, "product", "no") + " " + NetSync.JsonValue(m.Json, "product", "name")).Trim();
                int under, over;
                // A missing or unparsable count leaves 0, so under + over still adds up.
                int.TryParse(NetSync.JsonValue(m.Json, "weight", "underCount"), out under);
                int.TryParse(NetSync.JsonValue(m.Json, "weight", "overCount"), out over);
                double cur;
                // The current weight is divided by 1000 and shown with one decimal in invariant
                // culture, e.g. 12345 becomes "12.3 g"; an unparsable value shows an empty cell.
                string curText = double.TryParse(NetSync.JsonValue(m.Json, "weight", "current"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out cur)
                    ? (cur / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " g" : "";
                // Order matches the grid columns. The weight NG cell stays empty when no good
                // count is reported; otherwise it is under + over, e.g. 3 + 2 gives "5".
                object[] vals = new object[] {
                    m.Unit, m.Ip, status, product,
                    NetSync.JsonValue(m.Json, null, "total"),
                    NetSync.JsonValue(m.Json, "weight", "good"),
                    NetSync.JsonValue(m.Json, "weight", "good") == "" ? "" : (under + over).ToString(),
                    NetSync.JsonValue(m.Json, "metal", "ng"),
                    curText,
                    m.Seen.ToString("HH:mm:ss"),
                };
                var row = gridMachines.Rows[i];
                for (int c = 0; c < vals.Length; c++) {
                    // Only cells whose value differs are written, which avoids repainting
                    // unchanged cells every second.
                    if (!Equals(row.Cells[c].Value, vals[c])) row.Cells[c].Value = vals[c];
                }
                // Lost or unit-number-conflicting machines are shown in red, including when the
                // row is selected.
                Color fg = lost || m.Conflict ? Theme.Danger : Theme.Text;
                if (row.DefaultCellStyle.ForeColor != fg) row.DefaultCellStyle.ForeColor = row.DefaultCellStyle.SelectionForeColor = fg;
            }

            // Message the board shows when no machine is listed; when receiving is on, it tells
            // the user which address and port to enter on the device.
            string empty = NetSync.Enabled
                ? Lang.F("아직 연결된 장비가 없습니다. 장비 단말기(COMBI 모니터)의 정보 화면 「{0}」 에서 「{1}」 를 켜고 이 PC 의 주소({2})와 포트({3})를 넣어 주세요.", T("외부 연동"), T("관리 PC 로 기록 보내기"), NetSync.MyAddresses(), NetSync.Port)
                : T("수신 꺼짐");
            board.SetMachines(machines, empty);

            // The accent colour signals that NetSync.LogChanges has moved since seenLogs, i.e.
            // there are logs to reload.
            Color rc = NetSync.LogChanges != seenLogs ? Theme.Accent : Theme.Text;
            if (buttonReload.ForeColor != rc) buttonReload.ForeColor = rc;
        }

        /// <summary>
        /// Uses the machine on the current grid row if its Kind is "hmi"; otherwise it falls back
        /// to the single HMI if there is exactly one, and asks the user to pick when there are none
        /// or several. The row index is mapped into a fresh Machines() list.
        /// </summary>
        void PullSelected() {
            if (pulling) return;
            var machines = NetSync.Machines();
            int idx = gridMachines.CurrentRow != null ? gridMachines.CurrentRow.Index : -1;
            NetSync.Machine m = idx >= 0 && idx < machines.Count ? machines[idx] : null;
            if (m == null || m.Kind != "hmi") {
                var hmis = machines.FindAll(x => x.Kind == "hmi");
                if (hmis.Count != 1) {
                    MessageBox.Show(this, T("이력을 가져올 라즈베리파이 HMI 를 목록에서 고르세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                m = hmis[0];
            }
            StartPull(m, true);
        }

        void StartPull(NetSync.Machine m, bool mayAsk) {
            var dev = new HmiUpdate.Device { Ip = m.Ip };
            int unit;
            // A unit that does not parse leaves 0 in dev.Unit.
            int.TryParse(m.Unit, out unit);
            dev.Unit = unit;
            // The password is read on the UI thread before the worker starts, so a later change
            // does not affect this pull.
            string pass = HmiUpdate.SshPass;

            // The UI state is set before the thread starts; Tick shows pullText immediately and
            // the button stays disabled until completion.
            pulling = true;
            buttonPull.Enabled = false;
            pullText = m.Ip + "  " + T("이력 가져오기");
            Tick();

            // Background thread so the UI stays responsive; it touches no controls itself, and all
            // progress and results go through Post.
            new Thread(() => {
                string err = "";
                bool auth = false;
                HmiHistory.Result r = null;
                try {
                    r = HmiHistory.Pull(dev, pass, step => Post(() => { pullText = m.Ip + "  " + step; Tick(); }));
                } catch (Exception ex) {
                    err = ex.Message;
                    auth = HmiUpdate.IsAuthError(ex);
                }
                Post(() => {
                    pulling = false;
                    buttonPull.Enabled = true;
                    pullText = "";
                    Tick();
                    // After an authentication failure, asks for the password once and retries with
                    // mayAsk false; a second failure then falls through to the error message
                    // instead of prompting again. A cancelled or empty answer ends the pull
                    // silently.
                    if (auth && mayAsk) {
                        string p = HmiUpdateForm.PasswordBox.Ask(this,
                            Lang.F("장비의 pi 계정 암호를 넣어 주세요 ({0})", m.Ip), Text);
                        if (!string.IsNullOrEmpty(p)) { HmiUpdate.SshPass = p; StartPull(m, false); }
                        return;
                    }
                    if (err != "") {
                        MessageBox.Show(this, T("이력을 가져오지 못했습니다") + " : " + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Bumping LogChanges makes the reload button turn accent on the next Tick; the
                    // counters are only raised when the pull changed something.
                    if (r.Changed > 0) {
                        Interlocked.Increment(ref NetSync.LogChanges);
                        Interlocked.Increment(ref NetSync.EventChanges);
                    }
                    MessageBox.Show(this,
                        Lang.F("이력을 가져왔습니다 — 기기번호 {0} : 운영이력 {1}일({2}건), 금속검출 기록 {3}일", r.Unit, r.Days, r.Events, r.MetalDays) + "\r\n\r\n" +
                        Lang.F("메인 창의 「{0}」 · 「{1}」 탭에서 볼 수 있습니다.", T("금속 검출기"), T("중량 선별기")),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Marshals work onto the UI thread and drops it once the form is disposed; BeginInvoke
        /// failures, such as the window closing between the check and the call, are swallowed.
        /// </summary>
        void Post(MethodInvoker m) {
            if (IsDisposed) return;
            try { BeginInvoke(m); } catch (Exception) { }
        }

        // 메인 창에서 이력을 다시 읽고, 되면 금속 검출기 탭을 열고 이 창을 닫는다.
        void Reload() {
            // On success, the snapshot is updated before closing so the counter state is marked as
            // seen; on failure the window stays open and nothing is changed.
            if (owner.ReloadAllLogs()) {
                seenLogs = NetSync.LogChanges;
                owner.ShowMetalTab();
                Close();
            } else {
                MessageBox.Show(this, T("지금은 다시 읽을 수 없습니다. 잠시 뒤에 다시 하세요."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
