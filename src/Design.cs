/*
 * Holds the chosen theme and screen layout as static state, and stores them as key=value lines in
 * design.ini under a fixed system folder. Load resets both values and then reads the file, Save
 * writes them back, and both ignore I/O errors.
 */
using System;
using System.IO;
using System.Text;

namespace LorveLix {
    internal static class Design {
        public static bool Dark;    // false = 라이트, true = 다크
        public static int Layout;   // 0 = 기록 중심, 1 = 요약 중심
        public const int LayoutCount = 2;

        private static readonly string IniPath = Path.Combine(@"C:\Ralrovan\Metal\system", "design.ini");

        public static void Load() {
            // Defaults are set before reading, so a missing file gives light theme and layout 0.
            // An exception partway through keeps whatever was read so far.
            Dark = false;
            Layout = 0;
            try {
                if (!File.Exists(IniPath)) { return; }
                string[] lines = File.ReadAllLines(IniPath, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++) {
                    string line = lines[i].Trim();
                    int eq = line.IndexOf('=');
                    // Lines without '=', or with an empty key, are skipped. Keys and values are
                    // trimmed and lower-cased, so "Theme = DARK" counts as dark.
                    if (eq <= 0) { continue; }
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim().ToLowerInvariant();
                    // Any theme value other than dark means light. A layout must parse and lie in
                    // 0 to LayoutCount-1, so layout=2 is ignored. A later line overrides an
                    // earlier one.
                    if (key == "theme") { Dark = value == "dark"; }
                    else { int lay; if (key == "layout" && Int32.TryParse(value, out lay) && lay >= 0 && lay < LayoutCount) { Layout = lay; } }
                }
            } catch (Exception) {
            }
        }

        public static void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
                // Writes UTF-8 without a byte order mark, for example theme=dark and layout=1 on
                // two CRLF lines.
                File.WriteAllText(IniPath, "theme=" + (Dark ? "dark" : "light") + "\r\nlayout=" + Layout + "\r\n", new UTF8Encoding(false));
            } catch (Exception) {
            }
        }
    }
}
