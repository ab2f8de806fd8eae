# A local SMTP server for the e-mail test: accepts one login (AUTH PLAIN/LOGIN without TLS) and
# appends each message it receives to a file.
import sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, out, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3].encode(), sys.argv[4].encode()

class Sink:
    async def handle_DATA(self, server, session, envelope):
        with open(out, "ab") as f:
            f.write(b"MAIL FROM:" + envelope.mail_from.encode() + b"\nRCPT TO:" + ",".join(envelope.rcpt_tos).encode() + b"\n" + envelope.content + b"\n")
        return "250 OK"

def authenticate(server, session, envelope, mechanism, data):
    ok = isinstance(data, LoginPassword) and data.login == user and data.password == password
    return AuthResult(success=ok)

controller = Controller(Sink(), hostname="127.0.0.1", port=port, authenticator=authenticate, auth_require_tls=False)
controller.start()
print("ready", flush=True)
while True:
    time.sleep(1)
