#!/usr/bin/python3
"""Real FTP, FTPS and SFTP servers on 127.0.0.1 for trying and testing the FTP plugin. Run as root (Debian packages
python3-pyftpdlib, python3-openssl, openssh-server):

    /usr/bin/python3 run-servers.py FOLDER FTP_PORT IMPLICIT_FTPS_PORT SFTP_PORT

FTP_PORT serves plain FTP and explicit FTPS, IMPLICIT_FTPS_PORT implicit FTPS (pyftpdlib, user "zalvidex", files in
FOLDER/ftp). SFTP_PORT is OpenSSH's sshd (user "zalvidex-sftp", created when missing; files in FOLDER/sftp; the key
FOLDER/id_ed25519 has the passphrase below). The self-made certificate FOLDER/ftps.crt (127.0.0.1, localhost) is
added to the system CA store. Prints "ready" when the servers listen; stops sshd when it ends."""
import os, shutil, signal, subprocess, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.ioloop import IOLoop
from pyftpdlib.servers import FTPServer

PASSWORD, PASSPHRASE, SFTP_USER = "zalvidex-secret", "key-secret", "zalvidex-sftp"
folder, ftp_port, implicit_port, sftp_port = os.path.abspath(sys.argv[1]), int(sys.argv[2]), int(sys.argv[3]), sys.argv[4]
run = lambda *args, **kw: subprocess.run(args, check=True, stdout=subprocess.DEVNULL, **kw)
path = lambda name: os.path.join(folder, name)
for name in ("ftp", "sftp"):
    os.makedirs(path(name), exist_ok=True)
os.chmod(folder, 0o755)

run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1",
    "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost", "-keyout", path("ftps.key"), "-out", path("ftps.crt"), stderr=subprocess.DEVNULL)
shutil.copy(path("ftps.crt"), "/usr/local/share/ca-certificates/zalvidex-test-ftps.crt")
run("update-ca-certificates")

if subprocess.run(["id", SFTP_USER], capture_output=True).returncode != 0:
    run("useradd", "--system", "--no-create-home", "--shell", "/usr/sbin/nologin", SFTP_USER)
run("chpasswd", input=f"{SFTP_USER}:{PASSWORD}".encode())
shutil.chown(path("sftp"), SFTP_USER)
for key, passphrase in (("host_key", ""), ("id_ed25519", PASSPHRASE)):
    if not os.path.exists(path(key)):
        run("ssh-keygen", "-q", "-t", "ed25519", "-N", passphrase, "-f", path(key))
shutil.copy(path("id_ed25519.pub"), path("authorized_keys"))
with open(path("sshd_config"), "w") as config:
    config.write(f"""Port {sftp_port}
ListenAddress 127.0.0.1
HostKey {path("host_key")}
PidFile {path("sshd.pid")}
AuthorizedKeysFile {path("authorized_keys")}
StrictModes no
PasswordAuthentication yes
UsePAM yes
AllowUsers {SFTP_USER}
Subsystem sftp internal-sftp
ForceCommand internal-sftp -d {path("sftp")}
""")
os.makedirs("/run/sshd", exist_ok=True)
sshd = subprocess.Popen(["/usr/sbin/sshd", "-D", "-e", "-f", path("sshd_config")])


class ImplicitTLSHandler(TLS_FTPHandler):
    """Starts TLS before the greeting and protects the data connections from the start."""

    def handle(self):
        self.secure_connection(self.ssl_context)
        self._pbsz = self._prot = True
        super().handle()


authorizer = DummyAuthorizer()
authorizer.add_user("zalvidex", PASSWORD, path("ftp"), perm="elradfmwMT")
for handler in (TLS_FTPHandler, ImplicitTLSHandler):
    handler.authorizer, handler.certfile, handler.keyfile = authorizer, path("ftps.crt"), path("ftps.key")
FTPServer(("127.0.0.1", ftp_port), TLS_FTPHandler)
FTPServer(("127.0.0.1", implicit_port), ImplicitTLSHandler)
signal.signal(signal.SIGTERM, lambda *_: sys.exit())
print("ready", flush=True)
try:
    IOLoop.instance().loop()
finally:
    sshd.terminate()
