# Stand-in for the JARVIN backend (release_server.py): serves health, system info and the
# dashboard page from its real arguments, writes server.json and exits when the stop file appears.
import argparse, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("command", choices=["serve"])
for name in ("--host", "--port", "--engine", "--model"): parser.add_argument(name, required=True)
args = parser.parse_args()
home, docs, stop = os.environ["OPENJARVIS_HOME"], os.environ["JARVIN_DOCUMENTS_DIR"], os.environ["JARVIN_STOP_FILE"]

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/health": body, kind = json.dumps({"status": "ok"}), "application/json"
        elif self.path == "/v1/jarvin/system":
            body, kind = json.dumps({"engine": args.engine, "model": args.model, "ollama": os.environ.get("OLLAMA_HOST"),
                                     "documents": docs, "files": sorted(os.listdir(docs))}), "application/json"
        elif self.path == "/command": body, kind = "<!doctype html><title>JARVIN</title><h1>JARVIN: %s</h1>" % args.model, "text/html"
        else: return self.send_error(404)
        data = body.encode("utf-8")
        self.send_response(200); self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data))); self.end_headers(); self.wfile.write(data)

    def log_message(self, format, *values): print("%s %s" % (self.address_string(), format % values), flush=True)

server = HTTPServer((args.host, int(args.port)), Handler)
server.timeout = 0.5  # handle_request returns at least this often, so the stop file is seen soon
print("Serving %s engine on http://%s:%s with model %s" % (args.engine, args.host, args.port, args.model), flush=True)
with open(os.path.join(home, "server.json"), "w") as f: json.dump({"pid": os.getpid(), "port": int(args.port)}, f)
while not os.path.exists(stop): server.handle_request()
print("Stop file found, exiting", flush=True)
server.server_close()
