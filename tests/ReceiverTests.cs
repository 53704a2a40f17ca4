/*
 * Drives the NetSync receiver over real loopback sockets, and for uploads through its Handle entry
 * point directly. The Net helpers hold the shared state: one per-process working folder, one free
 * port chosen once, and a receiver restarted only when it is not already listening on that port.
 * Raw frames each request by hand and reads until the receiver closes the connection, so each call
 * is one request on its own connection. Apk and Terminal build an update file with its
 * version.json and launch the Python terminal stub that posts to the receiver, so the update tests
 * can follow a job from StartUpdate to Done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace LorveLix.Tests {
    // Receiver (NetSync) on loopback, and the terminal app update with stubs/terminal.py posting to it.
    [Collection("app")]
    public class ReceiverTests {
        /// <summary>
        /// Status registers the unit with the sender's address. The log name sent with a lower-case
        /// .csv extension comes back from sizes as .CSV and is listed before events. Unit 47's
        /// upload stays out of unit 41's listing.
        /// </summary>
        [Fact]
        public void Status_makes_a_machine_put_and_sizes_list_its_files_and_a_second_address_conflicts() {
            int port = Net.Start();
            string json = "{\"unit\":\"41\",\"connected\":true,\"run\":false,\"appCode\":100}";
            Assert.Equal("200 ok", Net.Http(port, "POST", "/combi/status?unit=41", json));
            NetSync.Machine m = Net.Machine("41");
            Assert.Equal("127.0.0.1", m.Ip);
            Assert.False(m.Conflict);
            Assert.Equal("100", NetSync.JsonValue(m.Json, null, "appCode"));
            Assert.Equal("200 size=3", Net.Http(port, "POST", "/combi/put?unit=41&kind=events&name=2026-12-01.csv&offset=0", "a;b"));
            Assert.Equal("200 size=2", Net.Http(port, "POST", "/combi/put?unit=41&kind=log&name=261201_41000000.csv&offset=0", "xy"));
            Assert.Equal("200 size=1", Net.Http(port, "POST", "/combi/put?unit=47&kind=log&name=261201_47000000.CSV&offset=0", "z"));
            Assert.Equal("200 log/261201_41000000.CSV=2\nevents/2026-12-01.csv=3\n", Net.Http(port, "GET", "/combi/sizes?unit=41", null));

            Assert.Equal("200 ok", Net.Http(port, "POST", "/combi/status?unit=41", json, "127.0.0.2"));
            m = Net.Machine("41");
            Assert.Equal("127.0.0.2", m.Ip);
            Assert.True(m.Conflict);
        }

        [Fact]
        public void Put_writes_at_zero_appends_at_the_size_and_refuses_other_offsets_units_kinds_and_names() {
            // Goes through NetSync.Handle without a socket, so it needs only the working folder
            // from Home, not a running receiver.
            Net.Home();
            string q = "/combi/put?unit=43&kind=events&name=2026-12-02.csv&offset=";
            Assert.Equal("200 size=4", Net.Put(q + "0", "abcd"));
            // An offset equal to the current size appends: 4 bytes, then 2 at offset 4, give size
            // 6.
            Assert.Equal("200 size=6", Net.Put(q + "4", "ef"));
            // Any other nonzero offset, inside or past the end, answers 409 with the current size.
            Assert.Equal("409 size=6", Net.Put(q + "5", "X"));
            Assert.Equal("409 size=6", Net.Put(q + "9", "X"));
            // An empty body at an offset inside the file is accepted and reports the size
            // unchanged; the content check below shows nothing was cut.
            Assert.Equal("200 size=6", Net.Put(q + "2", ""));
            Assert.Equal("abcdef", File.ReadAllText(Path.Combine(Path.Combine(Path.Combine(NetSync.CombiRoot, "43"), "events"), "2026-12-02.csv")));
            // Offset 0 writes from scratch, so the 6-byte file becomes 2 bytes.
            Assert.Equal("200 size=2", Net.Put(q + "0", "gh"));
            string a = "unit=43&kind=events&name=2026-12-02.csv&offset=0", l = "unit=43&kind=log&name=261201_43000000.CSV&offset=0";
            // Each variant must be refused with 400. They are a one-digit or non-digit unit, an
            // unknown kind, a name whose encoded prefix climbs out of the folder, and a name off
            // its pattern. They also include a negative or missing offset, and a log name whose
            // unit part differs from the unit or whose part after it is one digit short.
            foreach (string bad in new[] { a.Replace("=43", "=4"), a.Replace("=43", "=4a"), a.Replace("events", "other"),
                a.Replace("name=", "name=..%2F"), a.Replace("12-02", "12-2"), a.Replace("=0", "=-1"), a.Replace("&offset=0", ""),
                l.Replace("_43", "_44"), l.Replace("_43000000", "_4300000") })
                Assert.StartsWith("400 ", Net.Put("/combi/put?" + bad, "x"));
            // The unchanged log name is accepted, so each refusal above comes from its single
            // change.
            Assert.Equal("200 size=1", Net.Put("/combi/put?" + l, "x"));
        }

        /// <summary>
        /// The nonce from StartUpdate ties chunks to one job for one unit, and a chunk must lie
        /// wholly inside the 3000-byte file.
        /// </summary>
        [Fact]
        public void Apk_serves_only_the_running_jobs_chunks_inside_the_file() {
            int port = Net.Start();
            CombiApk.Info info = Net.Apk(3000, 200, "2.0.0");
            byte[] file = File.ReadAllBytes(info.Path);
            NetSync.UpdateJob job = NetSync.StartUpdate("45", info, "1.0.0");
            string q = "/combi/apk?unit=45&n=" + job.Nonce;
            byte[] got;
            // 2048 + 952 ends exactly at 3000, so this is the file's tail byte for byte.
            Assert.Equal(200, Net.Get(q + "&offset=2048&len=952", out got));
            Assert.Equal(file.Skip(2048).ToArray(), got);
            // 2048 + 1024 = 3072 runs past 3000, so the chunk is refused whole rather than cut
            // short.
            Assert.Equal(404, Net.Get(q + "&offset=2048&len=1024", out got));
            Assert.Equal(404, Net.Get("/combi/apk?unit=45&n=x&offset=0&len=10", out got));
            Assert.Equal(404, Net.Get("/combi/apk?unit=46&n=" + job.Nonce + "&offset=0&len=10", out got));
            // A zero length or a negative offset is a malformed request (400), not an unknown
            // chunk (404).
            Assert.Equal(400, Net.Get(q + "&offset=0&len=0", out got));
            Assert.Equal(400, Net.Get(q + "&offset=-1&len=10", out got));
            // A new job for the same unit replaces the old one, and the old nonce then finds
            // nothing.
            NetSync.UpdateJob next = NetSync.StartUpdate("45", info, "1.0.0");
            Assert.Equal(404, Net.Get(q + "&offset=0&len=10", out got));
            string q2 = "/combi/apk?unit=45&n=" + next.Nonce + "&offset=0&len=10";
            Assert.Equal(200, Net.Get(q2, out got));
            // reaching the job's code ends it; its chunks are then refused
            Assert.Equal("200 ok", Net.Http(port, "POST", "/combi/status?unit=45", "{\"appCode\":200}"));
            Assert.True(next.Done);
            Assert.Equal(404, Net.Get(q2, out got));
            // Clears the finished job so later tests on this unit start without one.
            NetSync.TakeUpdate("45");
        }

        /// <summary>
        /// SaveSettings writes exactly two lines and LoadSettings reads them back. A port it
        /// rejects (80 here) keeps the value already held, while the enabled flag is still taken.
        /// </summary>
        [Fact]
        public void Netsync_ini_enabled_and_port_are_written_and_read_back_and_a_bad_port_is_ignored() {
            // Path.Combine returns the second part as it stands when that part is rooted, and
            // appends it under the home folder otherwise.
            string ini = Path.Combine(Path.Combine(Net.Home(), @"C:\Ralrovan\Metal\system"), "netsync.ini");
            bool en = NetSync.Enabled; int port = NetSync.Port;
            // The statics are shared by every test in the collection, so the finally block
            // restores the values found on entry.
            try {
                NetSync.Enabled = false; NetSync.Port = 20123;
                NetSync.SaveSettings();
                Assert.Equal(new[] { "enabled=0", "port=20123" }, File.ReadAllLines(ini));
                NetSync.Enabled = true; NetSync.Port = 18090;
                NetSync.LoadSettings();
                Assert.False(NetSync.Enabled);
                Assert.Equal(20123, NetSync.Port);
                File.WriteAllLines(ini, new[] { "enabled=1", "port=80" });
                NetSync.LoadSettings();
                Assert.True(NetSync.Enabled);
                Assert.Equal(20123, NetSync.Port);
            } finally { NetSync.Enabled = en; NetSync.Port = port; }
        }

        [Fact]
        public void Terminal_follows_update_to_the_new_version_and_a_bad_file_ends_failed() {
            int port = Net.Start();
            // 600 << 10 is 614400 bytes. The stub starts at code 100, version 1.0.0, so code 200
            // is a newer version.
            CombiApk.Info info = Net.Apk(600 << 10, 200, "2.0.0");
            using (Net.Terminal(port, "42", Path.Combine(Net.Home(), "term42"))) {
                Assert.True(Net.Wait(() => Net.Machine("42") != null, 15000), "no status");
                NetSync.UpdateJob job = NetSync.StartUpdate("42", info, "1.0.0");
                var seen = new List<string>();
                // Progress is sampled every 100 ms until the job ends, so only states lasting
                // across a poll are sure to be seen. The test needs at least one downloading:
                // value and the installing state.
                Assert.True(Net.Wait(() => { seen.Add(job.Progress); return NetSync.Job("42").Done; }, 30000), "no end");
                Assert.Equal("", job.Error);
                Assert.Contains(seen, p => p.StartsWith("downloading:", StringComparison.Ordinal));
                Assert.Contains("installing", seen);
                // appVer is waited for up to 5 s rather than read at once when the job ends.
                Assert.True(Net.Wait(() => NetSync.JsonValue(Net.Machine("42").Json, null, "appVer") == "2.0.0", 5000));
                Assert.Equal("200", NetSync.JsonValue(Net.Machine("42").Json, null, "appCode"));
                NetSync.TakeUpdate("42");

                CombiApk.Info bad = Net.Apk(100 << 10, 300, "3.0.0");
                // Flips one bit after Apk stored the SHA-256 in version.json, so the file no
                // longer matches its hash. The job must end with the error verify, and the unit
                // must keep code 200.
                byte[] b = File.ReadAllBytes(bad.Path); b[500] ^= 1; File.WriteAllBytes(bad.Path, b);
                NetSync.UpdateJob fail = NetSync.StartUpdate("42", bad, "2.0.0");
                Assert.True(Net.Wait(() => NetSync.Job("42").Done, 30000), "no failure");
                Assert.Equal("verify", fail.Error);
                Assert.Equal("200", NetSync.JsonValue(Net.Machine("42").Json, null, "appCode"));
                NetSync.TakeUpdate("42");
            }
        }
    }

    // Shared by the receiver and weight checker tests.
    internal static class Net {
        static string home;
        static int port;

        // A working folder of the run's own, so C:\Ralrovan\... is made inside it.
        public static string Home() {
            // The folder is named by the process id and made once. The current directory is set on
            // every call, so relative paths resolve inside that folder.
            if (home == null) { home = Path.Combine(Path.GetTempPath(), "lx-term-" + Process.GetCurrentProcess().Id); Directory.CreateDirectory(home); }
            Directory.SetCurrentDirectory(home);
            return home;
        }

        public static int Start() {
            Home();
            // Binding port 0 lets the system pick a free loopback port. The listener is stopped at
            // once so the receiver can take the port, and the choice is kept for the whole run.
            if (port == 0) {
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            }
            // Restarts only when the receiver is not listening or listens elsewhere. It counts as
            // ready when GET / answers 200 LorveLix receiver, with a refused connection meaning
            // not yet, for up to 10 s; ListenError goes into the failure message.
            if (!NetSync.Listening || NetSync.Port != port) {
                NetSync.Enabled = true; NetSync.ForcedPort = 0; NetSync.Port = port;
                NetSync.Start();
                Assert.True(Wait(() => { try { return Http(port, "GET", "/", null) == "200 LorveLix receiver"; } catch (SocketException) { return false; } }, 10000), "receiver: " + NetSync.ListenError);
            }
            return port;
        }

        /// <summary>
        /// Calls cond at least once, then every 100 ms. It returns true as soon as cond holds, and
        /// false once a failed check comes after the deadline.
        /// </summary>
        public static bool Wait(Func<bool> cond, int ms) {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!cond()) { if (DateTime.Now > end) return false; Thread.Sleep(100); }
            return true;
        }

        public static NetSync.Machine Machine(string unit) {
            // Only entries with an empty Kind match, so other entries listed for the same unit are
            // passed over.
            return NetSync.Machines().Find(m => m.Unit == unit && m.Kind == "");
        }

        public static string Put(string target, string body) {
            string code, text;
            // code holds the full status text, and its first three characters are the number, so
            // the result has the same shape as Http's.
            NetSync.Handle("POST", target, Encoding.UTF8.GetBytes(body), "127.0.0.1", out code, out text);
            return code.Substring(0, 3) + " " + text;
        }

        /// <summary>
        /// Uses the port stored by Start, so Start must have run first.
        /// </summary>
        public static int Get(string target, out byte[] got) { return Raw(port, "GET", target, null, "127.0.0.1", out got); }

        public static string Http(int port, string method, string target, string body, string from = "127.0.0.1") {
            byte[] got;
            int code = Raw(port, method, target, body == null ? null : Encoding.UTF8.GetBytes(body), from, out got);
            return code + " " + Encoding.UTF8.GetString(got);
        }

        // One request from the given local address; the status code, and the body in got.
        public static int Raw(int port, string method, string target, byte[] body, string from, out byte[] got) {
            // The client is bound to `from` with an ephemeral port, so the receiver sees that
            // loopback address as the sender.
            using (var c = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0))) {
                c.Connect(IPAddress.Loopback, port);
                NetworkStream s = c.GetStream();
                body = body ?? new byte[0];
                byte[] head = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: pc\r\nContent-Length: " + body.Length + "\r\n\r\n");
                s.Write(head, 0, head.Length); s.Write(body, 0, body.Length);
                // Reads until the receiver closes the connection, so this depends on the receiver
                // closing after each response. The reply's Content-Length is not consulted.
                var ms = new MemoryStream(); s.CopyTo(ms);
                byte[] all = ms.ToArray();
                // The head ends at the first blank line. The status code is the second
                // space-separated word of the first line, e.g. 200 from HTTP/1.1 200 OK.
                int e = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                got = all.Skip(e + 4).ToArray();
                return int.Parse(Encoding.ASCII.GetString(all, 0, e).Split(' ')[1]);
            }
        }

        // An APK of random bytes with its version.json in a local folder, read by CombiApk.
        public static CombiApk.Info Apk(int size, long code, string name) {
            string dir = Path.Combine(Home(), "apk");
            Directory.CreateDirectory(dir);
            // Random is seeded with the size, so equal sizes give equal bytes on every run.
            byte[] b = new byte[size]; new Random(size).NextBytes(b);
            string file = "combi-" + code + ".apk";
            File.WriteAllBytes(Path.Combine(dir, file), b);
            string sha;
            // The hash is the lower-case hex SHA-256 of the bytes just written, stored in
            // version.json beside the size, name and code.
            using (var h = SHA256.Create()) sha = string.Concat(h.ComputeHash(b).Select(x => x.ToString("x2")));
            File.WriteAllText(Path.Combine(dir, "version.json"), "{\"versionCode\":" + code + ",\"versionName\":\"" + name
                + "\",\"file\":\"" + file + "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\"}");
            // Points CombiApk at this folder, so Latest parses the version.json written above.
            CombiApk.LocalDir = dir;
            CombiApk.Info info = CombiApk.Latest();
            CombiApk.Ensure(info, null);
            return info;
        }

        // stubs/terminal.py posting to this test's receiver on loopback; killed on Dispose.
        public static IDisposable Terminal(int port, string unit, string dir) {
            // The stub is looked up four folders above the folder holding the test binaries.
            string py = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/terminal.py"));
            // The arguments give the receiver's address and port, the unit, the starting code and
            // version, and the stub's working folder.
            var psi = new ProcessStartInfo("python3", "\"" + py + "\" --host 127.0.0.1 --port " + port + " --unit " + unit
                + " --code 100 --ver 1.0.0 --dir \"" + dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            var p = Process.Start(psi);
            // Standard output is redirected and read asynchronously, so the child is not held up
            // by a full pipe.
            p.BeginOutputReadLine();
            return new Killer { P = p };
        }

        class Killer : IDisposable {
            public Process P;
            /// <summary>
            /// Kill can throw when the process has already ended. That is ignored, and the Process
            /// is disposed either way.
            /// </summary>
            public void Dispose() { try { P.Kill(); P.WaitForExit(5000); } catch (Exception) { } P.Dispose(); }
        }
    }
}
