#!/usr/bin/env python3
"""Local stand-in, for tests only, for two outside services ZENVETOR calls:
the licence verifier (License.VerifyUrl) and the account service (Account.Url). It never grants anything: the
verifier always refuses the key, and the account service always says "no Plus".

Start:  python3 stubs/server.py --port 8765     (binds 127.0.0.1 only; Ctrl+C stops it)
Point the program at it (plain http, no TLS):
  ZENVETOR_VERIFY_URL=http://127.0.0.1:8765/verify
  ZENVETOR_ACCOUNT_URL=http://127.0.0.1:8765/account      (no trailing slash)
Routes:
  POST /verify (also /v2/licenses/verify)  -> 404 {"success": false, "message": ...}
       a 4xx with a JSON body is what VerifyGumroad reads as "invalid";
       a 5xx or no answer at all would be "offline".
  POST /account/functions/v1/my-license    -> 200 {"key": null, "play": null, ...}
       reachable, but no Plus code: MyPlayPlus -> null, MyLicense -> null.
  any other /account/...                   -> 401 JSON error (sign-in, token, backups, rpc, ...)
"""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

VERIFY_PATHS = ("/verify", "/v2/licenses/verify")
ACCOUNT_PREFIX = "/account"
MY_LICENSE = "/functions/v1/my-license"
REFUSAL = {"success": False, "message": "That license does not exist for the provided product."}
NO_PLUS = {"key": None, "play": None, "plus": False, "source": None}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"      # lets .NET's "Expect: 100-continue" get its 100 at once
    server_version = "ZenvetorTestStub/1"

    def reply(self, status, body, ctype="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def read_body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def route(self):
        raw = self.read_body()          # always drained, so keep-alive stays in step
        path = urlsplit(self.path).path
        while "//" in path:
            path = path.replace("//", "/")
        if len(path) > 1:
            path = path.rstrip("/")

        if path in VERIFY_PATHS:
            if self.command != "POST":
                return self.reply(405, {"success": False, "message": "POST only"})
            form = parse_qs(raw.decode("utf-8", "replace"))
            self.log_message("verify product_id=%s license_key=%s increment_uses_count=%s",
                             *(form.get(k, [""])[0] for k in ("product_id", "license_key", "increment_uses_count")))
            return self.reply(404, REFUSAL)

        if path == ACCOUNT_PREFIX or path.startswith(ACCOUNT_PREFIX + "/"):
            sub = path[len(ACCOUNT_PREFIX):] or "/"
            if sub == MY_LICENSE and self.command == "POST":
                return self.reply(200, NO_PLUS)
            return self.reply(401, {"code": 401, "error": "unauthorized",
                                    "message": "test stub: %s %s is not available" % (self.command, sub)})

        return self.reply(404, {"message": "no such route: %s" % path})

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = route


def main():
    ap = argparse.ArgumentParser(description="Local test stand-in for ZENVETOR's licence and account services.")
    ap.add_argument("--port", type=int, default=8765)
    args = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    srv.daemon_threads = True
    print("ZENVETOR test stub on http://127.0.0.1:%d (verify, account)" % srv.server_address[1],
          file=sys.stderr, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()


if __name__ == "__main__":
    main()
