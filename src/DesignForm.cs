/*
 * A dialog for picking a theme and a screen layout through two rows of two ChoiceCards. Each
 * card's Picked handler calls Pick, which hands the full pair to the owning Form1 through
 * SetDesign and then marks the chosen cards again from Theme.Dark and Design.Layout.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorveLix {
    // 화면 디자인: 테마(라이트/다크)와 화면 구성(기록 중심/요약 중심)을 고른다.
    internal class DesignForm : Form {
        public const string TitleKey = "화면 디자인";

        private readonly Form1 owner;
        private Label titleTheme;
        private Label titleLayout;
        private ChoiceCard[] themes;
        private ChoiceCard[] layouts;
        private InfoText note;
        private Button buttonClose;

        public DesignForm(Form1 owner) {
            this.owner = owner;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Fixed 468 by 452 client area. Two 204-pixel cards per row, at x 20 and 244, leave
            // 20-pixel margins on both sides.
            ClientSize = new Size(468, 452);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            ShowIcon = false;
            ShowInTaskbar = false;

            titleTheme = new Label();
            titleTheme.Text = "테마";
            titleTheme.Tag = "cardtitle";
            titleTheme.AutoSize = true;
            titleTheme.Location = new Point(20, 16);
            Controls.Add(titleTheme);

            themes = new ChoiceCard[2];
            themes[0] = new ChoiceCard(ChoiceCard.ThemeLight, "라이트");
            themes[1] = new ChoiceCard(ChoiceCard.ThemeDark, "다크");

            titleLayout = new Label();
            titleLayout.Text = "화면 구성";
            titleLayout.Tag = "cardtitle";
            titleLayout.AutoSize = true;
            titleLayout.Location = new Point(20, 198);
            Controls.Add(titleLayout);

            layouts = new ChoiceCard[Design.LayoutCount];
            layouts[0] = new ChoiceCard(ChoiceCard.LayoutRecords, "기록 중심");
            layouts[1] = new ChoiceCard(ChoiceCard.LayoutSummary, "요약 중심");

            // The loop count of 2 must match both arrays. Layouts has Design.LayoutCount entries,
            // so adding a layout also means extending its initializers and this loop.
            for (int i = 0; i < 2; i++) {
                // idx copies i for the delegates. Capturing i itself would leave every handler
                // seeing its final value, 2.
                int idx = i;
                themes[i].SetBounds(20 + i * 224, 46, 204, 138);
                Controls.Add(themes[i]);
                // A theme card keeps the current layout and a layout card keeps the current dark
                // flag, so each pick changes only one setting.
                themes[i].Picked += delegate { Pick(idx == 1, Design.Layout); };
                layouts[i].SetBounds(20 + i * 224, titleLayout.Top + 30, 204, 138);
                Controls.Add(layouts[i]);
                layouts[i].Picked += delegate { Pick(Theme.Dark, idx); };
            }
            note = new InfoText();
            note.BackColor = Theme.Ground;
            // The note and the close button sit 10 pixels below the layout cards, whose bottom
            // edge is at 366.
            note.SetBounds(20, layouts[0].Bottom + 10, 328, 30);
            Controls.Add(note);
            buttonClose = new Button();
            buttonClose.Text = "닫기";
            buttonClose.Size = new Size(90, 32);
            buttonClose.Location = new Point(ClientSize.Width - 20 - 90, layouts[0].Bottom + 10);
            buttonClose.Click += delegate { Close(); };
            Controls.Add(buttonClose);
            CancelButton = buttonClose;
            // Styling and texts are applied only after all controls exist, and Sync then marks the
            // cards for the current design.
            Theme.StyleTree(this);
            Relang();
            Sync();
        }

        private void Pick(bool dark, int layout) {
            // Sync reads the selection back from Theme.Dark and Design.Layout instead of using the
            // arguments, so the marks show whatever state SetDesign leaves.
            owner.SetDesign(dark, layout);
            Sync();
        }

        private void Sync() {
            themes[0].Chosen = !Theme.Dark;
            themes[1].Chosen = Theme.Dark;
            for (int i = 0; i < layouts.Length; i++) { layouts[i].Chosen = Design.Layout == i; }
            // Invalidate(true) also repaints the child controls, so every card redraws.
            Invalidate(true);
        }

        public void Relang() {
            Lang.Apply(this);
            Text = Lang.T(TitleKey);
            note.Value = Lang.T("화면 구성은 금속 검출기 화면에 적용됩니다");
            Invalidate(true);
        }
    }
}
