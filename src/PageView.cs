using System;
using System.Drawing.Printing;
using System.Windows.Forms;
namespace LorveLix {
    internal class PageView : Control {
        public PageView(PreviewPageInfo[] pages) { }
        public int CurrentPage;
        public double Zoom;
        public event EventHandler StateChanged;
        public void GoToPage(int i) { StateChanged(null, null); }
        public void SetFit(int f) { }
        public void ZoomStep(int d) { }
    }
}
