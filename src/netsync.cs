/*
 * Runs a small HTTP-style receiver on a raw TCP port for units that post status, report file
 * sizes, upload log and event chunks and download update packages. Each connection gets its own
 * thread: Serve reads the header and body, sends package-chunk requests to ServeApk and everything
 * else to Handle, and closes the socket. Shared tables are guarded by their own locks: machines
 * records the last contact per unit, jobs holds at most one update per unit, and fileLock
 * serializes file writes. LoadSettings is meant to run before Start, and Start and Stop use a
 * generation counter so that old listener threads retire. The file also holds a lenient JSON
 * reader and a lazily loaded record grid whose loaded slots are capped across all instances.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

namespace LorveLix
{
	// 설비 상태·로그 수신기. 설정은 Metal의 netsync.ini를 따름.
	// 프로토콜: 설비 → 매니저
	//   POST /combi/status?unit=03 본문은 상태 JSON
	//   GET /combi/sizes?unit=03 → "log/<name>=<size>\n", "events/<day>.csv=<size>\n"
	//   POST /combi/put?unit&kind=log|events&name&offset=N (본문=N부터의 조각, N=0 최초/N=옛크기 이어쓰기)
	//   서버 응답 200 그 밖 코드=실패. 포트는 ini, 기본 18090
	// 같은 장비 아이디로 30초 안에 다른 IP가 들어오면 충돌로 표시.
	internal static class NetSync
	{
		public const int DefaultPort = 18090;
		static readonly string IniPath = Path.Combine(@"C:\Ralrovan\Metal\system", "netsync.ini");
		public const string LogDir = @"C:\Ralrovan\ALU\log";
		public const string CombiRoot = @"C:\Ralrovan\Combi";
		/// <summary>
		/// Start reads Enabled and Port, and LoadSettings and the ini file overwrite them.
		/// </summary>
		public static bool Enabled = true;
		public static int Port = DefaultPort;
		/// <summary>
		/// When positive, this is applied after the ini is read, so it wins over the configured
		/// port.
		/// </summary>
		public static int ForcedPort; // -port= (시험용)
		public static volatile string ListenError; // 못 열면 이유(포트 점유·권한)
		public static volatile bool Listening;
		/// <summary>
		/// 4 &lt;&lt; 20 is 4,194,304 bytes; any larger Content-Length is answered with 413 before
		/// the body is read.
		/// </summary>
		const int MaxBody = 4 << 20;
		/// <summary>
		/// Held while a put checks the file size and writes, so two chunks for one file cannot both
		/// pass the offset check against the same size.
		/// </summary>
		static readonly object fileLock = new object();
		static TcpListener listener;   // 실제로 묶인 것 — 끌 때 이것을 닫음
		static int generation;         // 시동마다 증가 — 떠 있는 묶음(리스너·받기 스레드)은 이것으로 자진 철수

		// ---- 원격 자동 갱신 ------------------------------------------------
		// 상태 응답에 갱신 지시를 붙이고, 설비는 /combi/apk로 조각을 받아 진행 상태를 상태 본문(upd)으로 알림
		public class UpdateJob
		{
			/// <summary>
			/// Nonce ties status progress reports and chunk requests to this job, Path is the local
			/// file ServeApk reads, and Size limits the offsets it will serve.
			/// </summary>
			public string Unit, Nonce, Name, Sha256, Path;
			public long Code, Size;
			/// <summary>
			/// LastSign is refreshed by a status report carrying this job's nonce and by every
			/// served chunk, and Job compares it with UpdateTimeoutSec.
			/// </summary>
			public DateTime Started, LastSign;
			public bool Done;
			public string FromName = "";
			public string Progress = "";
			public string Error = "";    // 비우면 성공
		}
		/// <summary>
		/// 420 seconds is seven minutes without any sign from the unit.
		/// </summary>
		const int UpdateTimeoutSec = 420; // 마지막 신호 뒤 이 시간이 지나면 실패
		/// <summary>
		/// Keyed by unit, so a new StartUpdate for a unit replaces its previous job.
		/// </summary>
		static readonly Dictionary<string, UpdateJob> jobs = new Dictionary<string, UpdateJob>();
		static readonly Random rnd = new Random();

		/// <summary>
		/// Builds a 10-character nonce from a 36-symbol alphabet and stores the job, so chunk
		/// requests that still carry a replaced job's nonce get 404.
		/// </summary>
		public static UpdateJob StartUpdate(string unit, CombiApk.Info info, string fromName)
		{
			var job = new UpdateJob { Unit = unit, Code = info.Code, Name = info.Name,
				Size = info.Size, Sha256 = info.Sha256, Path = info.Path, FromName = fromName ?? "",
				Started = DateTime.Now, LastSign = DateTime.Now };
			var sb = new StringBuilder(10);
			// Random is not thread-safe and request threads share this instance, hence the lock.
			lock (rnd) for (int i = 0; i < 10; i++) sb.Append("abcdefghijklmnopqrstuvwxyz0123456789"[rnd.Next(36)]);
			job.Nonce = sb.ToString();
			lock (jobs) jobs[unit] = job;
			return job;
		}
		/// <summary>
		/// Timeout is applied lazily on lookup: with LastSign at 10:00:00, a call at 10:07:01 sees
		/// 421 s &gt; 420 and marks the job done with Error "timeout". Finished jobs stay in the
		/// table until TakeUpdate removes them.
		/// </summary>
		public static UpdateJob Job(string unit)
		{
			lock (jobs)
			{
				UpdateJob j;
				if (!jobs.TryGetValue(unit, out j)) return null;
				if (!j.Done && (DateTime.Now - j.LastSign).TotalSeconds > UpdateTimeoutSec) { j.Done = true; j.Error = "timeout"; }
				return j;
			}
		}
		/// <summary>
		/// After removal, UpdateLine adds nothing and ServeApk answers 404 for that unit.
		/// </summary>
		public static void TakeUpdate(string unit)
		{
			lock (jobs) jobs.Remove(unit);
		}
		// 상태 응답에 붙이는 갱신 지시 줄 — 설비가 새 버전을 보고하면 성공으로 끝냄
		static string UpdateLine(string unit, string json)
		{
			var job = Job(unit);
			if (job == null || job.Done) return "";
			// A missing or unparsable appCode leaves code at 0, so such a report never completes
			// the job.
			long code; long.TryParse(JsonValue(json, null, "appCode"), out code);
			// Success is reached by version alone: with job code 57, a report of 57 or 58 ends the
			// job with an empty Error.
			if (code >= job.Code) { job.Done = true; job.Error = ""; return ""; }
			var upd = JsonValue(json, null, "upd");
			// upd is "nonce|state"; bar > 0 needs a non-empty nonce, and a report for another
			// nonce neither refreshes LastSign nor changes Progress, though the instruction below
			// is still sent.
			int bar = upd.IndexOf('|');
			if (bar > 0 && upd.Substring(0, bar) == job.Nonce)
			{
				var st = upd.Substring(bar + 1);
				job.LastSign = DateTime.Now;
				// The text after the 7-character prefix becomes the error, so "failed:hash" stores
				// "hash".
				if (st.StartsWith("failed:", StringComparison.Ordinal)) { job.Done = true; job.Error = st.Substring(7); return ""; }
				job.Progress = st;
			}
			// Appended after "ok" as "\nupdate=nonce;code;name;size;sha256"; semicolons in the
			// name become spaces because ';' separates the fields.
			return "\nupdate=" + job.Nonce + ";" + job.Code.ToString(CultureInfo.InvariantCulture) + ";"
				+ job.Name.Replace(";", " ") + ";" + job.Size.ToString(CultureInfo.InvariantCulture) + ";" + job.Sha256;
		}
		// GET /combi/apk?unit&n&offset&len — 지정된 조각의 바이너리 (n이 진행 중인 갱신의 것이 아니면 거절)
		static void ServeApk(string target, out string code, out byte[] bin)
		{
			// 404 with an empty body is the answer for no job, a finished job, a wrong nonce or a
			// range past the end.
			code = "404 Not Found"; bin = new byte[0];
			var q = new Dictionary<string, string>();
			int qi = target.IndexOf('?');
			// Pairs without '=' or with an empty key are skipped, and a repeated key keeps its
			// last value.
			if (qi >= 0) foreach (var kv in target.Substring(qi + 1).Split('&'))
			{
				int e = kv.IndexOf('='); if (e <= 0) continue;
				q[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1));
			}
			string unit, nonce, offS, lenS;
			long off; int len;
			// Missing or unparsable parameters, a negative offset, or a len outside 1..1,048,576
			// give 400.
			if (!q.TryGetValue("unit", out unit) || !q.TryGetValue("n", out nonce) || !q.TryGetValue("offset", out offS) || !q.TryGetValue("len", out lenS)
				|| !long.TryParse(offS, out off) || !int.TryParse(lenS, out len) || off < 0 || len <= 0 || len > 1 << 20) { code = "400 Bad Request"; return; }
			var job = Job(unit);
			// The range must fit inside Size: with Size 2,500,000 and offset 2,097,152, len
			// 1,048,576 ends at 3,145,728 and is refused, so the last chunk must ask for exactly
			// 402,848 bytes.
			if (job == null || job.Done || job.Nonce != nonce || off + len > job.Size) return;
			try
			{
				var buf = new byte[len];
				using (var fs = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					fs.Position = off;
					// Read may return fewer bytes than asked, so it loops; a file shorter than
					// expected yields 500 rather than a short chunk.
					int got = 0; while (got < len) { int c = fs.Read(buf, got, len - got); if (c <= 0) break; got += c; }
					if (got != len) { code = "500 Error"; return; }
				}
				// Each served chunk counts as a life sign, so a long download does not hit the
				// timeout.
				job.LastSign = DateTime.Now;
				bin = buf; code = "200 OK";
			}
			catch (Exception) { code = "500 Error"; }
		}

		// ---- 설정 (ini) --------------------------------------------------------
		public static void LoadSettings()
		{
			// A missing or unreadable file leaves the current values. Keys are trimmed and
			// compared exactly, any enabled value other than "0" turns the receiver on, and a port
			// outside 1024–65535 is ignored.
			try
			{
				if (File.Exists(IniPath))
				{
					foreach (string ln in File.ReadAllLines(IniPath))
					{
						int e = ln.IndexOf('=');
						if (e <= 0) continue;
						string k = ln.Substring(0, e).Trim(), v = ln.Substring(e + 1).Trim();
						if (k == "enabled") Enabled = v != "0";
						else if (k == "port") { int p; if (int.TryParse(v, out p) && p >= 1024 && p <= 65535) Port = p; }
					}
				}
			}
			catch (Exception) { }
			// Applied even when reading the ini failed.
			if (ForcedPort > 0) Port = ForcedPort;
		}
		// False when the file could not be written.
		public static bool SaveSettings()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
				// Port may hold the forced value after LoadSettings, and that is what gets
				// written.
				File.WriteAllLines(IniPath, new[] { "enabled=" + (Enabled ? "1" : "0"), "port=" + Port.ToString(CultureInfo.InvariantCulture) });
				return true;
			}
			catch (Exception) { return false; }
		}

		// ---- 서버 --------------------------------------------------------------
		public static void Start()
		{
			// Stop closes any earlier listener and bumps the generation before a new one is taken
			// for this thread.
			Stop();
			if (!Enabled) return;
			int gen = ++generation;
			// Captured here, so a later change to Port takes effect only on the next Start.
			int port = Port;
			var th = new Thread(delegate() { ListenLoop(gen, port); });
			th.IsBackground = true; th.Name = "netsync"; th.Start();
		}
		public static void Stop()
		{
			++generation;       // 떠 있는 묶음들에게 철수 신호
			Listening = false;
			ListenError = null;
			// Closing the listener makes a blocked AcceptTcpClient throw, and ListenLoop then sees
			// the changed generation and returns.
			try { if (listener != null) listener.Stop(); } catch (Exception) { }
			listener = null;
		}
		// 제 세대가 지나면 멈춘다. 묶기에 실패하면 5초 뒤 다시 시도
		static void ListenLoop(int gen, int port)
		{
			while (gen == generation)
			{
				TcpListener l = null;
				try
				{
					l = new TcpListener(IPAddress.Any, port);
					l.Start();
					// Published so that Stop can close the socket this thread is blocked on.
					listener = l; Listening = true; ListenError = null;
					while (gen == generation)
					{
						// Each client is served on its own background thread, so a slow client
						// does not delay accepting others.
						TcpClient c = l.AcceptTcpClient();
						var t = new Thread(delegate() { Serve(c); }); t.IsBackground = true; t.Start();
					}
					return;
				}
				catch (Exception ex)
				{
					// An exception after Stop is the expected way out, and it must not overwrite
					// ListenError or Listening.
					if (gen != generation) return; // 멈춤 신호로 닫힘
					Listening = false;
					ListenError = ex.Message;
				}
				finally { try { if (l != null) l.Stop(); } catch (Exception) { } }
				// 50 × 100 ms gives the 5-second retry pause, while Stop is noticed within about
				// 100 ms.
				for (int i = 0; i < 50 && gen == generation; i++) Thread.Sleep(100); // 쉬는 사이에도 멈춤 신호를 살핌
			}
		}
		static void Serve(TcpClient c)
		{
			try
			{
				// Stalled reads or writes throw after 10 s, and the catch below ends the
				// connection.
				c.ReceiveTimeout = 10000; c.SendTimeout = 10000;
				var s = c.GetStream();
				string ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
				// 헤더 끝까지 읽는다: 한 번의 Read로 헤더가 다 오지 않을 수 있음
				var buf = new byte[65536];
				var head = new MemoryStream();
				int headEnd = -1;
				while (headEnd < 0)
				{
					int read = s.Read(buf, 0, buf.Length);
					if (read <= 0) return;
					head.Write(buf, 0, read);
					headEnd = FindHeadEnd(head);
					// Checked only while no header end has been found; one read can add up to 64
					// KiB, so the buffer may exceed 16 KiB before this check.
					if (headEnd < 0 && head.Length > 16 * 1024) return; // 헤더가 너무 김
				}
				var received = head.ToArray();
				// headEnd is the offset of the blank-line CRLFCRLF, and the request line is
				// "METHOD target version".
				string[] lines = Encoding.ASCII.GetString(received, 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
				string[] req = lines[0].Split(' ');
				if (req.Length < 2) return;
				// Without a Content-Length the body is empty. A later matching header overrides an
				// earlier one, and an unparsable value leaves 0 because TryParse sets it to 0.
				int clen = 0;
				for (int i = 1; i < lines.Length; i++)
					if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						int.TryParse(lines[i].Substring(15).Trim(), out clen);
				if (clen < 0 || clen > MaxBody) { Reply(s, "413 Payload Too Large", "too large"); return; }
				var body = new byte[clen];
				// Body bytes that arrived with the header are reused: with headEnd 120, 300 bytes
				// received and clen 500, have = min(500, 176) = 176, and the other 324 bytes are
				// read below. Bytes beyond clen are ignored.
				int have = Math.Min(clen, received.Length - (headEnd + 4));
				Array.Copy(received, headEnd + 4, body, 0, have);
				while (have < clen)
				{
					int m = s.Read(body, have, clen - have); if (m <= 0) return; have += m;
				}
				// APK 조각은 바이너리로 응답
				if (req[0] == "GET" && req[1].StartsWith("/combi/apk?", StringComparison.Ordinal))
				{
					// Handled before Handle because the answer is binary, not UTF-8 text.
					string acode; byte[] abin;
					ServeApk(req[1], out acode, out abin);
					var ahead = "HTTP/1.1 " + acode + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + abin.Length + "\r\nConnection: close\r\n\r\n";
					var ab = Encoding.ASCII.GetBytes(ahead);
					s.Write(ab, 0, ab.Length); s.Write(abin, 0, abin.Length); s.Flush();
					return;
				}
				string code, text;
				Handle(req[0], req[1], body, ip, out code, out text);
				Reply(s, code, text);
			}
			catch (Exception) { }
			finally { try { c.Close(); } catch (Exception) { } }
		}
		static int FindHeadEnd(MemoryStream m)
		{
			// GetBuffer can be longer than the data, so the scan stops at Length. Each call
			// rescans from the start, and the result is the index of the first CR.
			var b = m.GetBuffer(); int n = (int)m.Length;
			for (int i = 0; i + 3 < n; i++)
				if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
			return -1;
		}
		static void Reply(NetworkStream s, string code, string text)
		{
			// Content-Length counts UTF-8 bytes, not characters, so non-ASCII text is framed
			// correctly.
			var bytes = Encoding.UTF8.GetBytes(text);
			var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
			s.Write(head, 0, head.Length); s.Write(bytes, 0, bytes.Length); s.Flush();
		}
		public static void Handle(string method, string target, byte[] body, string ip, out string code, out string text)
		{
			code = "404 Not Found"; text = "?";
			int qi = target.IndexOf('?');
			string path = qi < 0 ? target : target.Substring(0, qi);
			var q = new Dictionary<string, string>();
			if (qi >= 0) foreach (var kv in target.Substring(qi + 1).Split('&'))
			{
				int e = kv.IndexOf('='); if (e <= 0) continue;
				q[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1));
			}
			// The root answers without a unit, so it can serve as a reachability check.
			if (path == "/") { code = "200 OK"; text = "LorveLix receiver"; return; }
			string unit;
			// The unit must be exactly two digits, such as "03". This check comes before route
			// matching, so an unknown path with a bad unit gets 400 rather than 404.
			if (!q.TryGetValue("unit", out unit) || !unitRx.IsMatch(unit)) { code = "400 Bad Request"; text = "unit"; return; }
			if (path == "/combi/status" && method == "POST")
			{
				string json = Encoding.UTF8.GetString(body);
				Touch(unit, ip, json, 0);
				code = "200 OK"; text = "ok" + UpdateLine(unit, json);
				return;
			}
			if (path == "/combi/sizes" && method == "GET")
			{
				var sb = new StringBuilder();
				try
				{
					if (Directory.Exists(LogDir))
						foreach (string f in Directory.GetFiles(LogDir))
						{
							string n = Path.GetFileName(f);
							// The name is six digits, '_', eight digits and .CSV in any case;
							// characters 7–8 are the first two of the eight digits and must equal
							// the unit, e.g. "240115_03120000.CSV" for unit 03.
							if (logNameRx.IsMatch(n) && n.Substring(7, 2) == unit)
								sb.Append("log/").Append(n).Append('=').Append(new FileInfo(f).Length).Append('\n');
						}
					// Every *.csv in the unit's events folder is listed, without the eventNameRx
					// check that uploads use.
					string evDir = Path.Combine(Path.Combine(CombiRoot, unit), "events");
					if (Directory.Exists(evDir))
						foreach (string f in Directory.GetFiles(evDir, "*.csv"))
							sb.Append("events/").Append(Path.GetFileName(f)).Append('=').Append(new FileInfo(f).Length).Append('\n');
				}
				catch (Exception ex) { code = "500 Error"; text = ex.Message; return; }
				Touch(unit, ip, null, 0);
				code = "200 OK"; text = sb.ToString();
				return;
			}
			if (path == "/combi/put" && method == "POST")
			{
				string kind, name, offS; long off;
				// The offset must parse and be non-negative, or the request gets 400 "args".
				if (!q.TryGetValue("kind", out kind) || !q.TryGetValue("name", out name) || !q.TryGetValue("offset", out offS)
					|| !long.TryParse(offS, out off) || off < 0) { code = "400 Bad Request"; text = "args"; return; }
				string full;
				if (kind == "log")
				{
					if (!logNameRx.IsMatch(name) || name.Substring(7, 2) != unit) { code = "400 Bad Request"; text = "name"; return; }
					// Stored upper-cased, so "x.csv" and "x.CSV" uploads land in the same file.
					full = Path.Combine(LogDir, name.ToUpperInvariant());
				}
				else if (kind == "events")
				{
					if (!eventNameRx.IsMatch(name)) { code = "400 Bad Request"; text = "name"; return; }
					// Only names of the form dddd-dd-dd.csv with a lower-case extension are
					// accepted, inside the unit's own events folder.
					full = Path.Combine(Path.Combine(Path.Combine(CombiRoot, unit), "events"), name);
				}
				else { code = "400 Bad Request"; text = "kind"; return; }
				try
				{
					lock (fileLock)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(full));
						long size = File.Exists(full) ? new FileInfo(full).Length : 0;
						// An empty body only asks for the current size, without writing, touching
						// or counting.
						if (body.Length == 0) { code = "200 OK"; text = "size=" + size; return; }
						// Offset 0 replaces the whole file, and an offset equal to the current
						// size appends. Anything else gets 409 with the real size so the unit can
						// resume: with a 1000-byte file, offset 1000 plus 200 bytes gives
						// size=1200, while offset 800 gives 409 size=1000.
						if (off == 0) File.WriteAllBytes(full, body);
						else if (off == size)
						{
							using (var fs = new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.Read)) fs.Write(body, 0, body.Length);
						}
						else { code = "409 Conflict"; text = "size=" + size; return; }
						text = "size=" + new FileInfo(full).Length;
					}
				}
				catch (Exception ex) { code = "500 Error"; text = ex.Message; return; }
				// Only a successful, non-empty write reaches here, so byte totals and change
				// counters reflect stored data.
				Touch(unit, ip, null, body.Length);
				if (kind == "log") Interlocked.Increment(ref LogChanges); else Interlocked.Increment(ref EventChanges);
				code = "200 OK";
			}
		}
		/// <summary>
		/// Keyed by unit for the main device and by "unit|kind" for other sources, e.g. "03|hmi".
		/// </summary>
		static readonly Dictionary<string, Machine> machines = new Dictionary<string, Machine>();
		static readonly Regex unitRx = new Regex(@"^[0-9]{2}$");
		static readonly Regex logNameRx = new Regex(@"^[0-9]{6}_[0-9]{8}\.CSV$", RegexOptions.IgnoreCase);
		static readonly Regex eventNameRx = new Regex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}\.csv$");
		public class Machine
		{
			public string Unit, Ip, Json;
			public DateTime Seen;
			public long Bytes;
			public bool Conflict;
			public string Kind = ""; // "hmi"면 HMI 쪽에서 온 상태
		}
		internal static void TouchHmi(string unit, string ip, string json)
		{
			// HMI 쪽 상태는 본체와 섞이지 않게 kind=hmi로 따로 기록
			Touch(unit, ip, json, 0, "hmi");
		}
		static void Touch(string unit, string ip, string json, long bytes)
		{
			Touch(unit, ip, json, bytes, "");
		}
		// kind가 다르면 같은 장비라도 따로 기록
		static void Touch(string unit, string ip, string json, long bytes, string kind)
		{
			lock (machines)
			{
				string key = kind == "" ? unit : unit + "|" + kind;
				Machine m;
				if (!machines.TryGetValue(key, out m))
				{
					m = new Machine(); m.Unit = unit; m.Ip = ip; m.Kind = kind; machines[key] = m;
				}
				// An IP change within 30 s of the last contact sets Conflict, and nothing in this
				// class clears it. On first contact Ip already equals ip, so no conflict can
				// arise.
				if (m.Ip != ip)
				{
					if ((DateTime.Now - m.Seen).TotalSeconds < 30) m.Conflict = true;
					m.Ip = ip;
				}
				m.Seen = DateTime.Now;
				m.Bytes += bytes;
				// Size queries and uploads pass null, which keeps the last status JSON.
				if (json != null) m.Json = json;
			}
		}
		/// <summary>
		/// Returns copies taken under the lock, so callers can read them freely. They are sorted by
		/// Unit and then Kind, ordinally, so the main entry "" precedes "hmi".
		/// </summary>
		public static List<Machine> Machines()
		{
			var r = new List<Machine>();
			lock (machines) foreach (var m in machines.Values)
					r.Add(new Machine { Unit = m.Unit, Ip = m.Ip, Json = m.Json, Seen = m.Seen, Bytes = m.Bytes, Conflict = m.Conflict, Kind = m.Kind });
			r.Sort(delegate(Machine a, Machine b) { int c = string.CompareOrdinal(a.Unit, b.Unit); return c == 0 ? string.CompareOrdinal(a.Kind, b.Kind) : c; });
			return r;
		}
		public static string MyAddresses()
		{
			var addrs = new List<string>();
			try
			{
				// Only non-loopback IPv4 addresses are kept; "-" means none were found or the
				// lookup failed.
				foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()))
					if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) addrs.Add(a.ToString());
			}
			catch (Exception) { }
			return addrs.Count == 0 ? "-" : string.Join(", ", addrs.ToArray());
		}
		// 상태 JSON에서 섹션별 값만 — {"unit":"03","cycle":{"CF":2.1,...},...}
		// 값이 문자열이면 따옴표 없이, 숫자는 원형
		public static string JsonValue(string json, string section, string key)
		{
			if (string.IsNullOrEmpty(json)) return "";
			string body = json; // 섹션은 한 단계 깊이로 보고 첫 '}'까지만 찾음
			if (section != null)
			{
				// The section must appear as "name":{ with no space. Its text is cut at the first
				// '}', so a nested object inside it ends the section early.
				int a = json.IndexOf("\"" + section + "\":{", StringComparison.Ordinal);
				if (a < 0) return "";
				int b = json.IndexOf('}', a);
				body = b < 0 ? json.Substring(a) : json.Substring(a, b - a);
			}
			// A value is either a quoted string without escaped quotes or a run of '-', digits,
			// '.' and lower-case letters, which covers true, false and null. Example:
			// {"cycle":{"CF":2.1}} with section "cycle" and key "CF" gives "2.1". With a null
			// section, the first match anywhere in the text is used.
			var m = Regex.Match(body, "\"" + Regex.Escape(key) + "\":(\"(?<s>[^\"]*)\"|(?<v>[-0-9.a-z]+))");
			if (!m.Success) return "";
			return m.Groups["s"].Success ? m.Groups["s"].Value : m.Groups["v"].Value;
		}
		/// <summary>
		/// Incremented with Interlocked per stored chunk, so readers can compare values to notice
		/// new data.
		/// </summary>
		public static volatile int LogChanges, EventChanges; // 받은 로그·이벤트 조각 수
	}

	// 작은 JSON 읽개 — 객체는 Dictionary, 배열은 List, 숫자는 double
	internal static class MiniJson
	{
		/// <summary>
		/// A leading BOM is skipped. Only the first value is parsed, and trailing text is ignored.
		/// </summary>
		public static object Parse(string s)
		{
			int i = 0;
			if (s.Length > 0 && s[0] == '\uFEFF') i = 1;
			return Value(s, ref i);
		}
		static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
		static object Value(string s, ref int i)
		{
			Ws(s, ref i); if (i >= s.Length) throw new FormatException("json end");
			char c = s[i];
			if (c == '{')
			{
				i++; var d = new Dictionary<string, object>();
				while (true)
				{
					// Commas are skipped wherever they appear, so separators are not checked
					// strictly.
					Ws(s, ref i); if (s[i] == '}') { i++; return d; } if (s[i] == ',') { i++; continue; }
					string k = Str(s, ref i); Ws(s, ref i);
					if (s[i] != ':') throw new FormatException("json ':'"); i++;
					// A repeated key keeps its last value.
					d[k] = Value(s, ref i);
				}
			}
			if (c == '[')
			{
				i++; var l = new List<object>();
				while (true)
				{
					Ws(s, ref i); if (s[i] == ']') { i++; return l; } if (s[i] == ',') { i++; continue; }
					l.Add(Value(s, ref i));
				}
			}
			if (c == '"') return Str(s, ref i);
			if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
			if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
			if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
			int st = i;
			while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
			double number;
			if (st == i || !double.TryParse(s.Substring(st, i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
				throw new FormatException("json value");
			return number;
		}
		static string Str(string s, ref int i)
		{
			if (s[i] != '"') throw new FormatException("json string");
			i++; var sb = new System.Text.StringBuilder();
			while (i < s.Length)
			{
				char c = s[i++];
				if (c == '"') return sb.ToString();
				if (c == '\\')
				{
					char e = s[i++];
					switch (e)
					{
					case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break; case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
					default: sb.Append(e); break;
					}
				}
				else sb.Append(c);
			}
			throw new FormatException("json string end");
		}
	}

	// 기록 표의 저장소. 칸마다 행을 필요할 때 읽어 오고, 읽힌 칸이 많으면 오래된 것부터 풀어 줌. 셀은 전부 문자열
	sealed class RecordGrid
	{
		public const int Fields = 14;
		/// <summary>
		/// Gate and loadedOrder are static, so this limit of 120 loaded slots is shared by every
		/// RecordGrid, and all instances lock the same object.
		/// </summary>
		const int KeepLoaded = 120;
		static readonly object Gate = new object();
		static readonly Queue<Slot> loadedOrder = new Queue<Slot>();
		readonly List<Slot> slots = new List<Slot>();

		public delegate List<string[]> SlotLoader(object key);
		/// <summary>
		/// Rows == null means not loaded; Unit, Date and Count then answer simple queries without
		/// calling Loader.
		/// </summary>
		sealed class Slot
		{
			public List<string[]> Rows;
			public string Unit, Date;
			public int Count;
			public object Key;
			public SlotLoader Loader;
			public bool Dirty;
		}

		public int SlotCount { get { lock (Gate) return slots.Count; } }
		public void Clear() { lock (Gate) slots.Clear(); }
		public int AddLazy(string unit, string date, int count, object key, SlotLoader loader)
		{
			var s = new Slot { Unit = unit, Date = date, Count = count, Key = key, Loader = loader };
			lock (Gate) { slots.Add(s); return slots.Count - 1; }
		}
		/// <summary>
		/// The same Slot object is shared, so edits through either grid show in both. An index
		/// outside the source adds a null slot.
		/// </summary>
		public int AddShared(RecordGrid from, int fromIndex)
		{
			lock (Gate) { Slot s = (fromIndex >= 0 && fromIndex < from.slots.Count) ? from.slots[fromIndex] : null; slots.Add(s); return slots.Count - 1; }
		}
		// 원본 칸의 내용을 복사해 index 자리에 둔다(복사본은 고친 것으로 표시되어 풀리지 않음)
		public void CopySlot(int index, RecordGrid from, int fromIndex)
		{
			lock (Gate)
			{
				Slot src = (fromIndex >= 0 && fromIndex < from.slots.Count) ? from.slots[fromIndex] : null;
				Slot copy = null;
				if (src != null)
				{
					// Reading the source may load it and count toward the shared limit.
					var rows = RowsOf(src);
					copy = new Slot { Dirty = true, Rows = new List<string[]>(rows.Count) };
					// Each row array is cloned, so the copy's cells can change without affecting
					// the source.
					for (int i = 0; i < rows.Count; i++) copy.Rows.Add(rows[i] == null ? null : (string[])rows[i].Clone());
				}
				while (slots.Count <= index) slots.Add(null);
				slots[index] = copy;
			}
		}

		/// <summary>
		/// For an unloaded slot with rows, this returns the stored Unit without loading; with Count
		/// 0 it returns null.
		/// </summary>
		public string UnitOf(int i) { return this[i, 0, 0]; }
		public int RowCount(int i)
		{
			lock (Gate)
			{
				if (i < 0 || i >= slots.Count || slots[i] == null) return 0;
				Slot s = slots[i];
				// An unloaded slot reports Count. A loaded one counts leading rows up to the first
				// gap: rows a, b, null, c give 2.
				if (s.Rows == null) return s.Count;
				int n = 0;
				while (n < s.Rows.Count && s.Rows[n] != null && s.Rows[n][0] != null) n++; // 첫 칸이 채워진 행까지만 셈
				return n;
			}
		}

		public string this[int slot, int row, int column]
		{
			get
			{
				lock (Gate)
				{
					if (slot < 0 || slot >= slots.Count || row < 0 || column < 0 || column >= Fields) return null;
					Slot s = slots[slot];
					if (s == null) return null;
					// Columns 0 and 1 of an unloaded slot come from its metadata, and any other
					// column forces a load.
					if (s.Rows == null)
					{
						if (row >= s.Count) return null;
						if (column == 0) return s.Unit;
						if (column == 1) return s.Date;
					}
					List<string[]> rows = RowsOf(s);
					if (row >= rows.Count) return null;
					string[] f = rows[row];
					return f == null ? null : f[column];
				}
			}
			set
			{
				lock (Gate)
				{
					if (slot < 0 || row < 0 || column < 0 || column >= Fields) return;
					// null 값으로는 없는 칸·행을 새로 만들지 않음
					if (value == null && (slot >= slots.Count || slots[slot] == null)) return;
					while (slots.Count <= slot) slots.Add(null);
					Slot s = slots[slot];
					// A slot created by a write has no Loader, so it is never released.
					if (s == null) { s = new Slot { Rows = new List<string[]>() }; slots[slot] = s; }
					List<string[]> rows = RowsOf(s);
					// Clearing a cell that does not exist is a no-op, keeping null writes from
					// growing the list.
					if (value == null && (row >= rows.Count || rows[row] == null)) return;
					while (rows.Count <= row) rows.Add(null);
					if (rows[row] == null) rows[row] = new string[Fields];
					rows[row][column] = value;
					s.Dirty = true; // 고친 칸은 풀지 않음
				}
			}
		}
		// 필요할 때 읽어 온다. KeepLoaded를 넘으면 먼저 읽은 것부터 풂
		static List<string[]> RowsOf(Slot s)
		{
			if (s.Rows != null) return s.Rows;
			List<string[]> rows = null;
			// A throwing or null-returning loader leaves an empty list, and the slot counts as
			// loaded until it is released.
			try { if (s.Loader != null) rows = s.Loader(s.Key); } catch (Exception) { rows = null; }
			if (rows == null) rows = new List<string[]>();
			s.Rows = rows;
			loadedOrder.Enqueue(s);
			// Each load enqueues the slot, so the 121st load dequeues the oldest. Dirty or
			// loaderless slots keep their rows but still leave the queue, and a slot loaded again
			// may appear twice.
			while (loadedOrder.Count > KeepLoaded)
			{
				Slot old = loadedOrder.Dequeue();
				if (old != s && !old.Dirty && old.Loader != null) old.Rows = null; // 고친 것은 두고, 아니면 풀어서 다시 읽게 함
			}
			return rows;
		}
	}
}
