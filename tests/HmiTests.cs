/*
 * Exercises the HMI-side code against a live device reached over SSH at the NM_TEST_HMI address.
 * It covers status frames becoming machine entries, history pulls, discovery, probing and
 * installing packages, the update form's refusal while the device runs, the password prompt and
 * USB packaging. Each test instance gets its own temp folder, removed in Dispose, and the
 * constructor puts the password into HmiUpdate.SshPass so the code under test logs in with it. Sh
 * opens a fresh SSH connection per command to read or change device state. Tests that change the
 * device, environment variables or static fields restore them in finally blocks, so later tests in
 * the "app" collection start from the same state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Renci.SshNet;
using Xunit;

namespace LorveLix.Tests {
    // Jobs 7-10 against the HMI stand-in (stubs/hmi.sh): NM_TEST_HMI is its address, NM_HMI_PASS its pi password.
    [Collection("app")]
    public class HmiTests : IDisposable {
        /// <summary>
        /// Empty when the variable is missing, which makes the constructor fail every test with a
        /// clear message instead of connecting to no host.
        /// </summary>
        static readonly string Ip = Environment.GetEnvironmentVariable("NM_TEST_HMI") ?? "";
        static readonly string Pass = Environment.GetEnvironmentVariable("NM_HMI_PASS") ?? "hmi-stand-in";
        /// <summary>
        /// Taken once when the class initializes; the pulled events file and the metal log name are
        /// expected under this local day.
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// xUnit builds a new instance per test, so each test writes under its own GUID-named
        /// folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "lx-hmi-" + Guid.NewGuid().ToString("N"));

        public HmiTests() {
            Assert.True(Ip != "", "NM_TEST_HMI is not set");
            // Static, so it applies to everything under test; WrongPasswordAsksOnce replaces it
            // and puts it back in its finally.
            HmiUpdate.SshPass = Pass;
        }

        /// <summary>
        /// IOException, which also covers a folder that is already gone, is swallowed so teardown
        /// cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(tmp, true); } catch (IOException) { } }

        static string Sh(string cmd) {
            // A new client per call, connected and disposed; the command's standard output is
            // trimmed so comparisons ignore the trailing newline.
            using (var c = new SshClient(HmiUpdate.Conn(Ip, Pass))) { c.Connect(); return c.RunCommand(cmd).Result.Trim(); }
        }

        string TempDir(string name) {
            return Directory.CreateDirectory(Path.Combine(tmp, name)).FullName;
        }

        static bool Wait(Func<bool> cond, int ms) {
            // Polls every 200 ms until the deadline, e.g. 10000 ms gives about 50 checks.
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; System.Threading.Thread.Sleep(200))
                if (cond()) return true;
            // One last check after the deadline, so a condition that turned true during the final
            // sleep still passes.
            return cond();
        }

        // A package as the server offers it: stubs/hmi/WCMD with other VERSION/VARIANT lines, and its version.json.
        static HmiUpdate.Package Pkg(string dir, string version, string builtFor) {
            // Four levels up from the test output folder to reach the WCMD file kept with the
            // stubs.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "hmi", "WCMD");
            // (?m) makes ^ and $ match per line, so only the VERSION line is rewritten. VARIANT
            // becomes builtFor while Package.Variant stays raspi4, which lets a package claim
            // raspi4 while its content names another build.
            string text = Regex.Replace(File.ReadAllText(src), "(?m)^VERSION=.*$", "VERSION=" + version);
            text = Regex.Replace(text, "(?m)^VARIANT=.*$", "VARIANT=" + builtFor);
            Directory.CreateDirectory(dir);
            var p = new HmiUpdate.Package { Variant = "raspi4", Version = version, File = "WCMD_" + version + ".sqfs" };
            p.LocalPath = Path.Combine(dir, p.File);
            p.JsonPath = Path.Combine(dir, "version.json");
            File.WriteAllText(p.LocalPath, text);
            // Size and hash are taken after the rewrite, so they describe the bytes actually on
            // disk.
            p.Size = new FileInfo(p.LocalPath).Length;
            p.Sha256 = HmiUpdate.Sha256Of(p.LocalPath);
            // version.json is built by concatenation with version, file, size, hash and notes in
            // two languages; the USB test compares it byte for byte with the copy.
            File.WriteAllText(p.JsonPath, "{\"version\":\"" + version + "\",\"file\":\"" + p.File + "\",\"size\":" + p.Size +
                ",\"sha256\":\"" + p.Sha256 + "\",\"notes\":{\"ko\":\"시험\",\"en\":\"test\"}}");
            return p;
        }

        void Install(HmiUpdate.Device d, string version, string builtFor) {
            // The folder is named by version plus variant, so repeated installs never share
            // package files; step and progress callbacks are ignored.
            HmiUpdate.Install(d, Pkg(TempDir(version + builtFor), version, builtFor), Pass, s => { }, n => { });
        }

        [Fact]
        public void StatusFrameBecomesHmiMachine() {
            // Yields "unit json" of the first hmi machine at this address, or "" so the Contains
            // checks never meet null.
            Func<string> json = () => NetSync.Machines().Where(m => m.Kind == "hmi" && m.Ip == Ip).Select(m => m.Unit + " " + m.Json).FirstOrDefault() ?? "";
            // The address is added before Start so the monitor polls this device too.
            HmiMonitor.Extra.Add(Ip);
            HmiMonitor.Start();
            // Up to 10 s for a frame with a weight block; on failure the message is the last JSON
            // seen.
            Assert.True(Wait(() => json().Contains("\"weight\""), 10000), json());
            string j = json();
            // Unit 07 is prepended to the JSON; in mode 0 the frame carries both weight and metal
            // blocks and a total of 6.
            Assert.StartsWith("07 {\"connected\":true,\"run\":false,\"alarm\":false,\"kind\":\"hmi\",\"model\":\"Raspberry Pi HMI CW-300\",\"dsp\":\"1.4.0\",\"total\":6,", j);
            Assert.Contains("\"product\":{\"no\":2,\"name\":\"소금 1kg\"}", j);
            Assert.Contains("\"weight\":{\"current\":1017000,\"good\":4,\"underCount\":1,\"overCount\":1,\"under\":990000,\"nominal\":1000000,\"over\":1015000}", j);
            Assert.EndsWith("\"metal\":{\"signal\":37,\"sensitivity\":45,\"ng\":1,\"good\":4},\"deox\":true}", j);
            // metal-only and weight-only machines (MachineMode in WCMD.conf) report one block each
            try {
                // MachineMode=1 must drop the weight block and lower total to 5; the config is
                // rewritten in place on the device.
                Sh("sed -i 's/^MachineMode=.*/MachineMode=1/' .config/ralrovan/WCMD.conf");
                Assert.True(Wait(() => !json().Contains("\"weight\""), 8000), json());
                Assert.Contains("\"total\":5,", json());
                // MachineMode=2 must drop the metal block and the deox field with it.
                Sh("sed -i 's/^MachineMode=.*/MachineMode=2/' .config/ralrovan/WCMD.conf");
                Assert.True(Wait(() => !json().Contains("\"metal\""), 8000), json());
                Assert.DoesNotContain("deox", json());
            } finally { Sh("sed -i 's/^MachineMode=.*/MachineMode=0/' .config/ralrovan/WCMD.conf"); }
        }

        [Fact]
        public void PullWritesEventsAndMetalLogOnce() {
            string root = TempDir("pull");
            // Pull output goes under the temp root instead of the default location; cleared again
            // in finally.
            Environment.SetEnvironmentVariable("NM_HMI_HISTORY_ROOT", root);
            try {
                var d = new HmiUpdate.Device { Ip = Ip };    // no unit yet: DeviceNumber of WCMD.conf
                HmiHistory.Result r = HmiHistory.Pull(d, Pass, null);
                // First pull: unit 07, 6 fetched, 2 days, 21 events, 2 metal days, 4 changed,
                // joined into one string so a mismatch shows every field at once.
                Assert.Equal("07 6 2 21 2 4", r.Unit + " " + r.Fetched + " " + r.Days + " " + r.Events + " " + r.MetalDays + " " + r.Changed);
                string ev = Path.Combine(root, "Combi", "07", "events", Today + ".csv");
                string[] lines = File.ReadAllLines(ev);
                // Today's events file has 15 lines of time;code;value;product no;name; with an
                // optional trailing flag such as D.
                Assert.Equal(15, lines.Length);
                Assert.Equal(new[] { "08:00:05;1001;0;1;설탕 500g;", "08:00:14;3;493100;1;설탕 500g;", "08:00:15;14;0;1;설탕 500g;D;" },
                    new[] { lines[0], lines[5], lines[6] });
                Assert.Equal("08:01:08;4;1017000;2;소금 1kg;", lines[12]);
                // The metal log is named yyMMdd plus the unit padded to 07000000, read with code
                // page 949 and split on CRLF into C, B and two A rows.
                string log = Path.Combine(root, "ALU", "log", DateTime.Now.ToString("yyMMdd") + "_07000000.CSV");
                string head = ";" + Today + ";";
                Assert.Equal(new[] {
                    "C" + head + "01;설탕 500g;00.0;00.0;08:00:15;;;;;;;",
                    "B" + head + "01;설탕 500g;00.0;00.0;08:00:20;1;0;0;1;0;1;",
                    "A" + head + "01;설탕 500g;00.0;00.0;00:00:25;00003;00001;",
                    "A" + head + "02;소금 1kg;00.0;00.0;00:00:20;00002;00000;" },
                    Encoding.GetEncoding(949).GetString(File.ReadAllBytes(log)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
                Assert.True(File.Exists(Path.Combine(root, "Combi", "07", "hmi_raw", "settings", "product", "product_setting", "2.txt")));

                // Recorded so the second pull can be shown not to rewrite the events file.
                DateTime t = File.GetLastWriteTimeUtc(ev);
                r = HmiHistory.Pull(d, Pass, null);          // only the PS files come again; nothing changes
                Assert.Equal("2 2 0", r.Fetched + " " + r.Days + " " + r.Changed);
                Assert.Equal(t, File.GetLastWriteTimeUtc(ev));

                // Record.Exception returns whatever was thrown (or null), and IsAuthError must
                // classify a wrong password; the text of ex becomes the failure message.
                Exception ex = Record.Exception(() => HmiHistory.Pull(d, "wrong-" + Pass, null));
                Assert.True(HmiUpdate.IsAuthError(ex), "" + ex);
            } finally { Environment.SetEnvironmentVariable("NM_HMI_HISTORY_ROOT", null); }
        }

        [Fact]
        public void FindProbeInstallAndFailedSelftest() {
            bool seen = false;
            // The finder is disposed when the using ends; Seen only flips the flag for this
            // address, unit 7, with status and comm both true.
            using (var f = new HmiUpdate.Finder()) {
                f.Seen = (ip, unit, status, run, comm) => { if (ip == Ip && unit == 7 && status && comm) seen = true; };
                f.Start();
                // Sweep follows Start; the flag is then polled for up to 10 s.
                f.Sweep();
                Assert.True(Wait(() => seen, 10000), "finder did not find " + Ip);
            }
            var d = new HmiUpdate.Device { Ip = Ip, Unit = 7 };
            // Probe fills Version, Variant and Probed on the device object.
            HmiUpdate.Probe(d, Pass);
            Assert.Equal("1.9.2 raspi4 True", d.Version + " " + d.Variant + " " + d.Probed);
            try {
                var steps = new System.Collections.Generic.List<string>();
                // steps.Add records each reported step; four are expected for a good install.
                HmiUpdate.Install(d, Pkg(TempDir("pkg"), "1.10.1", "raspi4"), Pass, steps.Add, n => { });
                Assert.Equal(4, steps.Count);
                // pgrep -x short-circuits the &&, so a version is printed only if WCMD is running,
                // and it must match d.Version.
                Assert.Equal("1.10.1 1.10.1", d.Version + " " + Sh("pgrep -x WCMD >/dev/null && apps/WCMD/WCMD --version"));
                // The first two lines of the pending file hold the previous and the new version.
                Assert.Equal("1.9.2 1.10.1", Sh("head -2 apps/WCMD/update/pending").Replace("\n", " "));

                // a build for another variant fails its selftest: removed, reported, the running one stays
                Exception ex = Record.Exception(() => Install(d, "1.10.2", "comfilepi"));
                Assert.Contains("이 장비에서 실행되지 않는 파일입니다", ex.Message);
                // ls fails when WCMD.new was removed and echo prints none; the running binary must
                // still report 1.10.1.
                Assert.Equal("none 1.10.1", Sh("ls apps/WCMD/WCMD.new 2>/dev/null || echo none; apps/WCMD/WCMD --version").Replace("\n", " "));
            } finally { Install(d, "1.9.2", "raspi4"); }
        }

        [Fact]
        public void FormRefusesInstallWhileRunning() {
            string data = TempDir("data");
            // The package is written under data before XDG_DATA_HOME points at data.
            Pkg(Path.Combine(data, "Ralrovan", "HmiUpdate", "raspi4"), "1.10.1", "raspi4");   // the form's cached server package
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("NM_HMI_OFFLINE_TEST", "1");
            // Saved so the finally block can restore the static folder.
            string apkDir = CombiApk.LocalDir;
            CombiApk.LocalDir = data;      // no terminal app on offer, so the form asks nothing of its own
            // The run flag on the device is what the form is expected to read as running.
            Sh("touch apps/WCMD/run");
            HmiUpdateForm form = null;
            try {
                form = Ui.Get(() => { var f = new HmiUpdateForm(); f.Show(); return f; });
                var grid = (DataGridView)Field(form, "grid");
                // Column 1 holds the address; "" + turns a null Value into text before comparing.
                Func<DataGridViewRow> row = () => grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => "" + r.Cells[1].Value == Ip);
                // Up to 15 s for the running message in column 5; on failure the message lists
                // every cell, or "no row".
                Assert.True(Ui.WaitFor(() => row() != null && "" + row().Cells[5].Value == "운전 중입니다. 장비를 정지한 뒤에 업데이트하세요.", 15000),
                    Ui.Get(() => row() == null ? "no row" : string.Join("|", row().Cells.Cast<DataGridViewCell>().Select(c => "" + c.Value))));
                Assert.Equal("1.9.2", Ui.Get(() => "" + row().Cells[3].Value));
                Ui.Run(() => row().Selected = true);
                // BeginInvoke queues the click, which opens a modal box, so the test thread is
                // free to find and close that box; a direct call would block here.
                form.BeginInvoke(new MethodInvoker(() => ((Button)Field(form, "buttonInstall")).PerformClick()));
                Form box = Modal(form);
                // the refusal is an OK box; the device is not marked as asked and nothing is sent
                Assert.Equal(1, Ui.Get(() => box.Controls.OfType<Button>().Count()));
                Ui.Run(() => box.Close());
                // Single fails if the address is listed twice or not at all.
                var dev = ((System.Collections.Generic.List<HmiUpdate.Device>)Field(form, "devices")).Single(x => x.Ip == Ip);
                Assert.False(dev.Asked);
                // The binary on the device is still the old version.
                Assert.Equal("1.9.2", Sh("apps/WCMD/WCMD --version"));
            } finally {
                // Removes the run flag so later installs on the device are not refused.
                Sh("rm -f apps/WCMD/run");
                if (form != null) Ui.Run(() => form.Close());
                CombiApk.LocalDir = apkDir;
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Environment.SetEnvironmentVariable("NM_HMI_OFFLINE_TEST", null);
            }
        }

        // NetStatusForm's 「이력 가져오기」 with a wrong pi password: asks once, then reports the second failure.
        [Fact]
        public void WrongPasswordAsksOnce() {
            string root = TempDir("pull");
            Environment.SetEnvironmentVariable("NM_HMI_HISTORY_ROOT", root);
            // The wrong password is in place before the form opens, so the first pull fails
            // authentication.
            HmiUpdate.SshPass = "wrong-" + Pass;
            NetStatusForm form = null;
            try {
                form = Ui.Get(() => { var f = new NetStatusForm(null); f.Show(); return f; });
                var m = new NetSync.Machine { Unit = "07", Ip = Ip, Kind = "hmi" };
                // StartPull is private and is reached by reflection; BeginInvoke is used because
                // it stops on a modal prompt.
                form.BeginInvoke(new MethodInvoker(() => form.GetType().GetMethod("StartPull", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { m, true })));
                Form ask = Modal(form);
                // The single text box gets another wrong password and the accept button submits
                // it.
                Ui.Run(() => { ask.Controls.OfType<TextBox>().Single().Text = "still-wrong"; ask.AcceptButton.PerformClick(); });
                // Both the form and the prompt are excluded, so the box found is a new one.
                Form box = Modal(form, ask);
                // No text box means the second failure is reported, not asked again.
                Assert.Equal(0, Ui.Get(() => box.Controls.OfType<TextBox>().Count()));   // a message, not a second prompt
                Ui.Run(() => box.Close());
                // The typed password is kept as SshPass even though it failed.
                Assert.Equal("still-wrong", HmiUpdate.SshPass);
                // No events folder means nothing was written for unit 07.
                Assert.False(Directory.Exists(Path.Combine(root, "Combi", "07", "events")));
            } finally {
                if (form != null) Ui.Run(() => form.Close());
                Environment.SetEnvironmentVariable("NM_HMI_HISTORY_ROOT", null);
                HmiUpdate.SshPass = Pass;
            }
        }

        // The modal box that opens over the given forms.
        static Form Modal(params Form[] not) {
            Form box = null;
            // The assignment inside the predicate keeps the form that matched; the first visible
            // open form not in the list counts, within 15 s.
            Assert.True(Ui.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !not.Contains(f))) != null, 15000), "no box opened");
            return box;
        }

        static object Field(object o, string name) {
            // A misspelled name ends in a NullReferenceException, since GetField returns null when
            // no such private instance field exists.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Run(string file, string args) {
            // Waits for the process to exit; the exit code is not checked.
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit();
        }

        // The stick is a folder bind-mounted on itself in this test's own mount namespace (ip netns exec).
        [Fact]
        public void UsbStickRefusedAndMakeUsbWritesPackage() {
            string stick = TempDir("usb");
            // Binding the folder onto itself makes it a mount point; NM_HMI_USB_TEST then holds
            // the same path, and RemovableDrives must list a drive with that Name.
            Run("mount", "--bind " + stick + " " + stick);
            Environment.SetEnvironmentVariable("NM_HMI_USB_TEST", stick);
            try {
                DriveInfo di = HmiUpdate.RemovableDrives().Single(x => x.Name == stick);
                Assert.False(HmiUpdate.IsReadableByHmi(di));      // its format is the host's, not FAT/NTFS
                var p = Pkg(TempDir("pkg"), "1.10.1", "raspi4");
                // MakeUsb returns the folder it wrote, expected to be update/raspi4 under the
                // stick.
                string dir = HmiUpdate.MakeUsb(di, p);
                Assert.Equal(Path.Combine(stick, "ralrovan", "update", "raspi4"), dir);
                Assert.Equal(p.Sha256, HmiUpdate.Sha256Of(Path.Combine(dir, p.File)));
                Assert.Equal(File.ReadAllText(p.JsonPath), File.ReadAllText(Path.Combine(dir, "version.json")));
                // Any hash that differs from the file's content makes MakeUsb throw with the
                // message "sha256 mismatch".
                p.Sha256 = new string('0', 64);
                Assert.Equal("sha256 mismatch", Assert.ThrowsAny<Exception>(() => HmiUpdate.MakeUsb(di, p)).Message);
            } finally {
                Environment.SetEnvironmentVariable("NM_HMI_USB_TEST", null);
                // Unmounted in finally so a failed assertion does not leave the bind mount behind.
                Run("umount", stick);
            }
        }
    }
}
