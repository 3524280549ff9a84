#!/usr/bin/env python3
# Stand-in for the Rebirth release server, launcher-updates.example. It packs a client folder as a
# release zip with the given version in its version.txt, and serves over HTTPS on 127.0.0.1:443 the
# release manifest (/downloads/desktop/stable.json) and the zip it describes, read from disk on each request.
# Usage: update-server.py CLIENT VERSION FOLDER CERT KEY  (FOLDER gets the zip)
import hashlib, http.server, json, os, ssl, sys, zipfile

client, version, folder, cert, key = sys.argv[1:6]
name = "rebirth-" + version + ".zip"
archive = os.path.join(folder, name)
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as pack:
    for directory, _, files in os.walk(client):
        for file in files:
            path = os.path.join(directory, file)
            entry = os.path.relpath(path, client).replace(os.sep, "/")
            if entry == "version.txt":
                pack.writestr(entry, version + "\n")
            else:
                pack.write(path, entry)
with open(archive, "rb") as f:
    digest = hashlib.sha256(f.read()).hexdigest()
release = json.dumps({"version": version, "url": "https://launcher-updates.example/downloads/desktop/" + name,
                      "sha256": digest, "size": os.path.getsize(archive), "minimumLauncher": "1.0.0"}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/downloads/desktop/stable.json":
            body, kind = release, "application/json"
        elif self.path == "/downloads/desktop/" + name:
            with open(archive, "rb") as f:
                body, kind = f.read(), "application/zip"
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Serving Rebirth " + version + " from " + client, flush=True)
server.serve_forever()
