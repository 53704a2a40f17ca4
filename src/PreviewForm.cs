/*
 * Shows print output in a custom preview dialog. Render runs a PrintDocument through a
 * PreviewPrintController to collect the page images, and ShowPreview does this behind a wait
 * cursor before opening the form modally. The form stacks a toolbar, an optional note bar and a
 * PageView that fills the rest. Toolbar buttons and keys drive the view, and its StateChanged
 * event calls ShowState to refresh the labels and button states. The print button only invokes the
 * supplied callback.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Timers;
using System.Windows.Forms;

namespace LorveLix {
    /// <summary>
    /// 인쇄 미리보기 창. 페이지를 그림으로 렌더링해 직접 그리는 자체 창이다 (PreviewPageInfo 사용).
    /// </summary>
    internal class PreviewForm : Form {
        private readonly PreviewPageInfo[] pages;
        private readonly Action printAction;
        private readonly string docName;

        private Panel bar;
        private Button buttonPrint, buttonPrev, buttonNext;
        private Button buttonFitPage, buttonFitWidth, buttonMinus, buttonPlus, buttonClose;
        private InfoText textPage, textZoom;
        private PageView view;
        private readonly string note;
        private Panel noteBar;
        private const int BarH = 52;
        private const int NoteH = 36;

        /// <summary>해당 PrintDocument를 미리보기 전용 컨트롤러로 그려 페이지 정보를 얻는다.</summary>
        public static PreviewPageInfo[] Render(PrintDocument doc) {
            // The existing controller is saved and then restored in finally, so the document still
            // prints normally afterwards, even when Print throws.
            PrintController prev = doc.PrintController;
            PreviewPrintController controller = new PreviewPrintController();
            controller.UseAntiAlias = true;
            try {
                doc.PrintController = controller;
                // Print runs the document's print events into the preview controller, which keeps
                // each page as an image instead of sending it to a printer.
                doc.Print();
                return controller.GetPreviewPageInfo();
            } finally {
                doc.PrintController = prev;
            }
        }

        public static void ShowPreview(Form owner, PrintDocument doc, string docName, Action printAction, string note = null) {
            PreviewPageInfo[] pages;
            Cursor prev = owner.Cursor;
            // The owner's cursor is restored on both the error path and the success path before
            // any dialog appears.
            owner.Cursor = Cursors.WaitCursor;
            try {
                pages = Render(doc);
            } catch (Exception ex) {
                owner.Cursor = prev;
                // A rendering failure shows its message and returns without opening the preview.
                MessageBox.Show(
                    owner, ex.Message, Lang.T("인쇄미리보기"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            owner.Cursor = prev;
            // The form is disposed once the modal dialog closes.
            using (PreviewForm form = new PreviewForm(pages, docName, printAction, note)) {
                form.ShowDialog(owner);
            }
        }

        private PreviewForm(PreviewPageInfo[] pages, string docName, Action printAction, string note) {
            // Null pages become an empty array and an empty note becomes null, so later code only
            // needs to check pages.Length and note != null.
            this.pages = pages ?? new PreviewPageInfo[0];
            this.docName = docName ?? "";
            this.printAction = printAction;
            this.note = String.IsNullOrEmpty(note) ? null : note;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // At most 1000 by 980, and never larger than the working area of the screen under the
            // cursor minus 80 pixels. MinimumSize stops the form going below 640 by 480.
            ClientSize = new Size(Math.Min(1000, wa.Width - 80), Math.Min(980, wa.Height - 80));
            MinimumSize = new Size(640, 480);
            BackColor = Theme.Ground;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            ShowIcon = false;
            ShowInTaskbar = false;
            KeyPreview = true;

            bar = new Panel();
            bar.Location = new Point(0, 0);
            bar.Size = new Size(ClientSize.Width, BarH);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(bar);

            // Buttons are created at a placeholder size. Reflow sets their real positions and
            // widths.
            buttonPrint = Btn("인쇄"); buttonPrint.Name = "buttonPreviewPrint";
            buttonPrev = Btn("◀");
            buttonNext = Btn("▶");
            textPage = Info(ContentAlignment.MiddleCenter);
            buttonFitPage = Btn("쪽 맞춤");
            buttonFitWidth = Btn("폭 맞춤");
            buttonMinus = Btn("−");
            buttonPlus = Btn("+");
            textZoom = Info(ContentAlignment.MiddleCenter);
            buttonClose = Btn("닫기");

            // 결과 정보 바(있을 때만): 도구 모음 아래에 가로로 깔린다.
            int viewTop = BarH;
            // The note bar is created only when a note was given, and it pushes the page view down
            // by NoteH.
            if (this.note != null) {
                noteBar = new Panel();
                noteBar.Location = new Point(0, BarH);
                noteBar.Size = new Size(ClientSize.Width, NoteH);
                noteBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(noteBar);
                noteBar.Paint += delegate(object s, PaintEventArgs e) {
                    using (SolidBrush fill = new SolidBrush(Theme.AccentDim)) {
                        e.Graphics.FillRectangle(fill, noteBar.ClientRectangle);
                    }
                    using (SolidBrush mark = new SolidBrush(Theme.Accent)) {
                        e.Graphics.FillRectangle(mark, 0, 0, 4, noteBar.Height);
                    }
                    using (Pen line = new Pen(Theme.Line)) {
                        e.Graphics.DrawLine(line, 0, noteBar.Height - 1, noteBar.Width, noteBar.Height - 1);
                    }
                    // The text starts 20 pixels in, past the 4-pixel accent stripe. It is cut with
                    // an ellipsis when too long, and NoPrefix keeps '&' literal.
                    TextRenderer.DrawText(
                        e.Graphics, this.note, Font, new Rectangle(20, 0, noteBar.Width - NoteH, noteBar.Height - 1),
                        Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                };
                // Repaints on resize so the ellipsis is worked out again for the new width.
                noteBar.Resize += delegate { noteBar.Invalidate(); };
                viewTop += NoteH;
            }

            view = new PageView(this.pages);
            view.Location = new Point(0, viewTop);
            // The view fills the space under the bars and is anchored on all sides, so it follows
            // the form's size.
            view.Size = new Size(ClientSize.Width, ClientSize.Height - viewTop);
            view.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(view);

            buttonPrint.Click += delegate { if (this.printAction != null) { this.printAction(); } };
            buttonPrev.Click += delegate { view.GoToPage(view.CurrentPage - 1); };
            buttonNext.Click += delegate { view.GoToPage(view.CurrentPage + 1); };
            buttonFitPage.Click += delegate { view.SetFit(0); };
            buttonFitWidth.Click += delegate { view.SetFit(1); };
            buttonMinus.Click += delegate { view.ZoomStep(-1); };
            buttonPlus.Click += delegate { view.ZoomStep(1); };
            buttonClose.Click += delegate { Close(); };
            view.StateChanged += delegate { ShowState(); };

            bar.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen line = new Pen(Theme.Line)) {
                    e.Graphics.DrawLine(line, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
            };
            bar.Resize += delegate { Reflow(); };
            Theme.StyleTree(this);
            // These settings come after Theme.StyleTree, so they win over any styling it gave the
            // print button.
            buttonPrint.BackColor = Theme.Accent;
            buttonPrint.ForeColor = Color.White;
            buttonPrint.FlatAppearance.BorderSize = 0;
            buttonPrint.FlatAppearance.MouseOverBackColor = Color.FromArgb(32, 158, 216);
            buttonPrint.FlatAppearance.MouseDownBackColor = Color.FromArgb(11, 111, 160);
            buttonPrint.Image = Theme.Icons.Printer(Color.White);
            buttonPrint.TextImageRelation = TextImageRelation.ImageBeforeText;
            Lang.Apply(this);
            Text = Lang.T("인쇄미리보기") + (this.docName.Length > 0 ? "  —  " + this.docName : "");
            // Sets the initial layout and labels. Afterwards, Reflow runs on every bar resize and
            // ShowState on every view state change.
            Reflow();
            ShowState();
            // Focus moves to the view only once the window is visible.
            Shown += delegate { view.Focus(); };
        }

        private Button Btn(string text) {
            Button b = new Button();
            b.Text = text;
            b.Size = new Size(40, 32);
            bar.Controls.Add(b);
            return b;
        }

        private InfoText Info(ContentAlignment align) {
            InfoText t = new InfoText();
            t.Align = align;
            t.ForeColor = Theme.Text;
            t.BackColor = Theme.Panel;
            t.Size = new Size(70, 32);
            bar.Controls.Add(t);
            return t;
        }

        private void Reflow() {
            int x = 16, y = 10;
            // place puts a control at the running x with a height of 32, then advances x by its
            // width plus the gap after it.
            Func<Control, int, int, int> place = delegate(Control c, int w, int gap) {
                c.SetBounds(x, y, w, 32);
                x += w + gap;
                return x;
            };
            Func<Button, int, int> width = delegate(Button b, int pad) {
                // A text button is as wide as its measured text plus padding, but never narrower
                // than 64 pixels.
                return Math.Max(64, TextRenderer.MeasureText(b.Text, b.Font).Width + pad);
            };
            place(buttonPrint, width(buttonPrint, 56), 20);
            place(buttonPrev, 36, 4);
            place(textPage, 84, 4);
            place(buttonNext, 36, 20);
            place(buttonFitPage, width(buttonFitPage, 28), 6);
            place(buttonFitWidth, width(buttonFitWidth, 28), 16);
            place(buttonMinus, 36, 4);
            place(textZoom, 64, 4);
            place(buttonPlus, 36, 16);
            int closeW = width(buttonClose, 36);
            // Close is right-aligned with a 16-pixel margin, but never starts left of where the
            // other controls end. With a 1000-wide bar and a 64-wide button, it sits at x 920.
            buttonClose.SetBounds(Math.Max(x, bar.Width - 16 - closeW), y, closeW, 32);
        }

        private void ShowState() {
            int n = pages.Length;
            // CurrentPage is zero-based, so index 0 of 3 pages shows "1 / 3". With no pages the
            // label shows "-".
            textPage.Value = n == 0 ? "-" : (view.CurrentPage + 1) + " / " + n;
            // The zoom factor is shown as a rounded percentage; for example, 1.25 becomes "125 %".
            textZoom.Value = Math.Round(view.Zoom * 100).ToString() + " %";
            buttonPrev.Enabled = view.CurrentPage > 0;
            // With no pages, n - 1 is -1, so Next stays disabled.
            buttonNext.Enabled = view.CurrentPage < n - 1;
            // Printing needs at least one page and a callback.
            buttonPrint.Enabled = n > 0 && printAction != null;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Handled keys return true so they go no further. Any other key falls through to the
            // base handler.
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.PageDown || keyData == Keys.Next) { view.GoToPage(view.CurrentPage + 1); return true; }
            if (keyData == Keys.PageUp || keyData == Keys.Prior) { view.GoToPage(view.CurrentPage - 1); return true; }
            if (keyData == Keys.Home) { view.GoToPage(0); return true; }
            if (keyData == Keys.End) { view.GoToPage(pages.Length - 1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
