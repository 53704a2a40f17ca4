using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LorveLix
{
    // 회사 서버(FTP)에서 파일을 받는 작은 클라이언트: 로그인, 바이너리·수동(PASV) 모드로 RETR.
    // 서버가 오류로 답하면(530, 550, …) 그 응답 줄을 담은 IOException 을 던진다.
    // 환경 변수 NM_FTP_HOST(host 또는 host:port)가 있으면 주어진 주소 대신 그곳에 붙는다.
    internal sealed class MiniFtp : IDisposable
    {
        private const int TimeoutMs = 10000;
        private readonly TcpClient ctl;
        private readonly NetworkStream stream;
        private readonly StreamReader reader;

        public MiniFtp(string host, int port, string user, string password)
        {
            string over = Environment.GetEnvironmentVariable("NM_FTP_HOST");
            if (!string.IsNullOrEmpty(over))
            {
                int c = over.LastIndexOf(':');
                host = c > 0 ? over.Substring(0, c) : over;
                if (c > 0) port = int.Parse(over.Substring(c + 1));
            }

            ctl = Connect(host, port);
            try
            {
                stream = ctl.GetStream();
                reader = new StreamReader(stream, Encoding.UTF8);
                Check(Reply(), '2');                              // 220 인사
                string r = Command("USER " + user);
                if (r.StartsWith("3")) r = Command("PASS " + password);
                Check(r, '2');                                    // 230
            }
            catch (Exception)
            {
                ctl.Close();
                throw;
            }
        }

        public void Retr(string path, Stream to, Action<long> progress)
        {
            Check(Command("TYPE I"), '2');
            string pasv = Check(Command("PASV"), '2');            // 227 ... (h1,h2,h3,h4,p1,p2)
            int a = pasv.IndexOf('('), b = pasv.IndexOf(')');
            if (a < 0 || b < a) throw new IOException(pasv);
            string[] n = pasv.Substring(a + 1, b - a - 1).Split(',');
            if (n.Length != 6) throw new IOException(pasv);
            int port = int.Parse(n[4].Trim()) * 256 + int.Parse(n[5].Trim());

            // 데이터 연결은 제어 연결과 같은 주소로(NAT 뒤의 서버가 알려 주는 내부 주소는 쓰지 않는다).
            IPAddress ip = ((IPEndPoint)ctl.Client.RemoteEndPoint).Address;
            using (TcpClient data = Connect(ip.ToString(), port))
            {
                string r = Command("RETR " + path);
                if (!r.StartsWith("1")) throw new IOException(r);     // 150/125 이 아니면 오류
                using (NetworkStream ds = data.GetStream())
                {
                    byte[] buf = new byte[64 * 1024];
                    long got = 0;
                    int k;
                    while ((k = ds.Read(buf, 0, buf.Length)) > 0)
                    {
                        to.Write(buf, 0, k);
                        got += k;
                        if (progress != null) progress(got);
                    }
                }
            }
            Check(Reply(), '2');                                  // 226 전송 끝
        }

        public void Dispose()
        {
            try { Command("QUIT"); } catch (Exception) { }
            ctl.Close();
        }

        private static TcpClient Connect(string host, int port)
        {
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(TimeoutMs))
                    throw new IOException("FTP " + host + ":" + port + " : timeout");
                c.EndConnect(ar);
                c.ReceiveTimeout = TimeoutMs;
                c.SendTimeout = TimeoutMs;
                return c;
            }
            catch (Exception)
            {
                c.Close();
                throw;
            }
        }

        private string Command(string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\r\n");
            stream.Write(b, 0, b.Length);
            return Reply();
        }

        // 여러 줄 응답("123-" … "123 ")은 마지막 줄을 돌려준다.
        private string Reply()
        {
            string line = reader.ReadLine();
            if (line != null && line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                while (line != null && !line.StartsWith(end)) line = reader.ReadLine();
            }
            if (line == null) throw new IOException("FTP : connection closed");
            return line;
        }

        private static string Check(string reply, char want)
        {
            if (reply.Length < 3 || reply[0] != want) throw new IOException(reply);
            return reply;
        }
    }
}
