using System.Windows.Forms;
namespace LorveLix {
    internal class Form1 : Form {
        public void SetDesign(bool dark, int layout) { throw new System.NotImplementedException(); }
        public bool ReloadAllLogs() { throw new System.NotImplementedException(); }
        public void ShowMetalTab() { throw new System.NotImplementedException(); }
        public static string UnitFromCsvName(string path) { throw new System.NotImplementedException(); }
    }
}
