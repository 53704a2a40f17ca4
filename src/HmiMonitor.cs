/*
 * Runs one shared HmiUpdate.Finder and turns each status frame it reports into a JSON object that
 * it hands to NetSync.TouchHmi under the two-digit unit number. Start and Sweep serialize on gate.
 * Start wires OnStatus, starts the finder, sweeps and adds the Extra addresses, and does all of
 * this once. OnStatus reads fields at fixed byte offsets. It drops frames shorter than 152 bytes
 * and all frames while NetSync is disabled, and it reads offsets from 152 up only when the frame
 * is long enough and its version field allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LorveLix
{
    // 라즈베리 HMI의 상황을 받아 NetSync로 올린다. HMI 찾기는 HmiUpdate.Finder가 맡는다.
    // 선별기 이력은 보지 않고 손대지 않는다.
    internal static class HmiMonitor
    {
        // 따로 붙일 HMI 주소 — 브로드캐스트가 닿지 않는 다른 망의 장비는 여기 적어 둔다.
        public static readonly List<string> Extra = new List<string>();
        static readonly object gate = new object();
        static HmiUpdate.Finder finder;

        public static void Start()
        {
            lock (gate)
            {
                // Later calls return here, so Extra entries added after the first Start are never
                // passed to the finder.
                if (finder != null) return;            // 이미 가동 중
                finder = new HmiUpdate.Finder();
                finder.Status = OnStatus;
                finder.Start();
                finder.Sweep();
                foreach (string e in Extra)
                    try { finder.Add(e); } catch (Exception) { }
            }
        }

        // 둘러보기 — 돌고 있는 파인더에 다시 찾기를 시킨다.
        public static void Sweep()
        {
            // Does nothing before Start has created the finder.
            lock (gate) { if (finder != null) finder.Sweep(); }
        }

        // 4바이트 정수 읽기.
        static int I32(byte[] d, int at)
        {
            // BitConverter reads in the machine's byte order.
            return BitConverter.ToInt32(d, at);
        }

        // HMI 상태 프레임을 JSON으로 바꿔 올린다.
        static void OnStatus(string ip, byte[] d)
        {
            // 152 bytes cover the highest base field, the mode at offsets 148–151.
            if (!NetSync.Enabled || d.Length < 152) return;
            int unit = I32(d, 1);
            if (unit < 0) return;                      // 장비번호 못 읽음
            int nameLen = 0;
            while (nameLen < 50 && d[18 + nameLen] != 0) nameLen++;
            string pname = Encoding.UTF8.GetString(d, 18, nameLen)
                .Replace("\"", "").Replace("\\", "").Replace("{", "(").Replace("}", ")").Trim();
            int mode = I32(d, 148);
            // Mode 1 reports metal only, mode 2 reports size only, and any other value, such as 0,
            // reports both.
            bool sizeMode = mode != 1;
            bool metalMode = mode != 2;
            int nG = I32(d, 108), nH = I32(d, 112), nI = I32(d, 116), nK = I32(d, 120);
            int nL = I32(d, 124), nM = I32(d, 128), nN = I32(d, 132);
            int metalNg = I32(d, 104), metalGood = I32(d, 144);
            // The sum is taken in long so that seven large counters cannot overflow. When size
            // data is reported, total is the size counts, otherwise the two metal counts.
            long total = sizeMode ? (long)nG + nH + nI + nK + nL + nM + nN : (long)metalNg + metalGood;

            StringBuilder j = new StringBuilder(400);
            j.Append("{\"connected\":").Append(d[14] != 0 ? "true" : "false");
            // run is true only when the connected byte is also set.
            j.Append(",\"run\":").Append(d[13] != 0 && d[14] != 0 ? "true" : "false");
            j.Append(",\"alarm\":").Append(d[15] != 0 ? "true" : "false");
            // DSP 펌웨어 버전과 모델 칸 — 프레임이 짧거나 버전이 없으면 싣지 않는다.
            string dsp = "";
            string model = "";
            // DSP version and model come only from frames of at least 176 bytes whose version
            // field at offset 152 is 1 or more.
            if (d.Length >= 176 && BitConverter.ToUInt16(d, 152) >= 1)
            {
                int major = BitConverter.ToUInt16(d, 154), minor = BitConverter.ToUInt16(d, 156);
                int patch = BitConverter.ToUInt16(d, 158);
                // A version of 0.0.0 leaves out the dsp key.
                if (major != 0 || minor != 0 || patch != 0)
                    dsp = major + "." + minor + "." + patch;
                // 모델 칸(16바이트)에서 글자·숫자·'.'·'-'만 남긴다.
                int n = 0;
                while (n < 16 && d[160 + n] != 0) n++;
                string raw = Encoding.ASCII.GetString(d, 160, n);
                foreach (char ch in raw)
                    if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-') model += ch;
            }
            // The model, when present, follows a space, for example "Raspberry Pi HMI 4B".
            j.Append(",\"kind\":\"hmi\",\"model\":\"Raspberry Pi HMI").Append(model != "" ? " " + model : "").Append('"');
            if (dsp != "")
                j.Append(",\"dsp\":\"").Append(dsp).Append('"');
            j.Append(",\"total\":").Append(total.ToString(CultureInfo.InvariantCulture));
            j.Append(",\"product\":{\"no\":").Append(BitConverter.ToUInt16(d, 16))
                .Append(",\"name\":\"").Append(pname).Append("\"}");
            if (sizeMode)
                j.Append(",\"weight\":{\"current\":").Append(I32(d, 72))
                    .Append(",\"good\":").Append(nI + nH + nK)
                    .Append(",\"underCount\":").Append(nG).Append(",\"overCount\":").Append(nL)
                    .Append(",\"under\":").Append(I32(d, 84)).Append(",\"nominal\":").Append(I32(d, 92))
                    .Append(",\"over\":").Append(I32(d, 100)).Append('}');
            if (metalMode)
            {
                j.Append(",\"metal\":{\"signal\":").Append(BitConverter.ToUInt16(d, 68))
                    .Append(",\"sensitivity\":").Append(I32(d, 76))
                    .Append(",\"ng\":").Append(metalNg).Append(",\"good\":").Append(metalGood).Append('}');
                // 버전 2 이상 프레임의 176번 칸 첫 비트 = 탈산기. 칸이 없으면 안 단다.
                if (d.Length >= 178 && BitConverter.ToUInt16(d, 152) >= 2
                    && (BitConverter.ToUInt16(d, 176) & 1) != 0)
                    j.Append(",\"deox\":true");
            }
            j.Append('}');
            // 호기 번호는 100으로 나눈 나머지를 두 자리로 쓴다.
            int mod = unit % 100;
            NetSync.TouchHmi(mod.ToString("00", CultureInfo.InvariantCulture), ip, j.ToString());
        }
    }
}
