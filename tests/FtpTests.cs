using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace LorveLix.Tests
{
    // The company server over FTP (MiniFtp against the stand-in at NM_FTP_HOST): the HMI package, the
    // terminal app, and the form's offer that follows Updater.CompareVersion.
    [Collection("app")]
    public class FtpTests
    {
        const string Combi = "HDD1/FIRMWARE/VALVE/TEST_TOOL/Android/Combi";

        static string Need(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            Assert.False(string.IsNullOrEmpty(v), name + " is not set (the test environment starts the FTP stand-in)");
            return v;
        }

        // Sets environment variables for the body and puts the old values back.
        static void With(Dictionary<string, string> env, Action body)
        {
            Dictionary<string, string> old = new Dictionary<string, string>();
            foreach (var kv in env) { old[kv.Key] = Environment.GetEnvironmentVariable(kv.Key); Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
            try { body(); }
            finally { foreach (var kv in old) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
        }

        // A fresh LocalApplicationData (Mono: XDG_DATA_HOME), so HmiUpdate's cache starts empty.
        static string FreshData()
        {
            string d = Path.Combine(Path.GetTempPath(), "ftptests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // A second FTP stand-in (stubs/ftp.py) on a free port, serving the given root.
        static Process OwnServer(string root, out int port)
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(FtpTests).Assembly.CodeBase).LocalPath);   // also under shadow copy
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs/ftp.py"))) dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            TcpListener l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Process p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs/ftp.py") + "\" \"" + root + "\" " + port) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return p; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            p.Kill();
            throw new Exception("stubs/ftp.py did not start");
        }

        static string Cached(string variant)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrovan/HmiUpdate/" + variant);
        }

        [Fact]
        public void HmiPackage_IsFetchedCheckedKeptAndServedFromCache()
        {
            Need("NM_FTP_HOST");
            With(new Dictionary<string, string> { { "XDG_DATA_HOME", FreshData() } }, () =>
            {
                List<int> pct = new List<int>();
                bool cached;
                HmiUpdate.Package p = HmiUpdate.Fetch("raspi4", pct.Add, out cached);
                Assert.False(cached);
                Assert.Equal("1.10.0", p.Version);
                Assert.Equal(100, pct[pct.Count - 1]);
                Assert.Equal(p.Size, new FileInfo(p.LocalPath).Length);
                Assert.Equal(p.Sha256, HmiUpdate.Sha256Of(p.LocalPath));
                Assert.Contains("VERSION=1.10.0", File.ReadAllText(p.LocalPath));
                Assert.NotEqual("", p.Notes);

                With(new Dictionary<string, string> { { "NM_HMI_OFFLINE_TEST", "1" } }, () =>
                {
                    HmiUpdate.Package c = HmiUpdate.Fetch("raspi4", null, out cached);
                    Assert.True(cached);
                    Assert.Equal(p.Version, c.Version);
                    Assert.Equal(p.LocalPath, c.LocalPath);
                });
            });
        }

        [Fact]
        public void HmiPackage_MissingVariantOrBadHashIsRefused()
        {
            Need("NM_FTP_HOST");
            string bad = FreshData();
            string dir = Path.Combine(bad, "HDD1/FIRMWARE/VALVE/TEST_TOOL/RaspberryPi/WCMD/raspi4");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "WCMD_1.10.0.sqfs"), "VERSION=1.10.0\n");
            File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"1.10.0\",\"file\":\"WCMD_1.10.0.sqfs\",\"size\":15,\"sha256\":\"" + new string('0', 64) + "\"}");
            int port;
            Process server = OwnServer(bad, out port);
            try
            {
                With(new Dictionary<string, string> { { "XDG_DATA_HOME", FreshData() } }, () =>
                {
                    bool cached;
                    Exception e = Assert.ThrowsAny<IOException>(() => HmiUpdate.Fetch("nosuchvariant", null, out cached));
                    Assert.StartsWith("550", e.Message);

                    With(new Dictionary<string, string> { { "NM_FTP_HOST", "127.0.0.1:" + port } }, () =>
                    {
                        e = Assert.ThrowsAny<Exception>(() => HmiUpdate.Fetch("raspi4", null, out cached));
                        Assert.Equal("sha256 mismatch", e.Message);
                    });
                    Assert.False(File.Exists(Path.Combine(Cached("raspi4"), "version.json")));   // nothing kept to serve later
                });
            }
            finally { server.Kill(); server.WaitForExit(); }
        }

        [Fact]
        public void Apk_LatestAndEnsure_OverFtpAndFromLocalDir()
        {
            Need("NM_FTP_HOST");
            string server = Need("NM_TEST_SERVER");
            string cache = Path.Combine(Path.GetTempPath(), "LorveLix_update/combi");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            try
            {
                CombiApk.Info i = CombiApk.Latest();
                Assert.Equal(21, i.Code);
                Assert.Equal("2.1.0", i.Name);
                List<int> pct = new List<int>();
                CombiApk.Ensure(i, pct.Add);
                Assert.Equal(100, pct[pct.Count - 1]);
                Assert.True(pct.Count > 2);
                Assert.Equal(Path.Combine(cache, i.File), i.Path);
                Assert.Equal(i.Sha256, HmiUpdate.Sha256Of(i.Path));

                CombiApk.LocalDir = Path.Combine(server, Combi);
                CombiApk.Info l = CombiApk.Latest();
                CombiApk.Ensure(l, null);
                Assert.Equal(i.Code, l.Code);
                Assert.Equal(Path.Combine(CombiApk.LocalDir, l.File), l.Path);
            }
            finally { CombiApk.LocalDir = null; }
        }

        [Fact]
        public void Apk_WrongSizeOrHashIsRefused()
        {
            Need("NM_FTP_HOST");
            string server = Need("NM_TEST_SERVER");
            try
            {
                foreach (string local in new string[] { null, Path.Combine(server, Combi) })
                {
                    CombiApk.LocalDir = local;
                    CombiApk.Info size = CombiApk.Latest(), hash = CombiApk.Latest();
                    size.Size += 1;
                    hash.Sha256 = new string('0', 64);
                    Assert.Contains("size / sha256", Assert.Throws<IOException>(() => CombiApk.Ensure(size, null)).Message);
                    Assert.Contains("size / sha256", Assert.Throws<IOException>(() => CombiApk.Ensure(hash, null)).Message);
                    Assert.Equal("", hash.Path);
                }
            }
            finally { CombiApk.LocalDir = null; }
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void UpdateForm_ShowsServerVersionsAndOffersNewerByVersionCompare()
        {
            Need("NM_FTP_HOST");
            With(new Dictionary<string, string> { { "XDG_DATA_HOME", FreshData() } }, () =>
            {
                HmiUpdateForm f = Ui.Get(() => { HmiUpdateForm x = new HmiUpdateForm(); x.Show(); return x; });
                try
                {
                    var packages = (Dictionary<string, HmiUpdate.Package>)Field(f, "packages");
                    Assert.True(Ui.WaitFor(() => packages.ContainsKey("raspi4") && Field(f, "apkInfo") != null, 20000));
                    string line = Ui.Get(() => ((InfoText)Field(f, "textServer")).Value);
                    Assert.Contains(Lang.F("서버의 HMI 버전: {0} ({1})", "1.10.0", "raspi4"), line);
                    Assert.Contains(Lang.F("서버의 단말기 앱 버전: {0}", "2.1.0"), line);

                    MethodInfo cells = typeof(HmiUpdateForm).GetMethod("PiCells", BindingFlags.NonPublic | BindingFlags.Instance);
                    Func<string, string> note = v => Ui.Get(() => (string)((object[])cells.Invoke(f, new object[] {
                        new HmiUpdate.Device { Ip = "192.0.2.9", Probed = true, Version = v } }))[5]);
                    Assert.Equal(Lang.F("{0} 버전으로 업데이트할 수 있습니다", "1.10.0"), note("1.9.2"));
                    Assert.Equal(Lang.T("최신"), note("1.10.0"));
                    Assert.Equal("", note("1.10.1"));

                    // 「다시 확인」 asks again for the package of a device already probed (as ProbeAsync fetched it), not only for the main one.
                    var cm = new HmiUpdate.Device { Ip = "192.0.2.10", Probed = true, Version = "1.9.2", Variant = "comfilepi" };
                    MethodInfo fetch = typeof(HmiUpdateForm).GetMethod("FetchPackage", BindingFlags.NonPublic | BindingFlags.Instance);
                    Ui.Run(() => { ((List<HmiUpdate.Device>)Field(f, "devices")).Add(cm); fetch.Invoke(f, new object[] { "comfilepi", false }); });
                    Assert.True(Ui.WaitFor(() => packages.ContainsKey("comfilepi"), 20000));
                    Ui.Run(() => ((System.Windows.Forms.Button)Field(f, "buttonRefresh")).PerformClick());
                    Assert.True(Ui.WaitFor(() => (string)((object[])cells.Invoke(f, new object[] { cm }))[5] ==
                        Lang.F("{0} 버전으로 업데이트할 수 있습니다", "1.10.0"), 20000));
                }
                finally { Ui.Run(() => f.Close()); }
            });
        }
    }
}
