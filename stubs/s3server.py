# Stand-in for Amazon S3, which can't be reached from here: moto's S3 server on 127.0.0.1.
# Usage: python3 stubs/s3server.py <port> <bucket> [<bucket> ...]
# Objects are kept in memory, as they were uploaded, until the server is stopped.
import logging
import sys
import threading
import types
import urllib.request

# moto's server imports flask_cors, which is not installed; no browser calls this server, so CORS does nothing.
sys.modules["flask_cors"] = types.SimpleNamespace(CORS=lambda app: None)

from moto.server import ThreadedMotoServer

logging.getLogger("werkzeug").setLevel(logging.ERROR)
port = int(sys.argv[1])
server = ThreadedMotoServer(ip_address="127.0.0.1", port=port, verbose=False)
server.start()
for bucket in sys.argv[2:]:
    urllib.request.urlopen(urllib.request.Request("http://127.0.0.1:%d/%s" % (port, bucket), method="PUT"))
print("S3 stand-in ready on 127.0.0.1:%d" % port, flush=True)
threading.Event().wait()
