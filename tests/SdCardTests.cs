/*
 * Writes disk images to a card that is a plain file named by the NM_HMI_SD_TEST variable, then
 * checks the card's bytes against the expected ones. Each test instance gets its own temporary
 * folder: Card sizes a file there and points the variable at it, and Dispose clears the variable
 * and deletes the folder. Server images come from HmiSdCard.Find and Download, with the package
 * from HmiUpdate.Fetch placed in the image's slot. A picked .img.gz has no slot and is written
 * unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace LorveLix.Tests {
    // Job 11: the SD card. Server image and HMI package from the FTP stand-in (NM_FTP_HOST, laid out by
    // stubs/server.sh + stubs/sdimage.sh); the card is a file named by NM_HMI_SD_TEST.
    [Collection("app")]
    public class SdCardTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "sdcard-" + Guid.NewGuid().ToString("N"));

        public SdCardTests() { Directory.CreateDirectory(dir); }

        public void Dispose() {
            Environment.SetEnvironmentVariable("NM_HMI_SD_TEST", null);
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // A blank card of `size` bytes, as Cards() lists it.
        HmiSdCard.Card Card(string name, long size) {
            string path = Path.Combine(dir, name);
            // SetLength gives a card of the full size that reads as zeros. Cards must then list
            // exactly this one.
            using (FileStream fs = new FileStream(path, FileMode.Create)) { fs.SetLength(size); }
            Environment.SetEnvironmentVariable("NM_HMI_SD_TEST", path);
            return Assert.Single(HmiSdCard.Cards());
        }

        byte[] CardBytes(string name, int count) {
            byte[] b = new byte[count];
            // A single Read must return all count bytes, or the assert fails.
            using (FileStream fs = File.OpenRead(Path.Combine(dir, name))) { Assert.Equal(count, fs.Read(b, 0, count)); }
            return b;
        }

        static byte[] Gunzip(string path) {
            using (GZipStream gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            using (MemoryStream m = new MemoryStream()) { gz.CopyTo(m); return m.ToArray(); }
        }

        static HmiSdCard.Image ServerImage() {
            bool cached;
            HmiSdCard.Image im = HmiSdCard.Find("raspi4", out cached);
            Assert.False(cached);
            // Downloads only when the local file is missing, so later tests reuse an earlier
            // download.
            if (!HmiSdCard.HasFile(im)) { HmiSdCard.Download(im, null); }
            return im;
        }

        [Fact]
        public void ServerImageIsWrittenWithTheLatestHmiInItsSlot() {
            bool cached, fromCache;
            HmiSdCard.Image im = HmiSdCard.Find("raspi4", out cached);
            Assert.False(cached);
            Assert.True(im.HasSlot);
            // Deleting the local file forces Download to run and report progress, and its last
            // report must be 100.
            if (File.Exists(im.LocalPath)) { File.Delete(im.LocalPath); }
            Assert.False(HmiSdCard.HasFile(im));
            int got = -1;
            HmiSdCard.Download(im, pct => got = pct);
            Assert.Equal(100, got);
            Assert.True(HmiSdCard.HasFile(im));
            HmiUpdate.Package p = HmiUpdate.Fetch("raspi4", null, out fromCache);

            HmiSdCard.Card card = Card("card", 16L << 20);
            string stages = "";
            // A stage is recorded only when it differs from the last one, so the run must go
            // write, update, check, whatever percentages come between.
            HmiSdCard.Write(card, im, p, (stage, pct) => { if (!stages.EndsWith(stage)) { stages += " " + stage; } });
            Assert.Equal(" write update check", stages);

            // the card holds the image, with the package (then zeros) in the slot
            byte[] want = Gunzip(im.LocalPath), pak = File.ReadAllBytes(p.LocalPath);
            Assert.Equal(im.RawSize, want.Length);
            // The raw image's slot must not already hold the package; otherwise the comparison
            // below could pass without the slot being written.
            Assert.False(want.Skip((int)im.SlotOffset).Take(pak.Length).SequenceEqual(pak));
            // The expected card is the raw image with the whole slot zeroed and the package copied
            // to its start.
            Array.Clear(want, (int)im.SlotOffset, (int)im.SlotSize);
            Buffer.BlockCopy(pak, 0, want, (int)im.SlotOffset, pak.Length);
            Assert.True(want.SequenceEqual(CardBytes("card", want.Length)));
        }

        [Fact]
        public void PickedImgGzIsWrittenAsItIs() {
            // (3 << 20) + 512 = 3146240 bytes of seeded random data, written to an 8 MiB card.
            byte[] raw = new byte[(3 << 20) + 512];
            new Random(7).NextBytes(raw);
            string path = Path.Combine(dir, "picked.img.gz");
            using (GZipStream gz = new GZipStream(File.Create(path), CompressionMode.Compress)) { gz.Write(raw, 0, raw.Length); }

            HmiSdCard.Image im = HmiSdCard.FromFile(path);
            Assert.False(im.HasSlot);
            Assert.True(HmiSdCard.HasFile(im));
            HmiSdCard.Card card = Card("card", 8L << 20);
            HmiSdCard.Write(card, im, null, null);
            Assert.True(raw.SequenceEqual(CardBytes("card", raw.Length)));
        }

        [Fact]
        public void RefusalsSayWhy() {
            bool fromCache;
            HmiSdCard.Image im = ServerImage();
            HmiUpdate.Package p = HmiUpdate.Fetch("raspi4", null, out fromCache);

            // card smaller than the raw image; a picked .img.gz only finds out while unpacking
            HmiSdCard.Card small = Card("small", 1L << 20);
            // The server image carries its raw size, but the copy opened with FromFile does not.
            // Both writes must still refuse with the same message.
            Assert.Equal("card too small", Assert.ThrowsAny<Exception>(() => HmiSdCard.Write(small, im, p, null)).Message);
            string gz = Path.Combine(dir, "copy.img.gz");
            File.Copy(im.LocalPath, gz);
            Assert.Equal("card too small", Assert.ThrowsAny<Exception>(() => HmiSdCard.Write(small, HmiSdCard.FromFile(gz), null, null)).Message);

            HmiSdCard.Card card = Card("card", 16L << 20);
            long slot = im.SlotSize;
            // One byte under the package length is enough for the refusal.
            im.SlotSize = new FileInfo(p.LocalPath).Length - 1;
            Assert.Equal("slot too small", Assert.ThrowsAny<Exception>(() => HmiSdCard.Write(card, im, p, null)).Message);
            im.SlotSize = slot;

            string sha = p.Sha256;
            // A different 64-character hash must stop the write.
            p.Sha256 = new string('0', 64);
            Assert.Equal("package sha256 mismatch", Assert.ThrowsAny<Exception>(() => HmiSdCard.Write(card, im, p, null)).Message);
            p.Sha256 = sha;

            // After the slot, package and image refusals, the 16 MiB card made blank by Card must
            // still read as zeros.
            im.Sha256 = new string('0', 64);
            Assert.Equal("image sha256 mismatch", Assert.ThrowsAny<Exception>(() => HmiSdCard.Write(card, im, p, null)).Message);
            Assert.True(CardBytes("card", 16 << 20).All(b => b == 0));      // nothing was written
        }
    }
}
