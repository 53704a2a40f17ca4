#!/usr/bin/python3
# Stand-in for the company FTP server (the code fixes it at 203.0.113.10:10021): Debian's pyftpdlib
# serving <root> (laid out by stubs/server.sh) read-only on 127.0.0.1, with the two accounts the code
# logs in with -- nvapp / <FTP_PASSWORD> (HmiUpdate) and FTP_USER / FTP_PASSWORD (CombiApk).
# MiniFtp reaches it through NM_FTP_HOST=127.0.0.1:10021.     python3 stubs/ftp.py <root> [port]
import logging, os, sys
try:
    from pyftpdlib.authorizers import DummyAuthorizer
except ImportError:
    if sys.executable == "/usr/bin/python3":
        raise
    # python3 in PATH is not Debian's (which has python3-pyftpdlib): run again under Debian's
    os.execv("/usr/bin/python3", ["/usr/bin/python3"] + sys.argv)
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 10021
auth = DummyAuthorizer()
for user, password in (("nvapp", "<FTP_PASSWORD>"), ("FTP_USER", "FTP_PASSWORD")):
    auth.add_user(user, password, root, perm="elr")      # list and read only
FTPHandler.authorizer = auth
FTPHandler.banner = "company server stand-in"
logging.basicConfig(level=logging.WARNING)
FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()
