namespace LorveLix {
    internal static class Updater {
        public static int CompareVersion(string a, string b) { throw new System.NotImplementedException(); }
    }
}
