/*
 * Downloads a version manifest and image over FTP into a per-variant local cache, verifies size
 * and SHA-256, and falls back to the cached copy when the server cannot be read. Devices are found
 * in two ways: by listening for multicast announcements and by sending a status query to every
 * host on small local subnets. Replies feed callbacks and a shared list of known addresses, which
 * is re-queried about every two seconds. Over SSH a device is probed for its model and installed
 * version, and Install uploads, self-tests, swaps and restarts the program. The Package returned
 * by Fetch is the input to both Install and MakeUsb, which copies the image and manifest to a
 * removable drive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace LorveLix
{
    // HMI 업데이트: 서버에서 판을 받아 두고, 장비를 찾아 SSH 로 바꿔 넣거나 USB 에 담는다.
    internal static class HmiUpdate
    {
        // ---------------- 서버 ----------------
        internal const string ServerDir = "/HDD1/FIRMWARE/VALVE/TEST_TOOL/RaspberryPi/WCMD";
        /// <summary>
        /// Used for the cache folder, the server folder and Device.Variant unless Probe sees a
        /// Compute Module model, which selects "comfilepi".
        /// </summary>
        internal const string DefaultVariant = "raspi4";
        internal const string AppDir = "/home/pi/apps/WCMD";
        /// <summary>
        /// Probe trusts the binary's --version only when the binary contains this string, and
        /// Install expects the self-test output to begin with it.
        /// </summary>
        private const string Marker = "WCMD-SELFTEST-OK";
        internal const string GatePassword = "<GATE_PASSWORD>";

        // ---------------- 캐시 ----------------
        //   %LocalAppData%\Ralrovan\HmiUpdate\<variant>\ 아래에 받아 두며{version.json, WCMD_*.sqfs}, sha256 이 맞으면 다시 받지 않는다.
        private static string CacheDir(string variant)
        {
            // Result is LocalApplicationData, then two fixed folders, then variant; variant is
            // used as a path segment as given.
            return Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Ralrovan"), "HmiUpdate"), variant);
        }

        // ---------------- 받기("서버 → PC") ----------------

        public class Package
        {
            /// <summary>
            /// Filled by Parse; Sha256 is lower-case and 64 characters long, and Size is the byte
            /// count the manifest promises.
            /// </summary>
            public string Variant = "", Version = "", File = "", Sha256 = "", Notes = "";
            public long Size;
            public string LocalPath = "", JsonPath = "";
        }

        /// <summary>
        /// fromCache is true only when the server path failed and the previously saved manifest
        /// still matches its image; otherwise the original error is rethrown.
        /// </summary>
        public static Package Fetch(string variant, Action<int> progress, out bool fromCache)
        {
            string dir = CacheDir(variant);
            string jsonPath = Path.Combine(dir, "version.json");
            fromCache = false;
            try
            {
                // Setting this variable to "1" forces the failure path, so the cache fallback can
                // be exercised without a server.
                if (Environment.GetEnvironmentVariable("NM_HMI_OFFLINE_TEST") == "1")
                    throw new IOException("offline test");

                byte[] json;
                using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "nvapp", "<FTP_PASSWORD>"))
                using (MemoryStream mem = new MemoryStream())
                {
                    // The manifest is always fetched fresh into memory; it reaches disk only after
                    // the image is in place.
                    ftp.Retr(ServerDir + "/" + variant + "/version.json", mem, null);
                    json = mem.ToArray();
                }

                Package p = Parse(json, variant, dir);
                // If the cached image already matches the new manifest's size and hash, the
                // download is skipped entirely.
                if (!IsGood(p))
                {
                    Directory.CreateDirectory(dir);
                    // This also removes any leftover .part file whose name matches WCMD_*.
                    foreach (string old in Directory.GetFiles(dir, "WCMD_*"))     // 다른 판은 지운다
                    {
                        try { File.Delete(old); } catch (Exception) { }
                    }

                    // .part 로 받아서 다 받은 것이 확인된 다음에 이름을 바꾼다.
                    string part = p.LocalPath + ".part";
                    using (MiniFtp ftp = new MiniFtp("203.0.113.10", 10021, "nvapp", "<FTP_PASSWORD>"))
                    using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
                    {
                        int last = -1;
                        ftp.Retr(ServerDir + "/" + variant + "/" + p.File, fs, got =>
                        {
                            // Example: Size 50,000,000 and got 12,500,000 gives 25. Comparing with
                            // last means progress fires only when the percentage changes, so at
                            // most about 101 times; with Size 0 it reports 0.
                            int pct = p.Size > 0 ? (int)(got * 100 / p.Size) : 0;
                            if (pct != last) { last = pct; if (progress != null) progress(pct); }
                        });
                    }
                    // File.Move throws if the target exists, so any earlier copy is deleted first.
                    if (File.Exists(p.LocalPath)) File.Delete(p.LocalPath);
                    File.Move(part, p.LocalPath);

                    // A mismatch lands in the catch below, which then tries the manifest saved by
                    // an earlier run.
                    if (!IsGood(p))                                   // 내려받은 것이 약속과 다르면 받지 않는다
                        throw new Exception("sha256 mismatch");
                }

                // json 은 마지막에 쓴다. {version.json 만 있고 판은 없는} 상태가 나오지 않는다.
                File.WriteAllBytes(jsonPath, json);
                return p;
            }
            catch (Exception)
            {
                // 서버를 못 읽게 됐으면 내려받아 둔 판으로(sha256 을 다시 검산).
                if (File.Exists(jsonPath))
                {
                    // If this Parse throws, its exception replaces the original server error.
                    Package p = Parse(File.ReadAllBytes(jsonPath), variant, dir);
                    if (IsGood(p)) { fromCache = true; return p; }
                }
                // Bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        private static Package Parse(byte[] raw, string variant, string dir)
        {
            // The byte-order mark is trimmed because UTF8.GetString keeps it as a character.
            object o = MiniJson.Parse(System.Text.Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null) throw new FormatException("version.json");

            Package p = new Package();
            p.Variant = variant;
            p.Version = Str(d, "version");
            p.File = Str(d, "file");
            // An unparsable or missing size leaves 0, so IsGood then accepts only an empty file.
            long.TryParse(Str(d, "size"), out p.Size);
            // Lower-cased so it compares equal to Sha256Of's lower-case hex.
            p.Sha256 = Str(d, "sha256").ToLowerInvariant();

            object no;
            Dictionary<string, object> notes = d.TryGetValue("notes", out no) ? no as Dictionary<string, object> : null;
            if (notes != null)
            {
                // Notes use the UI language first, then English, then Korean, and stay empty if
                // none is present.
                p.Notes = Str(notes, Lang.Code);
                if (p.Notes == "") p.Notes = Str(notes, "en");
                if (p.Notes == "") p.Notes = Str(notes, "ko");
            }

            // The file must be a bare name, so LocalPath stays inside the cache folder and the FTP
            // path stays inside the variant folder; only the hash's length is checked, not its
            // digits.
            if (p.Version == "" || p.File == "" || p.File.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0
                || p.File.Contains("..") || p.Sha256.Length != 64)
                throw new FormatException("version.json");

            p.LocalPath = Path.Combine(dir, p.File);
            p.JsonPath = Path.Combine(dir, "version.json");
            return p;
        }

        internal static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return "";
            // Numbers are formatted with no decimals, so a JSON size of 123456789 becomes
            // "123456789" rather than "1.23456789E+08".
            if (v is double) return ((double)v).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return v.ToString();
        }

        private static bool IsGood(Package p)
        {
            // The length check runs first, so a file of the wrong size is never hashed.
            return File.Exists(p.LocalPath) && new FileInfo(p.LocalPath).Length == p.Size
                   && Sha256Of(p.LocalPath) == p.Sha256;
        }

        internal static string Sha256Of(string path)
        {
            // Example: hash bytes AB 01 become "AB-01", then "ab01".
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // ---------------- 찾기 ----------------

        public class Device
        {
            /// <summary>
            /// Unit is read from bytes 1–4 of a reply.
            /// </summary>
            public int Unit;
            public string Ip = "";
            /// <summary>
            /// True once a status reply has been seen; Run and Comm come from bytes 13 and 14 of
            /// that reply.
            /// </summary>
            public bool HasStatus;
            public bool Run, Comm;
            public string Version = "", Model = "";
            public string Variant = DefaultVariant;
            public string Note = "";
            public bool Probed;               // Model/Version/Variant 가 확인됨
            public bool Asked;
        }

        // 멀티캐스트를 듣고, 서브넷의 번호를 차례로 직접 묻는다.
        internal sealed class Finder : IDisposable
        {
            /// <summary>
            /// Invoked on background receive threads, not the UI thread. It fires on every status
            /// reply but only on the first multicast sighting of an address.
            /// </summary>
            public Action<string, int, bool, bool, bool> Seen;              // ip, unit, hasStatus, run, comm
            /// <summary>
            /// Receives the raw status reply bytes, at least 16 long.
            /// </summary>
            public Action<string, byte[]> Status;
            /// <summary>
            /// Shared by the receive threads, the poll thread and Add, and always locked on itself.
            /// </summary>
            private readonly List<string> known = new List<string>();

            private UdpClient mcast, query;
            /// <summary>
            /// Volatile so the background loops see the write made by Dispose.
            /// </summary>
            private volatile bool stop;

            /// <summary>
            /// The two sockets are set up independently, and a failure leaves that one null. The
            /// multicast socket uses a fixed port with ReuseAddress so other listeners can share
            /// it. The query socket takes an ephemeral port, and replies to Ask arrive there.
            /// </summary>
            public void Start()
            {
                try
                {
                    mcast = new UdpClient();
                    mcast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    mcast.Client.Bind(new IPEndPoint(IPAddress.Any, 31072));
                    foreach (IPAddress a in LocalAddresses())
                    {
                        // Joins the group on each local IPv4 address so announcements are heard on
                        // every adapter.
                        try { mcast.JoinMulticastGroup(IPAddress.Parse("239.168.0.21"), a); }
                        catch (Exception) { }                     // 어댑터 하나의 거부는 전체를 죽이지 않는다
                    }
                    new System.Threading.Thread(() => Receive(mcast, false)) { IsBackground = true }.Start();
                }
                catch (Exception) { mcast = null; }

                try
                {
                    query = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                    new System.Threading.Thread(() => Receive(query, true)) { IsBackground = true }.Start();
                    new System.Threading.Thread(Poll) { IsBackground = true }.Start();
                    // 첫 질의는 Finder.Sweep 이 보낸다.
                }
                catch (Exception) { query = null; }
            }

            /// <summary>
            /// Returns at once and scans on its own thread with 2 ms between sends. Hosts are not
            /// added to known here; only those that answer are added, by Receive.
            /// </summary>
            public void Sweep()
            {
                if (query == null) return;
                new System.Threading.Thread(() =>
                {
                    foreach (string ip in SubnetHosts())
                    {
                        if (stop) return;
                        Ask(ip);
                        System.Threading.Thread.Sleep(2);
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Records a manually entered address so Poll keeps asking it, and asks it immediately.
            /// </summary>
            public void Add(string ip)
            {
                lock (known) { if (!known.Contains(ip)) known.Add(ip); }
                Ask(ip);
            }

            // 아는 장비를 주기적으로 다시 묻는다.
            private void Poll()
            {
                while (!stop)
                {
                    string[] snap;
                    lock (known) snap = known.ToArray();
                    foreach (string ip in snap) Ask(ip);
                    // Sleeping in 100 ms steps lets stop be noticed quickly while keeping a cycle
                    // of about two seconds.
                    for (int i = 0; i < 20 && !stop; i++) System.Threading.Thread.Sleep(100);
                }
            }

            private void Ask(string ip)
            {
                // Only three bytes are non-zero. Bytes 5–8 read back as the int 8, the same id
                // Receive accepts as a status reply.
                byte[] frame = new byte[13];
                frame[5] = 8; frame[9] = 86; frame[10] = 78;
                // Errors are swallowed, including the one thrown when query is null because its
                // socket failed to open.
                try { query.Send(frame, frame.Length, new IPEndPoint(IPAddress.Parse(ip), 10026)); }
                catch (Exception) { }
            }

            private void Receive(UdpClient sock, bool isStatus)
            {
                while (!stop)
                {
                    try
                    {
                        IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = sock.Receive(ref ep);
                        // Unit and id are read from offsets 1 and 5 in host byte order, so shorter
                        // frames are dropped.
                        if (data.Length < 13) continue;
                        int unit = BitConverter.ToInt32(data, 1);
                        int id = BitConverter.ToInt32(data, 5);
                        string ip = ep.Address.ToString();

                        if (isStatus)
                        {
                            // A status reply needs at least 16 bytes because bytes 13 and 14 are
                            // read.
                            if (id != 8 || data.Length < 16) continue;
                            lock (known) { if (!known.Contains(ip)) known.Add(ip); }
                            if (Seen != null) Seen(ip, unit, true, data[13] != 0, data[14] != 0);
                            if (Status != null) Status(ip, data);
                        }
                        else
                        {
                            // From multicast only id 1 counts; a new address is reported once
                            // without status and asked at once, so a status reply follows.
                            if (id != 1) continue;
                            bool isNew;
                            lock (known) { isNew = !known.Contains(ip); if (isNew) known.Add(ip); }
                            if (isNew)
                            {
                                if (Seen != null) Seen(ip, unit, false, false, false);
                                Ask(ip);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Close in Dispose makes Receive throw, and the stop check ends the
                        // thread; other errors back off for 200 ms.
                        if (stop) break;
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }

            public void Dispose()
            {
                // Poll and Sweep threads end within their next sleep once stop is set.
                stop = true;
                try { if (mcast != null) mcast.Close(); } catch (Exception) { }
                try { if (query != null) query.Close(); } catch (Exception) { }
            }
        }

        private static List<IPAddress> LocalAddresses()
        {
            List<IPAddress> r = new List<IPAddress>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only IPv4 addresses of interfaces that are up and not loopback are collected.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) r.Add(u.Address);
            }
            return r;
        }

        private static List<string> SubnetHosts()
        {
            List<string> r = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask == null) continue;
                    byte[] a = u.Address.GetAddressBytes(), m = u.IPv4Mask.GetAddressBytes();
                    uint ip = ((uint)a[0] << 24) | ((uint)a[1] << 16) | ((uint)a[2] << 8) | a[3];
                    uint mask = ((uint)m[0] << 24) | ((uint)m[1] << 16) | ((uint)m[2] << 8) | m[3];
                    if (mask == 0 || (~mask) > 1023) continue;    // /22 보다 넓으면 건너뛴다
                    if (a[0] == 169) continue;                    // 자동할당 대역
                    uint baseNet = ip & mask, host = ~mask;
                    for (uint h = 1; h < host; h++)
                    {
                        uint x = baseNet + h;
                        if (x == ip) continue;
                        r.Add(((x >> 24) & 255) + "." + ((x >> 16) & 255) + "." + ((x >> 8) & 255) + "." + (x & 255));
                    }
                }
            }
            return r;
        }

        // ---------------- SSH(HMI OS 계정) ----------------

        internal static string SshPass = "<SSH_PASSWORD>";
        private const string SshUser = "pi";

        public static bool IsAuthError(Exception ex)
        {
            // Lets a caller tell a rejected password apart from network or command failures.
            return ex is SshAuthenticationException;
        }

        internal static ConnectionInfo Conn(string ip, string pass)
        {
            // The 10-second timeout bounds connection and authentication.
            return new PasswordConnectionInfo(ip, 22, SshUser, pass) { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// Line one of the output is the board model, with the device-tree string's NULs removed.
        /// Line two is the real version when the marker is present, "-" when the binary lacks it,
        /// or "none" when no binary exists.
        /// </summary>
        public static void Probe(Device d, string pass)
        {
            using (SshClient ssh = new SshClient(Conn(d.Ip, pass)))
            {
                ssh.Connect();
                SshCommand c = ssh.RunCommand(
                    "tr -d '\\0' < /proc/device-tree/model 2>/dev/null; echo; " +
                    "if grep -a -q " + Marker + " /home/pi/apps/WCMD/WCMD 2>/dev/null; then " +
                    "/home/pi/apps/WCMD/WCMD --version; " +
                    "elif [ -f /home/pi/apps/WCMD/WCMD ]; then echo -; " +
                    "else echo none; fi");
                string[] lines = c.Result.Replace("\r", "").Split('\n');
                d.Model = lines.Length > 0 ? lines[0].Trim() : "";
                d.Version = lines.Length > 1 ? lines[1].Trim() : "";
                // A model containing "Compute Module", in any case, selects "comfilepi"; any other
                // model keeps the default.
                d.Variant = d.Model.IndexOf("Compute Module", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "comfilepi" : DefaultVariant;
                d.Probed = true;
                ssh.Disconnect();
            }
        }

        // ---------------- 보내기(SSH) ----------------

        // 실제 재기동까지 본다.
        public static void Install(Device d, Package p, string pass,
                                   Action<string> step, Action<int> progress)
        {
            // step and progress are called directly, so both must be non-null. The order is upload
            // to WCMD.new, self-test, swap, restart and confirm.
            step(Lang.T("파일을 장비로 보내는 중"));
            using (SftpClient sftp = new SftpClient(Conn(d.Ip, pass)))
            {
                sftp.Connect();
                using (FileStream fs = File.OpenRead(p.LocalPath))
                {
                    int last = -1;
                    sftp.UploadFile(fs, "/home/pi/apps/WCMD/WCMD.new", true, sent =>
                    {
                        // sent is ulong, so Size is cast to match.
                        int pct = p.Size > 0 ? (int)(sent * 100 / (ulong)p.Size) : 0;
                        if (pct != last) { last = pct; progress(pct); }
                    });
                }
                sftp.Disconnect();
            }

            using (SshClient ssh = new SshClient(Conn(d.Ip, pass)))
            {
                ssh.Connect();

                step(Lang.T("장비에서 시험 실행하는 중"));
                // LD_BIND_NOW makes the loader resolve every symbol at start, so a missing library
                // fails here instead of later.
                SshCommand r = ssh.RunCommand("cd /home/pi/apps/WCMD && chmod 755 WCMD.new && " +
                                              "LD_BIND_NOW=1 ./WCMD.new --selftest");
                // Example: version 2.3 for raspi4 expects exactly "WCMD-SELFTEST-OK 2.3 raspi4",
                // so an image built for another board fails here.
                string expect = Marker + " " + p.Version + " " + p.Variant;
                if (r.ExitStatus != 0 || r.Result.Trim() != expect)
                {
                    // Only WCMD.new is removed, so the installed program is left as it was.
                    ssh.RunCommand("rm -f /home/pi/apps/WCMD/WCMD.new");
                    string why = (r.Result + " " + r.Error).Trim();
                    // The device output is capped at 160 characters for the message.
                    if (why.Length > 160) why = why.Substring(0, 160);
                    throw new Exception(Lang.T("이 장비에서 실행되지 않는 파일입니다") + " (" + why + ")");
                }

                step(Lang.T("프로그램을 바꿔 넣는 중"));
                // An unknown ("") or unmarked ("-") version is recorded as "1.4". The command
                // below removes WCMD.old and WCMD.bad, keeps the current binary as WCMD.old, and
                // writes update/pending as four lines: from, new version, 0, and the Unix time.
                string from = d.Version == "" || d.Version == "-" ? "1.4" : d.Version;
                // 기존 파일은 WCMD.old 로 남긴다.
                SshCommand w = ssh.RunCommand(
                    "cd /home/pi/apps/WCMD && rm -f WCMD.old WCMD.bad && " +
                    "mv WCMD WCMD.old && mv WCMD.new WCMD && " +
                    "mkdir -p update && rm -f update/failed_version && " +
                    "printf '%s\\n%s\\n0\\n%s\\n' " + Sq(from) + " " + Sq(p.Version) + " \"$(date +%s)\" " +
                    "> update/pending && sync");
                // The command is chained with &&, so it stops at the first failing step, and a
                // non-zero exit is raised with its output.
                if (w.ExitStatus != 0) throw new Exception((w.Error + " " + w.Result).Trim());

                step(Lang.T("HMI 를 다시 띄우는 중"));
                // "; true" makes a missing process harmless; nothing in this method starts WCMD
                // again, so the loop relies on it reappearing.
                ssh.RunCommand("pkill -x WCMD; true");
                // Up to 20 checks two seconds apart, about 40 seconds in all.
                for (int i = 0; i < 20; i++)
                {
                    System.Threading.Thread.Sleep(2000);
                    SshCommand ck = ssh.RunCommand("pgrep -x WCMD > /dev/null && /home/pi/apps/WCMD/WCMD --version");
                    // Success needs both a running process and a --version that exactly matches
                    // the package version; only then is d.Version updated.
                    if (ck.ExitStatus == 0 && ck.Result.Trim() == p.Version)
                    {
                        d.Version = p.Version;
                        ssh.Disconnect();
                        return;
                    }
                }
                throw new Exception(Lang.T("새 판이 뜨는 것을 확인하지 못했습니다. 장비 화면을 확인해 주세요."));
            }
        }

        // 셸에 넘기는 값을 작은따옴표로 감싼다.
        private static string Sq(string s)
        {
            // Example: it's becomes 'it'\''s', and null becomes ''.
            return "'" + (s ?? "").Replace("'", "'\\''") + "'";
        }

        // ---------------- USB
        //   {USB}/ralrovan/update/<variant>/version.json + WCMD_*.sqfs 그대로.
        //   라즈베리 부트 파티션(ralrovan/update.pak 또는 cmdline.txt+config.txt)은 이동식으로 잡히더라도 제외한다.
        public static List<DriveInfo> RemovableDrives()
        {
            List<DriveInfo> r = new List<DriveInfo>();
            // When set, drives whose name starts with this prefix, such as "E", are treated as
            // removable.
            string fake = (Environment.GetEnvironmentVariable("NM_HMI_USB_TEST") ?? "").ToUpperInvariant();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    bool listed = di.DriveType == DriveType.Removable ||
                                  (fake != "" && di.Name.ToUpperInvariant().StartsWith(fake));
                    // A drive is listed only if it is ready and is not a Pi boot partition; a
                    // drive that throws while checked is skipped.
                    if (listed && di.IsReady && !IsPiBootPartition(di)) r.Add(di);
                }
                catch (Exception) { }
            }
            return r;
        }

        // ralrovan/update.pak 또는 cmdline.txt + config.txt 가 실제로 있는지 확인한다.
        public static bool IsPiBootPartition(DriveInfo di)
        {
            try
            {
                // Any error returns false, so the drive is then treated as an ordinary one.
                string root = di.RootDirectory.FullName;
                if (File.Exists(Path.Combine(Path.Combine(root, "ralrovan"), "update.pak"))) return true;
                return File.Exists(Path.Combine(root, "cmdline.txt")) && File.Exists(Path.Combine(root, "config.txt"));
            }
            catch (Exception) { return false; }
        }

        // HMI(Linux)가 실제로 읽을 수 있는 형식인가?
        public static bool IsReadableByHmi(DriveInfo di)
        {
            string f = "";
            // DriveFormat can throw for a drive that is not ready; the empty result then fails the
            // check, and exFAT is not accepted.
            try { f = di.DriveFormat.ToUpperInvariant(); } catch (Exception) { }
            return f == "FAT32" || f == "FAT" || f == "NTFS";
        }

        public static string MakeUsb(DriveInfo di, Package p)
        {
            // The folder layout is the drive root, then ralrovan, update and the variant.
            string dir = Path.Combine(Path.Combine(Path.Combine(di.RootDirectory.FullName, "ralrovan"), "update"), p.Variant);
            Directory.CreateDirectory(dir);
            // Other images are removed so a single WCMD_* file remains beside the manifest.
            foreach (string old in Directory.GetFiles(dir, "WCMD_*")) File.Delete(old);
            string dst = Path.Combine(dir, p.File);
            File.Copy(p.LocalPath, dst, true);
            // JsonPath is set only by Parse, so p must come from Fetch.
            File.Copy(p.JsonPath, Path.Combine(dir, "version.json"), true);
            // The copy on the drive is hashed again; on a mismatch both copied files stay on the
            // drive.
            if (Sha256Of(dst) != p.Sha256) throw new Exception("sha256 mismatch");
            return dir;
        }
    }
}
