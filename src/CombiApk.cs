/*
 * Reads a JSON manifest describing the newest APK, either from a local folder or over FTP, and
 * then makes a verified copy of that APK available on disk. Latest parses the manifest into an
 * Info and rejects entries with a non-positive code or size, a hash that is not 64 characters
 * long, or a file name that is not a bare name. Ensure takes that Info, checks size and SHA-256
 * through Good, and fills in Path. The static LocalDir, when set, makes both methods use the
 * folder instead of the network. Latest must run before Ensure, because Ensure relies on the File,
 * Size and Sha256 fields that Latest sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LorveLix
{
    // 콤비-APK — 서버의 /HDD1/FIRMWARE/VALVE/TEST_TOOL/Android/Combi 디렉터리(FTP)
    // 또는 로컬 폴더에서 최신 APK 정보를 읽고 APK 를 받아 둠.
    //
    // 무결성: version.json(JSON) 의 versionCode/versionName/file/size/sha256 으로
    // apk 를 받아 size+sha256 검증 후 사용.
    internal static class CombiApk
    {
        public const string ServerDir = "/HDD1/FIRMWARE/VALVE/TEST_TOOL/Android/Combi";

        // 폐쇄망 모드: 설정되면 네트워크 대신 이 폴더에서 읽음
        // (version.json 또는 combi_version.json 과 apk).
        public static string LocalDir;

        /// <summary>
        /// Creates the folder on every read so callers can write into it straight away;
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        static string CacheDir
        {
            get
            {
                string d = Path.Combine(Path.Combine(Path.GetTempPath(), "LorveLix_update"), "combi");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            // A missing key or a JSON null becomes "". A value that arrives as a double is
            // formatted with no decimals in invariant culture so long.TryParse can read it, e.g.
            // 12345.0 becomes "12345".
            if (!d.TryGetValue(k, out o) || o == null) return "";
            if (o is double) return ((double)o).ToString("0", CultureInfo.InvariantCulture);
            return o.ToString();
        }

        // ---- 최신 콤비-APK 정보: version.json ----
        public static Info Latest()
        {
            string json;
            if (!string.IsNullOrEmpty(LocalDir))
            {
                string f = Path.Combine(LocalDir, "version.json");
                // combi_version.json is tried only when version.json is absent; if neither file
                // exists, ReadAllText throws.
                if (!File.Exists(f)) f = Path.Combine(LocalDir, "combi_version.json");
                json = File.ReadAllText(f, Encoding.UTF8);
            }
            else using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "FTP_USER", "FTP_PASSWORD"))
            using (MemoryStream ms = new MemoryStream())
            {
                ftp.Retr(ServerDir + "/version.json", ms, null);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            Dictionary<string, object> d = MiniJson.Parse(json) as Dictionary<string, object>;
            if (d == null) throw new FormatException("version.json");
            Info i = new Info();
            // A failed parse leaves Code or Size at 0, which the check below rejects.
            long.TryParse(Str(d, "versionCode"), out i.Code);
            i.Name = Str(d, "versionName");
            i.File = Str(d, "file");
            long.TryParse(Str(d, "size"), out i.Size);
            // Lower-cased because Good compares it to HmiUpdate.Sha256Of as an exact string.
            i.Sha256 = Str(d, "sha256").Trim().ToLowerInvariant();
            // Rejecting '/', '\\', ':' and ".." keeps File a plain name, so Path.Combine with
            // LocalDir or CacheDir resolves to a file directly inside that folder.
            if (i.Code <= 0 || i.Size <= 0 || i.Sha256.Length != 64
                || i.File == "" || i.File.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0 || i.File.Contains(".."))
                throw new FormatException("version.json");
            return i;
        }

        static bool Good(string path, Info info)
        {
            // The length is compared before hashing, so a file of the wrong size is rejected
            // without reading its whole content.
            return File.Exists(path)
                && new FileInfo(path).Length == info.Size
                && HmiUpdate.Sha256Of(path) == info.Sha256;
        }

        // 캐시에 APK 확보(+크기/해시 검증). 다른 버전/무결성 실패 캐시는 정리.
        // 폐쇄망: LocalDir 의 APK 를 검증만 하고 그대로 사용.
        public static void Ensure(Info info, Action<int> progress)
        {
            if (!string.IsNullOrEmpty(LocalDir))
            {
                string src = Path.Combine(LocalDir, info.File);
                if (!Good(src, info)) throw new IOException(info.File + " : size / sha256");
                info.Path = src;  // 캐시 안 거치고 원본 폴더 APK 를 직접 사용
                return;
            }
            // A cached file that already matches the size and hash is reused without downloading.
            string dst = Path.Combine(CacheDir, info.File);
            if (!Good(dst, info))
            {
                // The download goes to a .part file, so the final name only ever holds a verified
                // APK.
                string part = dst + ".part";
                using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "FTP_USER", "FTP_PASSWORD"))
                using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    int last = -1;
                    ftp.Retr(ServerDir + "/" + info.File, fs, got =>
                    {
                        // Integer percent of Size. For example, 5,000,000 of 20,000,000 bytes
                        // gives 25. progress is called only when the value changes, so a full
                        // transfer reports each percent once.
                        int p = (int)(got * 100 / info.Size);
                        if (p != last) { last = p; if (progress != null) progress(p); }
                    });
                }
                if (!Good(part, info))
                {
                    try { File.Delete(part); } catch (Exception) { }
                    throw new IOException(info.File + " : size / sha256");
                }
                try
                {
                    // Every cached .apk is removed, including older versions and a stale file
                    // named dst, so File.Move does not hit an existing target. Deletion errors are
                    // ignored; if dst survives, Move throws.
                    foreach (string f in Directory.GetFiles(CacheDir, "*.apk")) File.Delete(f);
                }
                catch (Exception) { }
                File.Move(part, dst);
            }
            info.Path = dst;
        }

        /// <summary>
        /// Fields filled by Latest from the manifest; Path is set only by Ensure.
        /// </summary>
        public class Info
        {
            public long Code;
            public long Size;
            public string Name = "";
            public string File = "";
            public string Sha256 = "";
            public string Path = "";  // Ensure() 가 채움
        }
    }
}
