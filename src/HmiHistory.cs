/*
 * Copies a Raspberry HMI's dated history files and settings over SFTP into an hmi_raw folder under
 * the unit's directory, then rewrites them as manager-style daily event CSVs and metal log CSVs.
 * Pull works out the two-digit unit, downloads into hmi_raw/history and hmi_raw/settings, and
 * disconnects before it calls Convert, so the conversion reads only local copies. Convert walks
 * each day's EH file and takes product details from the same day's PH file or from the product
 * settings. It builds event lines plus A, B and C metal lines from them. Merge folds these into
 * existing output, so a repeated pull rewrites a file only when lines were added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace LorveLix
{
    // HMI 이력 회수. 호기 이력을 매니저가 보던 자리에 놓는다 — 선별기는
    // "C:\Ralrovan\Combi\[호기]\events", HMI 금속 자료는 "C:\Ralrovan\ALU\log".
    // HMI의 날짜별 이력 파일을 SFTP로 받아 매니저 이력 줄로 다시 적고,
    // 이미 있는 파일과는 줄 단위로 합친다.
    internal static class HmiHistory
    {
        // ── 이력 루트(환경 변수 NM_HMI_HISTORY_ROOT 하나로 바뀐다). ──
        internal static string CombiRoot
        {
            get
            {
                string r = Root();
                // When NM_HMI_HISTORY_ROOT is D:\hist, unit folders go under D:\hist\Combi.
                return r != null ? Path.Combine(r, "Combi") : @"C:\Ralrovan\Combi";
            }
        }
        internal static string LogDir
        {
            get
            {
                string r = Root();
                // The same variable moves the metal log folder, for example to D:\hist\ALU\log, so
                // both outputs always share one root.
                return r != null ? Path.Combine(r, "ALU", "log") : @"C:\Ralrovan\ALU\log";
            }
        }
        static string Root()
        {
            // An empty variable counts as unset, so both roots fall back to the fixed C:\Ralrovan
            // paths.
            string v = Environment.GetEnvironmentVariable("NM_HMI_HISTORY_ROOT") ?? "";
            return v != "" ? v : null;
        }

        /// <summary>
        /// Maps EVENT names from EH lines to the numeric code written in manager event lines. Names
        /// missing from this table, such as M CHECK, APP EXIT and APP START, produce no event line,
        /// but Convert still uses them for metal data and segment closing.
        /// </summary>
        static readonly Dictionary<string, int> EVENT = new Dictionary<string, int>
        {
            {"N",0},{"UW",1},{"OW",2},{"U",3},{"O",4},{"ETC",5},
            {"W STATIC CARI",9},{"W DINAMIC CARI",10},
            {"M P",13},{"M F",14},{"M P CHECK",15},{"M F CHECK",16},
            {"N CHECK",17},{"UW CHECK",18},{"OW CHECK",19},{"U CHECK",20},{"O CHECK",21},{"ETC CHECK",22},
            {"WC MD F",23},{"WC MD F CHECK",24},
            {"RUN",1001},{"STOP",1002},
        };
        /// <summary>
        /// ehName captures year, month and day, which Convert uses both for the day key and for the
        /// metal file name. histName also admits PH and PS files for download.
        /// </summary>
        static readonly Regex ehName = new Regex(@"^(\d{4})-(\d{2})-(\d{2})-EH\.txt$");
        static readonly Regex histName = new Regex(@"^\d{4}-\d{2}-\d{2}-(EH|PH|PS)\.txt$");
        /// <summary>
        /// Only the first hh:mm:ss in DT counts. Its text is written as the time column, and Merge
        /// later sorts on those first eight characters.
        /// </summary>
        static readonly Regex timeRx = new Regex(@"(\d{2}):(\d{2}):(\d{2})");

        /// <summary>
        /// Counters returned by Pull; Changed counts files that Merge actually rewrote, across both
        /// event and metal output.
        /// </summary>
        public class Result
        {
            public string Unit = "";       // 저장된 장비번호(두 자리)
            public int Fetched;            // 내려받은 이력 파일 수
            public int Days;               // 옮긴 날짜 수
            public int Events;             // 옮긴 이력 줄 수
            public int MetalDays;          // 만든 금속 자료 날짜 수
            public int Changed;            // 내용이 바뀌어 쓴 파일 수
        }

        // HMI에서 이력·설정 파일을 받아 매니저 형식으로 바꾼다.
        public static Result Pull(HmiUpdate.Device d, string pass, Action<string> step)
        {
            var res = new Result();
            // Pull catches nothing, so a failed Connect or download ends the pull with an
            // exception, and the using block still disposes the client.
            using (var sftp = new SftpClient(HmiUpdate.Conn(d.Ip, pass)))
            {
                sftp.Connect();
                string app = "/home/pi/apps/WCMD";
                // 장비번호는 장비에 잡힌 호기번호가 먼저, 없으면 WCMD.conf의 DeviceNumber,
                // 그것도 없으면 1이다.
                int unit = d.Unit;
                // Read once and used twice: as the fallback source for the unit number and as the
                // copy saved under settings. A missing or unreadable file gives null.
                string conf = ReadRemote(sftp, "/home/pi/.config/ralrovan/WCMD.conf");
                if (unit <= 0 && conf != null)
                {
                    Match m = Regex.Match(conf, @"(?m)^DeviceNumber=(\d+)\s*$");
                    int v;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out v)) unit = v;
                }
                if (unit <= 0) unit = 1;
                // Only the last two digits are kept: unit 7 becomes "07" and unit 123 becomes
                // "23", so units 23 and 123 share one folder.
                res.Unit = (unit % 100).ToString("00", CultureInfo.InvariantCulture);
                string raw = Path.Combine(CombiRoot, res.Unit, "hmi_raw");
                {
                    string histDir = Path.Combine(raw, "history");
                    Directory.CreateDirectory(histDir);
                    if (step != null) step(Lang.T("이력 파일을 받는 중"));
                    string remote = app + "/database/history";
                    // Entries that are not regular files, do not match the dated EH/PH/PS name,
                    // are empty or exceed 64 MiB are never downloaded.
                    if (sftp.Exists(remote))
                        foreach (SftpFile f in sftp.ListDirectory(remote))
                        {
                            // 같은 크기로 이미 받은 EH·PH 파일은 건너뛴다 — PS는 늘 새로 받는다.
                            if (!f.IsRegularFile || !histName.IsMatch(f.Name) ||
                                f.Length <= 0 || f.Length > 64L * 1024 * 1024)
                                continue;
                            string dst = Path.Combine(histDir, f.Name);
                            // For EH and PH, matching byte length is the only check, so a
                            // same-length remote change is not fetched again; PS files are fetched
                            // on every pull.
                            if (!f.Name.EndsWith("-PS.txt") && File.Exists(dst) &&
                                new FileInfo(dst).Length == f.Length) continue;
                            Download(sftp, remote + "/" + f.Name, dst);
                            res.Fetched++;
                        }
                    // 설정 파일들 — WCMD.conf와 제품·선별 순서·DSP 연결 설정.
                    string settDir = Path.Combine(raw, "settings");
                    Directory.CreateDirectory(settDir);
                    if (conf != null)
                        AtomicWrite(Path.Combine(settDir, "WCMD.conf"),
                            Encoding.UTF8.GetBytes(conf));
                    // Every .txt file under 1 MiB in these folders is downloaded again on each
                    // pull, with no comparison against the local copy.
                    string[] groups = { "product/product_setting", "product/select_seq",
                        "dspconnection/connection" };
                    foreach (string g in groups)
                    {
                        string remoteDir = app + "/database/" + g;
                        if (!sftp.Exists(remoteDir)) continue;
                        string dir = Path.Combine(settDir, g.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(dir);
                        foreach (SftpFile f in sftp.ListDirectory(remoteDir))
                            if (f.IsRegularFile && f.Name.EndsWith(".txt") &&
                                f.Length > 0 && f.Length < 1024 * 1024)
                                Download(sftp, remoteDir + "/" + f.Name, Path.Combine(dir, f.Name));
                    }
                }
                // Reached only when all downloads succeeded; Convert then runs against hmi_raw
                // even if nothing new was fetched, so older raw files are converted again.
                sftp.Disconnect();
                if (step != null) step(Lang.T("이력을 매니저 형식으로 바꾸는 중"));
                Convert(raw, res);
            }
            return res;
        }

        // ── SFTP 보조 ──
        static string ReadRemote(SftpClient sftp, string path)
        {
            // Any exception, not only a missing path, becomes null, so the caller cannot tell an
            // absent file from a failed read.
            try
            {
                if (!sftp.Exists(path)) return null;
                using (var ms = new MemoryStream())
                {
                    sftp.DownloadFile(path, ms);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception) { return null; }
        }

        static void Download(SftpClient sftp, string remote, string local)
        {
            // The download goes to a .part file first; if it throws, the previous local file is
            // left in place and the .part file stays behind.
            string tmp = local + ".part";
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                sftp.DownloadFile(remote, f);
            if (File.Exists(local)) File.Delete(local);
            File.Move(tmp, local);
        }

        // sep로 나뉜 "키:값" 조각들을 읽는다 — 키와 값의 앞뒤 공백은 걷어 낸다.
        static Dictionary<string, string> Kv(string s, char sep)
        {
            // Only the first colon splits, so "DT: 08:15:30" gives key DT and value "08:15:30".
            // Pieces without a colon are dropped, and a repeated key keeps its last value.
            var d = new Dictionary<string, string>();
            foreach (string pair in s.Split(sep))
            {
                int c = pair.IndexOf(':');
                if (c >= 0) d[pair.Substring(0, c).Trim()] = pair.Substring(c + 1).Trim();
            }
            return d;
        }
        static string Get(Dictionary<string, string> d, string k)
        {
            string v;
            // Also tolerates a null dictionary, which Convert relies on when no PH line was found.
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        // 소수·지수·true/false를 정수로 받고, int 범위를 벗어나면 실패다.
        static bool ToInt(string v, out int n)
        {
            // Examples: "12.9" gives 12, "-1.5" gives -1 because the cast truncates toward zero,
            // "1e3" gives 1000, and "TRUE" gives 1. On failure n is left at 0, which callers use
            // as a default.
            n = 0;
            if (v == null) return false;
            v = v.Trim();
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) { n = 1; return true; }
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) { n = 0; return true; }
            double d;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ||
                double.IsNaN(d) || d < int.MinValue || d > int.MaxValue) return false;
            n = (int)d;
            return true;
        }

        static string ReadText(string path)
        {
            try
            {
                // Carriage returns are stripped so callers split on '\n' alone; read errors give
                // null, just like a missing file.
                return File.Exists(path) ? Encoding.UTF8.GetString(File.ReadAllBytes(path)).Replace("\r", "") : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Pass and Detect become the five-digit counts of the A line when the segment is closed.
        /// </summary>
        class Seg          // 금속 진행 중이던 한 선별(제품) — RUN·STOP 등에서 닫힌다
        {
            public int No;
            public string Name = "";
            /// <summary>
            /// Seconds since midnight of the event that opened the segment.
            /// </summary>
            public int Start;
            public int Pass;   // M P·M F 하나마다
            public int Detect; // M F 하나마다
        }

        // ── 변환 — raw/history에서 매니저가 보던 자리로. ──
        internal static void Convert(string raw, Result res)
        {
            string histDir = Path.Combine(raw, "history");

            // 제품 설정 파일에서 Seq → (No, Name)을 풀어 둔다 — PH 줄에서 제품을 못 찾을 때 쓴다.
            var names = new Dictionary<string, KeyValuePair<int, string>>();
            // Each settings file is newline-separated key:value text. A file needs Seq and a
            // numeric No to be registered, and a later file with the same Seq replaces an earlier
            // one.
            string prodDir = Path.Combine(raw, "settings", "product", "product_setting");
            if (Directory.Exists(prodDir))
                foreach (string f in Directory.GetFiles(prodDir, "*.txt"))
                {
                    var d = Kv(ReadText(f) ?? "", '\n');
                    string seq = Get(d, "Seq"); int no;
                    if (seq != null && ToInt(Get(d, "No"), out no))
                        names[seq] = new KeyValuePair<int, string>(no, Get(d, "Name") ?? "");
                }

            string outDir = Path.Combine(CombiRoot, res.Unit, "events");
            // Metal files are read and written in code page 949, while event files use UTF-8
            // without a BOM.
            Encoding cp949 = Encoding.GetEncoding(949);
            if (!Directory.Exists(histDir)) return;
            string[] ehFiles = Directory.GetFiles(histDir, "*-EH.txt");
            // Ordinal order of yyyy-mm-dd names processes the days in chronological order.
            Array.Sort(ehFiles, StringComparer.Ordinal);
            foreach (string ehPath in ehFiles)
            {
                Match m = ehName.Match(Path.GetFileName(ehPath));
                if (!m.Success) continue;
                string day = m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value;
                string eh = ReadText(ehPath);
                if (eh == null) continue;
                // When the PH file is missing the array holds one empty line, so index 0 yields an
                // empty dictionary, No fails to parse, and the PD_SEQ lookup is used instead.
                string[] ph = (ReadText(Path.Combine(histDir, day + "-PH.txt")) ?? "").Split('\n');

                var lines = new StringBuilder();
                var metal = new List<string>();   // 금속 자료 줄(A·B·C)
                bool hasMetal = false;            // 이 날 금속 사건이 있었는가
                Seg seg = null;                   // 금속 진행 중인 선별
                int count = 0;                    // 이 날 옮긴 이력 줄 수
                int lastAt = 0;                   // 마지막으로 본 이벤트의 시각(초)
                string head = ";" + day + ";";
                // The closure shares seg and metal with the loop below; after it runs, seg is
                // always null.
                Action<int> closeSeg = (at) =>
                {
                    if (seg == null) return;
                    // A segment opened at 3600 and closed at 3665 gives 65, which Dur writes as
                    // 00:01:05. A length of zero or less, as when the clock goes back, writes no A
                    // line.
                    int len = at - seg.Start;
                    // 길이가 1초 이상인 선별만 A 줄(선별 끝)로 남긴다.
                    if (len >= 1)
                        metal.Add("A" + head + seg.No.ToString("00") + ";" + Name(seg.Name) +
                            ";00.0;00.0;" + Dur(len) + ";" + seg.Pass.ToString("00000") + ";" +
                            seg.Detect.ToString("00000") + ";");
                    seg = null;
                };
                foreach (string el in eh.Split('\n'))
                {
                    if (el.Trim().Length == 0 || el.IndexOf('\0') >= 0) continue;  // 빈 줄·NUL이 든 줄은 건너뛴다
                    var f = Kv(el, ',');
                    string ev = Get(f, "EVENT") ?? "";
                    Match tm = timeRx.Match(Get(f, "DT") ?? "");
                    if (!tm.Success) continue;  // 시각이 없는 줄은 싣지 않는다
                    // Seconds since midnight: 08:15:30 gives 29730. The regex guarantees digits,
                    // so int.Parse cannot fail here.
                    int at = int.Parse(tm.Groups[1].Value) * 3600 + int.Parse(tm.Groups[2].Value) * 60 + int.Parse(tm.Groups[3].Value);
                    int prod = -1; string pname = "";
                    int idx;
                    // The product is looked up first in the PH line at PDHIS_IDX when it carries a
                    // numeric No, then through PD_SEQ in the settings; without either, prod stays
                    // -1 and the name stays empty.
                    Dictionary<string, string> p = int.TryParse(Get(f, "PDHIS_IDX") ?? "", out idx) &&
                        idx >= 0 && idx < ph.Length ? Kv(ph[idx], ',') : null;
                    int pr;
                    if (p != null && ToInt(Get(p, "No"), out pr))
                    {
                        prod = pr;
                        pname = Get(p, "Name") ?? "";
                    }
                    else
                    {
                        KeyValuePair<int, string> kv;
                        if (names.TryGetValue(Get(f, "PD_SEQ") ?? "", out kv))
                        {
                            prod = kv.Key;
                            pname = kv.Value;
                        }
                    }
                    int value;
                    ToInt(Get(f, "VALUE"), out value);  // 없으면 0
                    // 13~16·23~24 사건은 MDMODE가 1이면 D 표시를 붙인다.
                    int evN;
                    if (EVENT.TryGetValue(ev, out evN))
                    {
                        // The flag only applies to codes 13–16, 23 and 24, and only when MDMODE is
                        // exactly "1" after trimming.
                        bool md = (Get(f, "MDMODE") ?? "").Trim() == "1" &&
                            ((evN >= 13 && evN <= 16) || evN == 23 || evN == 24);
                        // Produces, for example, "08:15:30;13;0;3;Bread;D;". A semicolon in the
                        // product name becomes a space so the column count stays fixed.
                        lines.Append(tm.Value).Append(';').Append(evN).Append(';')
                             .Append(value).Append(';').Append(prod).Append(';')
                             .Append(pname.Replace(';', ' '))
                             .Append(md ? ";D;\n" : ";\n");
                        count++;
                    }

                    // 금속 자료(A=선별 끝, B=M CHECK, C=M F) — RUN·STOP·APP EXIT·APP START에서
                    // 열린 선별을 닫는다. APP EXIT·APP START는 직전 이벤트의 시각으로 닫는다.
                    if (ev == "RUN" || ev == "STOP" || ev == "APP EXIT" || ev == "APP START")
                    {
                        // RUN and STOP close at their own time. APP EXIT and APP START close at
                        // the previous event's time, so the stretch while the application was down
                        // is not counted in the segment.
                        closeSeg(ev == "RUN" || ev == "STOP" ? at : lastAt);
                        if (ev == "RUN")
                            seg = new Seg { No = Math.Max(0, prod), Name = pname, Start = at };
                    }
                    else if (ev == "M P" || ev == "M F")
                    {
                        hasMetal = true;
                        // 제품이 바뀌면 지금 선별을 닫고 새로 연다.
                        if (seg != null && seg.No != Math.Max(0, prod))
                            closeSeg(at);
                        if (seg == null)
                            seg = new Seg { No = Math.Max(0, prod), Name = pname, Start = at };
                        seg.Pass++;  // M P·M F 하나마다
                        if (ev == "M F")
                        {
                            seg.Detect++;
                            metal.Add("C" + head + Math.Max(0, prod).ToString("00") + ";" + Name(pname) +
                                ";00.0;00.0;" + tm.Value + ";;;;;;;");
                        }
                    }
                    else if (ev == "M CHECK")
                    {
                        hasMetal = true;
                        // VALUE의 여섯 비트를 높은 쪽부터 "1;"/"0;"으로 적는다.
                        var bits = new StringBuilder();
                        // Only the low six bits are written: value 37 (binary 100101) gives
                        // "1;0;0;1;0;1;".
                        for (int i = 5; i >= 0; i--) bits.Append((value >> i & 1) != 0 ? "1;" : "0;");
                        metal.Add("B" + head + Math.Max(0, prod).ToString("00") + ";" + Name(pname) +
                            ";00.0;00.0;" + tm.Value + ";" + bits);
                    }
                    // Updated after the event is handled, so APP EXIT and APP START see the
                    // previous event's time. Lines skipped above do not update it.
                    lastAt = at;
                }
                closeSeg(lastAt);  // 날 끝까지 열린 선별은 마지막 시각으로 닫는다

                // count rises only for names found in EVENT, so a day with only unknown events
                // writes no event file.
                if (count > 0)
                {
                    Directory.CreateDirectory(outDir);
                    // 이미 있는 파일과 줄 단위로 합친다.
                    if (Merge(Path.Combine(outDir, day + ".csv"),
                        lines.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                        "\n", new UTF8Encoding(false), true))
                        res.Changed++;
                    // Days and Events rise even when Merge found nothing to change.
                    res.Days++;
                    res.Events += count;
                }
                // M P opens a segment without adding a line, so hasMetal can be true while the list
                // is still empty. In that case no metal file is written.
                if (hasMetal && metal.Count > 0)
                {
                    Directory.CreateDirectory(LogDir);
                    // The name follows the pattern YYMMDD_UU000000.CSV, with the two-digit year
                    // from the EH file name and the unit folder number.
                    string fn = m.Groups[1].Value.Substring(2) + m.Groups[2].Value + m.Groups[3].Value +
                        "_" + res.Unit + "000000.CSV";
                    // Metal lines keep their event order: CRLF endings, code page 949 and no
                    // sorting.
                    if (Merge(Path.Combine(LogDir, fn), metal.ToArray(), "\r\n", cp949, false))
                        res.Changed++;
                    res.MetalDays++;
                }
            }
        }

        // “;”는 공백으로, 공란은 “-”로.
        static string Name(string s)
        {
            // A null or blank name becomes "-" so that column is never empty.
            s = (s ?? "").Replace(';', ' ').Trim();
            return s == "" ? "-" : s;
        }
        static string Dur(int sec)
        {
            // 3725 seconds gives "01:02:05"; past 99 hours the hour part grows beyond two digits.
            return (sec / 3600).ToString("00") + ":" + (sec / 60 % 60).ToString("00") + ":" + (sec % 60).ToString("00");
        }

        // 줄 단위 합치기 — 있던 파일이 새 줄의 앞부분이면 새 줄로 갈아 쓰고, 아니면
        // 있던 줄을 횟수까지 세어 두고 새 줄 가운데 거기 없는 것만 덧붙인다.
        static bool Merge(string path, string[] lines, string eol, Encoding enc, bool sortByTime)
        {
            // With no existing file, the new lines are written exactly as given.
            List<string> merged = new List<string>(lines);
            if (File.Exists(path))
            {
                // The existing file is decoded with the same encoding, and blank lines are dropped
                // before comparing.
                string[] have = enc.GetString(File.ReadAllBytes(path)).Replace("\r", "")
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // 새 줄도 파일 인코딩을 거친 모양으로 견준다.
                var newLines = new string[lines.Length];
                for (int i = 0; i < lines.Length; i++)
                    newLines[i] = enc.GetString(enc.GetBytes(lines[i]));
                // subset means the existing lines are an exact prefix of the new ones; in that
                // case merged stays as the new list and replaces the file.
                bool subset = have.Length <= newLines.Length;
                for (int i = 0; subset && i < have.Length; i++)
                    subset = have[i] == newLines[i];
                // Identical content: nothing is written and the caller sees no change.
                if (subset && have.Length == newLines.Length) return false;
                if (!subset)
                {
                    var cnt = new Dictionary<string, int>();
                    // Counting occurrences keeps duplicate lines intact. With existing a, a, b and
                    // new a, b, b, c, the result is a, a, b, b, c, and existing lines are never
                    // removed.
                    foreach (string ln in have) { int c; cnt.TryGetValue(ln, out c); cnt[ln] = c + 1; }
                    merged = new List<string>(have);
                    int added = 0;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        int c;
                        if (cnt.TryGetValue(newLines[i], out c) && c > 0) cnt[newLines[i]] = c - 1;
                        else { merged.Add(lines[i]); added++; }
                    }
                    // Reached when every new line was already present, in any order.
                    if (added == 0 && merged.Count == have.Length) return false;
                    if (sortByTime)
                    {
                        // 시각 칸(앞 8글자)으로, 같은 칸이면 본 순서대로.
                        var keyed = new List<KeyValuePair<string, int>>();
                        for (int i = 0; i < merged.Count; i++) keyed.Add(new KeyValuePair<string, int>(merged[i], i));
                        // Sorting is on the eight-character hh:mm:ss column, with the original
                        // index as a tie-break. Existing lines therefore stay ahead of new lines
                        // with the same time.
                        keyed.Sort((a, b) =>
                        {
                            int c = string.CompareOrdinal(a.Key.Length >= 8 ? a.Key.Substring(0, 8) : a.Key,
                                b.Key.Length >= 8 ? b.Key.Substring(0, 8) : b.Key);
                            return c != 0 ? c : a.Value.CompareTo(b.Value);
                        });
                        merged.Clear();
                        foreach (var kv in keyed) merged.Add(kv.Key);
                    }
                }
            }
            // An empty result, for example no existing file and no lines, writes nothing.
            if (merged.Count == 0) return false;
            // Every line, including the last, ends with eol.
            AtomicWrite(path, enc.GetBytes(string.Join(eol, merged.ToArray()) + eol));
            return true;
        }

        static void AtomicWrite(string path, byte[] data)
        {
            // Any .part file left by an earlier failed write is overwritten here.
            string tmp = path + ".part";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
