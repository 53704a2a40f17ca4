/*
 * Builds the main window, which holds a metal-detector view and a weight-checker view stacked in
 * the same area, a tools menu, and a status chip on the tab strip that reports the network
 * receiver. The constructor loads the saved design, copies it into Theme and starts NetSync and
 * HmiMonitor before it creates any control. It themes the finished control tree and then
 * translates it. A one-second timer drives the weight view's tick and refreshes the chip. Tool
 * windows are owned by this form and kept to one per type. Closing the form stops the timer and
 * NetSync.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace LorveLix {
    // 메인 창: 금속 검출기 · 중량 선별기 탭, 도구 메뉴, 수신 상태 칩.
    internal class Form1 : Form {
        static string T(string k) { return Lang.T(k); }

        // 금속 로그 이름: 날짜 6자리, "_", 기기번호 2자리, 6자리 (예 261201_03000000.CSV)
        static readonly Regex csvName = new Regex(@"^[0-9]{6}_([0-9]{2})[0-9]{6}\.csv$", RegexOptions.IgnoreCase);

        MenuStrip menu;
        TabStrip tabs;
        MetalView metal;
        WeightView weight;
        Timer timer;

        public Form1() {
            // Design has to be loaded before Theme.Dark is copied from it and before any control
            // is styled with Theme colors.
            Design.Load();
            Theme.Dark = Design.Dark;
            NetSync.LoadSettings();
            NetSync.Start();
            HmiMonitor.Start();

            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The size is capped at 1400×860 but shrunk to leave 40 and 60 pixels of the working
            // area; for example, a 1366×728 working area gives 1326×668.
            ClientSize = new Size(Math.Min(1400, wa.Width - 40), Math.Min(860, wa.Height - 60));
            MinimumSize = new Size(1000, 640);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            Text = T("생산 기록 관리");

            menu = new MenuStrip();
            ToolStripMenuItem tools = new ToolStripMenuItem("도구");
            // Menu items take the forms' TitleKey as their text, and the later Lang.Apply call
            // records that text as their key.
            tools.DropDownItems.Add(HmiUpdateForm.TitleKey, null, (a, b) => ShowTool(() => new HmiUpdateForm()));
            tools.DropDownItems.Add(NetStatusForm.TitleKey, null, (a, b) => ShowNetStatus());
            tools.DropDownItems.Add(DesignForm.TitleKey, null, (a, b) => ShowTool(() => new DesignForm(this)));
            menu.Items.Add(tools);
            Controls.Add(menu);
            MainMenuStrip = menu;

            tabs = new TabStrip("금속 검출기", "중량 선별기");
            tabs.Pills = true;
            tabs.Glyphs = new Viz.Glyph[] { Viz.GlyphMetal, Viz.GlyphWeigher };
            tabs.TabColors = new Color[] { Viz.Metal, Viz.TabWeigher };
            // The strip is placed at the menu's current height, so the menu must be added first.
            tabs.SetBounds(0, menu.Height, ClientSize.Width, 52);
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tabs.SelectedChanged += (a, b) => ShowTab();
            tabs.ChipClick += (a, b) => ShowNetStatus();
            Controls.Add(tabs);

            // Both views get the same rectangle below the tabs, and only one is visible at a time,
            // starting with the metal view.
            Rectangle area = new Rectangle(0, tabs.Bottom, ClientSize.Width, ClientSize.Height - tabs.Bottom);
            metal = new MetalView();
            metal.Bounds = area;
            metal.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(metal);

            weight = new WeightView();
            weight.Bounds = area;
            weight.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            weight.Visible = false;
            Controls.Add(weight);
            weight.Build();

            // StyleTree recolors every control first, and AfterTheme then reapplies each view's
            // own colors, such as the metal view's accent print button; doing it the other way
            // round would lose those colors.
            Theme.StyleTree(this);
            weight.AfterTheme();
            metal.AfterTheme();
            // Runs after every control exists, so each label, button and menu item records its
            // current text as its key.
            Lang.Apply(this);
            UpdateChip();

            timer = new Timer();
            timer.Interval = 1000;
            // The chip is refreshed every second, so port errors and machine counts show up
            // without any event from NetSync.
            timer.Tick += (a, b) => { weight.Tick(); UpdateChip(); };
            timer.Start();
            // 금속 로그는 창이 뜬 뒤 백그라운드에서 읽는다.
            Load += (a, b) => metal.Reload();
            FormClosed += (a, b) => { timer.Stop(); NetSync.Stop(); };
        }

        void ShowTab() {
            // Index 1 is the weight view, and any other index shows the metal view; weight.Open
            // runs every time the weight tab is shown.
            bool w = tabs.Selected == 1;
            metal.Visible = !w;
            weight.Visible = w;
            if (w) weight.Open();
        }

        // 수신 상태: 포트와 본 장비 수, 꺼짐, 또는 포트 오류 (네트워크 상태 창의 상태 줄과 같은 색).
        void UpdateChip() {
            string err = NetSync.ListenError;
            // A disabled receiver is reported before any listen error, and the third branch counts
            // NetSync.Machines() on every tick.
            if (!NetSync.Enabled) tabs.SetChip(T("수신 꺼짐"), Theme.Muted);
            else if (err != null) tabs.SetChip(Lang.F("포트를 열지 못했습니다: {0}", err), Theme.Danger);
            else tabs.SetChip(Lang.F("수신 대기 중 (포트 {0}) · 장비 {1}대", NetSync.Port, NetSync.Machines().Count), Theme.Muted);
        }

        void ShowNetStatus() {
            ShowTool(() => new NetStatusForm(this));
        }

        // 도구 창은 하나씩만 띄운다. 이미 열려 있으면 앞으로 가져온다.
        void ShowTool<TForm>(Func<TForm> make) where TForm : Form {
            // Matches by form type, so a second request for the same tool activates the open
            // window, and make is never called in that case.
            foreach (Form f in OwnedForms) {
                if (f is TForm) { f.Activate(); return; }
            }
            // Showing with this form as owner puts the window in OwnedForms, and that is what the
            // loop above searches.
            make().Show(this);
        }

        /// <summary>
        /// Saves the choice and then restyles every open form, not only this one; the metal view is
        /// rearranged because Design.Layout changes its layout.
        /// </summary>
        public void SetDesign(bool dark, int layout) {
            Design.Dark = dark;
            Design.Layout = layout;
            Design.Save();
            Theme.Dark = dark;
            foreach (Form f in Application.OpenForms) Theme.StyleTree(f);
            weight.AfterTheme();
            metal.AfterTheme();
            metal.Arrange();
        }

        /// <summary>
        /// Returns false when a read is already running, in which case nothing new starts.
        /// </summary>
        public bool ReloadAllLogs() {
            return metal.Reload();
        }

        public void ShowMetalTab() {
            tabs.SetSelected(0);
        }

        /// <summary>
        /// Only the file name is matched, so folders don't matter; the result is the two-digit
        /// group, or null when the name doesn't fit the pattern.
        /// </summary>
        public static string UnitFromCsvName(string path) {
            Match m = csvName.Match(Path.GetFileName(path));
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
