/*
 * Prepares and writes an install image to an SD card. Find reads the server's version.json,
 * falling back to the cached copy, and Parse validates it into an Image. HasFile and Download keep
 * a verified image file in a per-variant cache, or FromFile wraps a local .img or .img.gz instead.
 * Cards lists removable disks through WMI, plus a file named by an environment variable. Write
 * checks that the chosen card is unchanged and writes the image raw, overwrites the image's slot
 * with the newest HMI package and reads everything back to compare. On Windows, OpenDisk locks and
 * dismounts the card's volumes before it opens the physical drive, and an access-denied error
 * becomes OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorveLix
{
    // SD 카드 처음 만들기: 서버의 설치 이미지(또는 고른 파일)를 빈 카드에 통째로 쓰고,
    // 이미지의 슬롯에 최신 HMI 파일을 넣은 다음, 다시 읽어 맞춰 본다.
    internal static class HmiSdCard
    {
        // ---------------- 서버 ----------------
        //   HmiUpdate.ServerDir/<variant>/image/ 에 version.json + 이미지(.img.gz). HMI 판의 version.json 과 섞이지 않는다.
        private static string ServerDir(string variant)
        {
            // Joined with "/" because this is an FTP path, not a local one.
            return HmiUpdate.ServerDir + "/" + variant + "/image/";
        }

        // ---------------- 캐시 ----------------
        //   %LocalAppData%\Ralrovan\HmiSdCard\<variant>\ {version.json, 이미지}. HmiUpdate 의 캐시 옆.
        private static string CacheDir(string variant)
        {
            // Nested two-argument Combine calls build
            // LocalApplicationData\Ralrovan\HmiSdCard\variant.
            return Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Ralrovan"), "HmiSdCard"), variant);
        }

        // 카드 대신 쓰는 파일(시험용). 디스크 번호는 이것으로 정해 둔다.
        private const int TestDisk = 99;
        /// <summary>
        /// Chunk size of 1 MiB, used for the raw write, the slot write and the read-back.
        /// </summary>
        private const int Block = 1024 * 1024;

        /// <summary>
        /// Filled either by Parse from version.json or by FromFile. Size is the file as stored
        /// (compressed for .img.gz), while RawSize is the number of bytes that land on the card. An
        /// empty Sha256 means the file cannot be checked before writing.
        /// </summary>
        public class Image
        {
            public string Variant = "", File = "", Built = "", Hmi = "", Sha256 = "", LocalPath = "";
            public long Size, RawSize;
            public int MinCardGb;
            public long SlotOffset, SlotSize;      // 원본 이미지 안에서 HMI 파일이 들어가는 자리
            public bool HasSlot { get { return SlotSize > 0; } }
        }

        /// <summary>
        /// Disk is the index used to open \\.\PhysicalDriveN, Size is in bytes, and Letters holds
        /// the card's drive letters separated by spaces.
        /// </summary>
        public class Card
        {
            public int Disk;
            public long Size;
            public string Letters = "", Model = "";
        }

        // 서버가 알리는 설치 이미지. 서버에 없으면 null, 서버를 못 읽으면 받아 둔 json(cached).
        public static Image Find(string variant, out bool cached)
        {
            string dir = CacheDir(variant);
            string jsonPath = Path.Combine(dir, "version.json");
            cached = false;
            byte[] json;
            try
            {
                // Only version.json is fetched here, into memory; the image itself is fetched by
                // Download.
                using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "nvapp", "<FTP_PASSWORD>"))
                using (MemoryStream mem = new MemoryStream())
                {
                    ftp.Retr(ServerDir(variant) + "version.json", mem, null);
                    json = mem.ToArray();
                }
            }
            catch (IOException ex) when (ex.Message.StartsWith("550"))
            {
                // An FTP reply starting with 550 means the file is not there, and that counts as
                // no image rather than as a failure.
                return null;                                  // 서버에 이미지가 없다
            }
            catch (Exception)
            {
                // With no cached copy the original exception is rethrown; otherwise the cached
                // json is parsed and flagged through cached.
                if (!File.Exists(jsonPath)) throw;
                cached = true;
                return Parse(File.ReadAllBytes(jsonPath), variant, dir);
            }

            // Parse runs before the json is saved, so a malformed reply throws and leaves the
            // previously cached version.json in place.
            Image im = Parse(json, variant, dir);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(jsonPath, json);
            return im;
        }

        private static Image Parse(byte[] raw, string variant, string dir)
        {
            // A leading byte-order mark is stripped before parsing, and any top level that isn't a
            // JSON object is rejected.
            Dictionary<string, object> d = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'))
                                           as Dictionary<string, object>;
            if (d == null) throw new FormatException("image version.json");

            Image im = new Image();
            im.Variant = variant;
            im.File = HmiUpdate.Str(d, "file");
            // Fields that are missing or unparsable stay 0 and are caught by the checks below.
            long.TryParse(HmiUpdate.Str(d, "size"), out im.Size);
            im.Sha256 = HmiUpdate.Str(d, "sha256").ToLowerInvariant();
            long.TryParse(HmiUpdate.Str(d, "rawSize"), out im.RawSize);
            im.Built = HmiUpdate.Str(d, "built");
            im.Hmi = HmiUpdate.Str(d, "hmi");
            int.TryParse(HmiUpdate.Str(d, "minCardGb"), out im.MinCardGb);
            long.TryParse(HmiUpdate.Str(d, "slotOffset"), out im.SlotOffset);
            long.TryParse(HmiUpdate.Str(d, "slotSize"), out im.SlotSize);

            // The file name must be a bare name because it is joined to the cache folder. The hash
            // must be 64 characters and the slot must lie inside the raw image; for example,
            // rawSize 1000 with slotOffset 900 and slotSize 200 is rejected because 1100 > 1000.
            if (im.File == "" || im.File.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0 || im.File.Contains("..")
                || im.Sha256.Length != 64 || im.RawSize <= 0
                || im.SlotOffset < 0 || im.SlotSize < 0 || im.SlotOffset + im.SlotSize > im.RawSize)
                throw new FormatException("image version.json");

            im.LocalPath = Path.Combine(dir, im.File);
            return im;
        }

        // 크기만 본다(큰 파일이라 sha256 은 쓰기 직전에 Write 가 본다).
        public static bool HasFile(Image im)
        {
            // An empty LocalPath or a size that differs from the one announced counts as not
            // downloaded.
            return im.LocalPath != "" && File.Exists(im.LocalPath) && new FileInfo(im.LocalPath).Length == im.Size;
        }

        public static void Download(Image im, Action<int> progress)
        {
            string dir = Path.GetDirectoryName(im.LocalPath);
            Directory.CreateDirectory(dir);
            // Only version.json survives, so the cache holds at most one image per variant; files
            // that can't be deleted are skipped.
            foreach (string old in Directory.GetFiles(dir))            // 다른 이미지는 지운다
            {
                if (Path.GetFileName(old) == "version.json") continue;
                try { File.Delete(old); } catch (Exception) { }
            }

            // .part 로 받아서 크기와 sha256 이 맞은 다음에 이름을 바꾼다.
            string part = im.LocalPath + ".part";
            using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "nvapp", "<FTP_PASSWORD>"))
            using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
            {
                int last = -1;
                ftp.Retr(ServerDir(im.Variant) + im.File, fs, got =>
                {
                    // The percentage is reported only when it changes; for example, 50 MiB
                    // received of 200 MiB gives 25. A Size of 0 always reports 0.
                    int pct = im.Size > 0 ? (int)(got * 100 / im.Size) : 0;
                    if (pct != last) { last = pct; if (progress != null) progress(pct); }
                });
            }
            // A .part file that fails either check is left in place, and the final name is only
            // ever taken by a verified file.
            if (new FileInfo(part).Length != im.Size) throw new Exception("image size mismatch");
            if (HmiUpdate.Sha256Of(part) != im.Sha256) throw new Exception("image sha256 mismatch");
            if (File.Exists(im.LocalPath)) File.Delete(im.LocalPath);
            File.Move(part, im.LocalPath);
        }

        // 사용자가 고른 .img / .img.gz: 슬롯도, HMI 버전도, 알려진 sha256 도 없다.
        public static Image FromFile(string path)
        {
            string name = Path.GetFileName(path);
            bool gz = name.EndsWith(".img.gz", StringComparison.OrdinalIgnoreCase);
            if (!gz && !name.EndsWith(".img", StringComparison.OrdinalIgnoreCase))
                throw new Exception(Lang.T("이미지 파일(.img, .img.gz)을 골라 주세요."));
            FileInfo fi = new FileInfo(path);
            Image im = new Image();
            im.File = name;
            im.Size = fi.Length;
            im.RawSize = gz ? 0 : fi.Length;                  // .img.gz 는 풀어 봐야 안다
            // Variant, Sha256 and the slot fields stay empty or zero, so Write skips the checksum,
            // and any package passed with this image fails the slot check.
            im.Built = fi.LastWriteTime.ToString("yyyy-MM-dd");
            im.LocalPath = fi.FullName;
            return im;
        }

        // ---------------- 카드 ----------------

        // 이미지를 받을 수 있는 이동식 디스크. 윈도는 WMI 가 이동식 미디어라고 알리는 디스크(드라이브 문자와 함께),
        // 그리고 NM_HMI_SD_TEST 가 가리키는 파일(시험용 카드 한 장).
        public static List<Card> Cards()
        {
            List<Card> r = new List<Card>();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The WMI query keeps only disks whose MediaType reads Removable Media.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                           "SELECT * FROM Win32_DiskDrive WHERE MediaType = 'Removable Media'"))
                {
                    foreach (ManagementObject d in s.Get())
                    {
                        Card c = new Card();
                        c.Disk = Convert.ToInt32(d["Index"]);
                        c.Size = Convert.ToInt64(d["Size"] ?? 0L);
                        c.Model = (d["Model"] ?? "").ToString().Trim();
                        // Drive letters come from the partition-to-logical-disk associations and
                        // are collected into one space-separated string.
                        foreach (ManagementObject part in d.GetRelated("Win32_DiskPartition"))
                            foreach (ManagementObject vol in part.GetRelated("Win32_LogicalDisk"))
                                c.Letters += (c.Letters == "" ? "" : " ") + vol["DeviceID"];
                        if (c.Size > 0) r.Add(c);               // 카드가 없는 리더는 크기가 없다
                    }
                }
            }

            string test = TestFile();
            // The file card is added on any platform, with no drive letters, so OpenDisk has
            // nothing to lock for it.
            if (test != "" && File.Exists(test))
                r.Add(new Card { Disk = TestDisk, Size = new FileInfo(test).Length, Letters = "", Model = "SD card stand-in" });
            return r;
        }

        private static string TestFile()
        {
            // An unset variable yields "", which disables the file card.
            return Environment.GetEnvironmentVariable("NM_HMI_SD_TEST") ?? "";
        }

        // ---------------- 쓰기 ----------------

        public static void Write(Card card, Image im, HmiUpdate.Package latest, Action<string, int> progress)
        {
            // 고른 뒤에 카드가 바뀌지 않았나.
            Card now = Cards().Find(c => c.Disk == card.Disk);
            // The card is looked up again by disk index and must still match in size and model; a
            // different card put in the same reader fails here.
            if (now == null || now.Size != card.Size || now.Model != card.Model) throw new Exception("card changed");
            // For an .img.gz chosen with FromFile, RawSize is 0 and passes here, so the size check
            // inside the write loop is what catches it.
            if (im.RawSize > card.Size) throw new Exception("card too small");

            // 서버 이미지는 받아 둔 파일을 먼저 검산한다.
            if (im.Sha256 != "")
            {
                if (new FileInfo(im.LocalPath).Length != im.Size) throw new Exception("image size mismatch");
                if (HmiUpdate.Sha256Of(im.LocalPath) != im.Sha256) throw new Exception("image sha256 mismatch");
            }

            // 슬롯에 들어갈 내용: 최신 HMI 파일, 남는 자리는 0.
            byte[] slot = null;
            if (latest != null)
            {
                // The package is hashed again on disk, and it must belong to the same variant as
                // an image that has a slot.
                if (HmiUpdate.Sha256Of(latest.LocalPath) != latest.Sha256) throw new Exception("package sha256 mismatch");
                if (!im.HasSlot || latest.Variant != im.Variant) throw new Exception("slot mismatch");
                byte[] pak = File.ReadAllBytes(latest.LocalPath);
                if (pak.Length > im.SlotSize) throw new Exception("slot too small");
                // The slot buffer has the slot's full size, so the space after the package is
                // zeros; for example, a 3 MiB package in a 4 MiB slot leaves 1 MiB of zeros.
                slot = new byte[im.SlotSize];
                Buffer.BlockCopy(pak, 0, slot, 0, pak.Length);
            }

            // Volume handles stay open until the finally block so that their locks hold through
            // writing and verifying.
            List<SafeFileHandle> locks = new List<SafeFileHandle>();
            try
            {
                using (FileStream disk = OpenDisk(card, locks))
                {
                    byte[] buf = new byte[Block], back = new byte[Block];
                    int n, last = -1;

                    // 1) 이미지 그대로(.img.gz 는 풀면서).
                    long pos = 0;
                    using (FileStream file = File.OpenRead(im.LocalPath))
                    using (Stream src = Unpacked(file))
                    {
                        // Fill returns full 1 MiB blocks until the last partial one, and 0 at the
                        // end of the data.
                        while ((n = Fill(src, buf, Block)) > 0)
                        {
                            // Stops before the write would pass the end of the card, even when the
                            // decompressed size was unknown beforehand.
                            if (pos + n > card.Size) throw new Exception("card too small");
                            disk.Write(buf, 0, n);
                            pos += n;
                            // Progress follows the position in the stored file, so for .img.gz it
                            // tracks compressed bytes read, not bytes written.
                            Report(progress, "write", file.Position, file.Length, ref last);
                        }
                    }

                    // 2) 슬롯에 최신 HMI.
                    if (slot != null)
                    {
                        // last is reset so the new stage reports from its first percentage.
                        last = -1;
                        // The slot region is written twice, first with the image's own bytes and
                        // then here with the package.
                        disk.Position = im.SlotOffset;
                        for (int off = 0; off < slot.Length; off += Block)
                        {
                            disk.Write(slot, off, Math.Min(Block, slot.Length - off));
                            Report(progress, "update", off + Math.Min(Block, slot.Length - off), slot.Length, ref last);
                        }
                    }
                    // Flush(true) also asks the OS to flush its buffers to the device before the
                    // read-back starts.
                    disk.Flush(true);

                    // 3) 쓴 것을 모두 다시 읽어, 있어야 할 내용(이미지 + 슬롯)과 맞춰 본다.
                    last = -1;
                    // The read-back decompresses the image again from the start, rather than
                    // keeping a copy in memory.
                    pos = 0;
                    disk.Position = 0;
                    using (FileStream file = File.OpenRead(im.LocalPath))
                    using (Stream src = Unpacked(file))
                    {
                        while ((n = Fill(src, buf, Block)) > 0)
                        {
                            if (slot != null)
                            {
                                // The expected block gets the slot bytes where the two overlap.
                                // For example, with pos 0, n = 1,048,576, SlotOffset 1,000,000 and
                                // a 100,000-byte slot, lo = 1,000,000 and hi = 1,048,576, so
                                // 48,576 slot bytes are copied into buf at offset 1,000,000.
                                long lo = Math.Max(pos, im.SlotOffset), hi = Math.Min(pos + n, im.SlotOffset + slot.Length);
                                if (lo < hi) Buffer.BlockCopy(slot, (int)(lo - im.SlotOffset), buf, (int)(lo - pos), (int)(hi - lo));
                            }
                            // A short read from the disk counts as a failed verify, just as a
                            // differing byte does.
                            if (Fill(disk, back, n) != n) throw new Exception("verify failed");
                            for (int i = 0; i < n; i++) if (buf[i] != back[i]) throw new Exception("verify failed");
                            pos += n;
                            Report(progress, "check", file.Position, file.Length, ref last);
                        }
                    }
                }
            }
            finally
            {
                // Disposing the volume handles releases their locks, including after any failure
                // above.
                foreach (SafeFileHandle h in locks) h.Dispose();
            }
        }

        /// <summary>
        /// The GZipStream leaves the file open (leaveOpen true), so the caller's using on the file
        /// still closes it.
        /// </summary>
        private static Stream Unpacked(FileStream file)
        {
            return file.Name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                ? (Stream)new GZipStream(file, CompressionMode.Decompress, true) : file;
        }

        // count 바이트를 채울 때까지(끝이면 그 전까지) 읽는다.
        private static int Fill(Stream s, byte[] buf, int count)
        {
            // Loops because Read may return fewer bytes than asked for; it stops early only when
            // Read returns 0.
            int got = 0, n;
            while (got < count && (n = s.Read(buf, got, count - got)) > 0) got += n;
            return got;
        }

        private static void Report(Action<string, int> progress, string stage, long done, long total, ref int last)
        {
            // A total of 0 reports 0, and repeated percentages are dropped through last.
            int pct = total > 0 ? (int)(done * 100 / total) : 0;
            if (pct != last) { last = pct; if (progress != null) progress(stage, pct); }
        }

        // 시험용 카드는 그 파일. 윈도는 카드의 볼륨을 잠그고 내린 다음 \\.\PhysicalDriveN.
        private static FileStream OpenDisk(Card card, List<SafeFileHandle> locks)
        {
            // The file card is opened directly, and being refused access becomes the same
            // cancellation as a missing administrator right.
            if (card.Disk == TestDisk && TestFile() != "")
            {
                try { return new FileStream(TestFile(), FileMode.Open, FileAccess.ReadWrite); }
                catch (UnauthorizedAccessException) { throw new OperationCanceledException(); }
            }

            // Each volume on the card must be lockable, otherwise the write stops with card in
            // use; the result of the dismount is not checked.
            foreach (string letter in card.Letters.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                SafeFileHandle v = OpenRaw(@"\\.\" + letter);
                locks.Add(v);
                uint got;
                if (!DeviceIoControl(v, FsctlLockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out got, IntPtr.Zero))
                    throw new Exception("card in use");
                DeviceIoControl(v, FsctlDismountVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out got, IntPtr.Zero);
            }
            // The raw handle is wrapped in a FileStream with a 4096-byte buffer so the rest of
            // Write can use ordinary stream calls.
            return new FileStream(OpenRaw(@"\\.\PhysicalDrive" + card.Disk), FileAccess.ReadWrite, 4096);
        }

        private static SafeFileHandle OpenRaw(string name)
        {
            // Opens for read and write with read and write sharing on an existing device, and
            // returns a valid handle or throws.
            SafeFileHandle h = CreateFile(name, 0xC0000000 /* GENERIC_READ | GENERIC_WRITE */, 3 /* FILE_SHARE_READ | WRITE */,
                                          IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
            if (!h.IsInvalid) return h;
            int err = Marshal.GetLastWin32Error();
            if (err == 5) throw new OperationCanceledException();     // 관리자 권한이 없다(ERROR_ACCESS_DENIED)
            throw new Win32Exception(err);
        }

        private const uint FsctlLockVolume = 0x00090018, FsctlDismountVolume = 0x00090020;

        /// <summary>
        /// SetLastError is required so Marshal.GetLastWin32Error in OpenRaw sees this call's error
        /// code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
                                                        uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, uint inSize,
                                                   IntPtr outBuf, uint outSize, out uint returned, IntPtr overlapped);
    }
}
