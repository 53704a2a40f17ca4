using System;
using System.IO;
namespace LorveLix {
    internal sealed class MiniFtp : IDisposable {
        public MiniFtp(string host, int port, string user, string password) { throw new NotImplementedException(); }
        public void Retr(string path, Stream to, Action<long> progress) { }
        public void Dispose() { }
    }
}
