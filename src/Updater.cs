using System;

namespace LorveLix
{
    // 버전 비교: 점으로 나뉜 부분을 숫자로 견준다("1.10.0" > "1.9.2", "1.5" = "1.5.0").
    internal static class Updater
    {
        // a 가 더 새것이면 양수, 같으면 0, 더 옛것이면 음수.
        public static int CompareVersion(string a, string b)
        {
            string[] x = (a ?? "").Trim().Split('.'), y = (b ?? "").Trim().Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = Part(x, i), q = Part(y, i);
                if (p != q) return p > q ? 1 : -1;
            }
            return 0;
        }

        // 없는 부분과 숫자가 아닌 부분은 0 으로 본다.
        private static long Part(string[] s, int i)
        {
            long v;
            return i < s.Length && long.TryParse(s[i].Trim(), out v) ? v : 0;
        }
    }
}
