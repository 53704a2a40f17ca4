using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace LorveLix {
    /// <summary>
    /// 화면 문구. 화면은 한국어이고, 한국어 문구 자체가 그 문구의 키다.
    /// </summary>
    internal static class Lang {
        public static string Code = "ko";

        // Apply 가 처음 본 Text 를 키로 기억한다. 다시 불러도 키에서 새로 옮긴다.
        private static readonly ConditionalWeakTable<object, string> keys = new ConditionalWeakTable<object, string>();

        public static string T(string key) {
            return key ?? "";
        }

        public static string F(string key, params object[] args) {
            return String.Format(CultureInfo.CurrentCulture, T(key), args);
        }

        /// <summary>컨트롤 트리의 글(라벨, 버튼, 체크, 메뉴)과 표 머리글을 키에서 다시 옮긴다.</summary>
        public static void Apply(Control c) {
            if (c is Label || c is ButtonBase) { c.Text = T(Key(c, c.Text)); }
            DataGridView grid = c as DataGridView;
            if (grid != null) {
                foreach (DataGridViewColumn col in grid.Columns) { col.HeaderText = T(Key(col, col.HeaderText)); }
            }
            ToolStrip strip = c as ToolStrip;
            if (strip != null) {
                foreach (ToolStripItem item in strip.Items) { ApplyItem(item); }
            }
            foreach (Control child in c.Controls) { Apply(child); }
        }

        private static void ApplyItem(ToolStripItem item) {
            item.Text = T(Key(item, item.Text));
            ToolStripDropDownItem drop = item as ToolStripDropDownItem;
            if (drop != null) {
                foreach (ToolStripItem sub in drop.DropDownItems) { ApplyItem(sub); }
            }
        }

        private static string Key(object o, string text) {
            return keys.GetValue(o, delegate { return text ?? ""; });
        }
    }
}
