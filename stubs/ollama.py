# Stand-in for the Ollama server: answers GET /api/tags on 127.0.0.1:11434 with the model
# names given on the command line, in their order.
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/api/tags": return self.send_error(404)
        data = json.dumps({"models": [{"name": name} for name in sys.argv[1:]]}).encode("utf-8")
        self.send_response(200); self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data))); self.end_headers(); self.wfile.write(data)

server = HTTPServer(("127.0.0.1", 11434), Handler)
print("Ollama listening on 127.0.0.1:11434", flush=True)
server.serve_forever()
