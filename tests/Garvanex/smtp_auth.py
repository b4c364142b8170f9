# An SMTP server on loopback (Debian's aiosmtpd) that keeps the mails in a maildir and takes them
# only after a log-in with the one user name and password given (allowed without TLS).
# Usage: python3 smtp_auth.py <port> <maildir> <username> <password>
import sys
import threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

port, maildir, username, password = sys.argv[1:5]


def authenticate(server, session, envelope, mechanism, data):
    return AuthResult(success=isinstance(data, LoginPassword) and data.login.decode() == username and data.password.decode() == password)


Controller(Mailbox(maildir), hostname="127.0.0.1", port=int(port), authenticator=authenticate, auth_required=True, auth_require_tls=False).start()
threading.Event().wait()
