using System;
using System.Windows.Forms;

namespace LorveLix {
    internal static class Program {
        /// <summary>
        /// -port=N : 수신 포트 고정 (시험용)
        /// -hmi=주소 : 방송이 닿지 않는 HMI 주소 (여러 번 가능)
        /// -apkdir=폴더 : 단말기 앱을 서버 대신 이 폴더에서 (폐쇄망)
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            foreach (string a in args) {
                int port;
                if (a.StartsWith("-port=") && Int32.TryParse(a.Substring(6), out port)) { NetSync.ForcedPort = port; }
                else if (a.StartsWith("-hmi=")) { HmiMonitor.Extra.Add(a.Substring(5)); }
                else if (a.StartsWith("-apkdir=")) { CombiApk.LocalDir = a.Substring(8); }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
