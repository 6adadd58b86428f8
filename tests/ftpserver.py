# Test FTP server: serves ROOT on 127.0.0.1:PORT to USER/PASS; plain FTP, or FTPS after AUTH TLS
# with CERT (a PEM file holding the key and the certificate).
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, port, cert, user, password = sys.argv[1:6]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile = cert
FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()
