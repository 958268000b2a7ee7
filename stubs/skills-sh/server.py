#!/usr/bin/env python3
"""skills.sh stand-in: serves the catalog API that SkillsShCatalog reads, from skills.json.

GET /api/skills/all-time/{page}   skills by installs, pageSize a page, with hasMore
GET /api/skills/trending/{page}   skills by installs in the last 24 hours
GET /api/search?q=TEXT&limit=N    skills whose name or source contains TEXT
Browse items carry id (source/skillId), search items skillId. Listens on 127.0.0.1; prints
"listening on http://127.0.0.1:PORT" once it is ready. Usage: server.py [--port N] [--data FILE]
"""
import argparse, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "skills.json"))
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body):
            data = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            # The data file is read on every request, so edits show without a restart.
            with open(args.data) as f:
                catalog = json.load(f)
            skills, size = catalog["skills"], catalog.get("pageSize", 3)
            url = urlsplit(self.path)
            parts = url.path.strip("/").split("/")
            if parts[:2] == ["api", "skills"] and len(parts) == 4 and parts[2] in ("all-time", "trending") and parts[3].isdigit():
                key = "installs" if parts[2] == "all-time" else "trending"
                ranked = sorted(skills, key=lambda s: -s.get(key, 0))
                page = int(parts[3])
                items = ranked[page * size:(page + 1) * size]
                return self.answer(200, {"skills": [{"id": f"{s['source']}/{s['skillId']}", "name": s["name"], "source": s["source"],
                                                     "installs": s.get(key, 0)} for s in items],
                                         "hasMore": (page + 1) * size < len(ranked)})
            if parts == ["api", "search"]:
                query = parse_qs(url.query)
                text = query.get("q", [""])[0].strip().lower()
                limit = int(query.get("limit", ["100"])[0])
                if len(text) < 2:
                    return self.answer(400, {"error": "Query too short"})
                found = [s for s in skills if text in s["name"].lower() or text in s["source"].lower()]
                found.sort(key=lambda s: -s.get("installs", 0))
                return self.answer(200, {"skills": [{"skillId": s["skillId"], "name": s["name"], "source": s["source"],
                                                     "installs": s.get("installs", 0)} for s in found[:limit]],
                                         "hasMore": len(found) > limit})
            self.answer(404, {"error": "Not found"})

        def log_message(self, *_):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()

if __name__ == "__main__":
    sys.exit(main())
