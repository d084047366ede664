# Stand-in for the update site: serves one folder on loopback over HTTP (port 80) and over FTP
# (port 21, with the login that Updater.DownloadFiles uses, the folder as its root).
# Usage, as root: /usr/bin/python3 stubs/update_site.py FOLDER
import functools
import sys
import threading
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

folder = sys.argv[1]
http = ThreadingHTTPServer(("127.0.0.1", 80), functools.partial(SimpleHTTPRequestHandler, directory=folder))
threading.Thread(target=http.serve_forever, daemon=True).start()

FTPHandler.authorizer = DummyAuthorizer()
FTPHandler.authorizer.add_user("updater@updates.example", "<ftp-password>", folder)
FTPServer(("127.0.0.1", 21), FTPHandler).serve_forever()
