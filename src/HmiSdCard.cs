using System;
using System.Collections.Generic;
namespace LorveLix {
    internal static class HmiSdCard {
        public class Image { public string Variant, File, Built, Hmi; public long Size, RawSize; public bool HasSlot; public int MinCardGb; }
        public class Card { public int Disk; public long Size; public string Letters, Model; }
        public static Image Find(string variant, out bool cached) { throw new NotImplementedException(); }
        public static bool HasFile(Image im) { throw new NotImplementedException(); }
        public static void Download(Image im, Action<int> progress) { }
        public static Image FromFile(string path) { throw new NotImplementedException(); }
        public static List<Card> Cards() { throw new NotImplementedException(); }
        public static void Write(Card card, Image im, HmiUpdate.Package latest, Action<string, int> progress) { }
    }
}
