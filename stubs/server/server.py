#!/usr/bin/env python3
"""Stand-in for the https servers behind feed.example (machines feed v1, share administration,
developer docs and schema), feeds.example (the home feed, connection repair), game.example
(update manifest and release package) and downloads.example (the painel pack). One local https
server on port 443 routes by Host and answers only from a data folder (--data, default data/):

  home/               the home feed: feed.json (top-level fields), machines.json, accounts.json,
                      queue.json, alerts.json, history.json
  sources/<name>/     one machines feed v1 each: feed.json {name, tokens{token: level},
                      admin_token}, machines.json, accounts.json, queue.json, alerts.json,
                      history.json
  files/<host>/<path> static files (manifest, release package, docs, schema, painel pack);
                      a folder answers with its index.html
  state.json          written here: the shares created through the administration API

Strings "now", "now-N" and "now+N" anywhere in the feed data become epoch seconds when served.
Python 3 standard library only.
"""
import argparse, collections, hashlib, json, math, os, re, secrets, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

FEED = "https://feed.example/machines/v1/feed"
MIB = 1024 * 1024
# The list caps the widget's parsers check (Dashboard.Sources.cs ParseFeed, Dashboard.SummaryNavigation.cs
# RememberSummaryTelemetry): a longer list is cut, never sent. Basic level withholds the details.
CAPS = {"machines": 100, "ai_accounts": 24, "queue": 300, "alerts": 350, "history": 300}
MACHINE_CAPS = {"history": 30, "history_24h": 1440, "history_30m": 360, "services": 24, "occupants": 24,
                "activities": 50, "gpu_slots": 40, "engines": 12}
BASIC_DROP = ("activities", "gpu_slots", "model", "occupants")
NOW = re.compile(r"\Anow(?:([+-])(\d+(?:\.\d+)?))?\Z")


def stamp(value, now):
    if isinstance(value, dict): return {k: stamp(v, now) for k, v in value.items()}
    if isinstance(value, list): return [stamp(v, now) for v in value]
    m = NOW.match(value) if isinstance(value, str) else None
    if not m: return value
    return round(now + (float(m.group(2)) if m.group(1) == "+" else -float(m.group(2) or 0)), 3)


def capped(value, caps, basic=False):
    if isinstance(value, dict):
        return {k: capped(v[:caps[k]] if isinstance(v, list) and k in caps else v, CAPS if k == "dashboard" else MACHINE_CAPS, basic)
                for k, v in value.items() if not (basic and k in BASIC_DROP)}
    if isinstance(value, list): return [capped(v, caps, basic) for v in value]
    return value


class BadRequest(Exception):
    pass


def share_name(request):
    """A share's name as sent, trimmed; empty when missing or longer than 80 characters."""
    name = str(request.get("name") or "").strip()
    return name if len(name) <= 80 else ""


class Data:
    """The data folder, read again on every request so the runner can change it while serving."""

    def __init__(self, root):
        self.root, self.lock, self.hits = root, threading.Lock(), collections.defaultdict(collections.deque)
        self.state_path = os.path.join(root, "state.json")

    def load(self, *parts, default=None):
        path = os.path.join(self.root, *parts)
        if not os.path.exists(path): return default
        with open(path, encoding="utf-8") as f: return json.load(f)

    def lists(self, folder):
        return {k: self.load(*folder, k + ".json", default=[]) for k in ("machines", "accounts", "queue", "alerts", "history")}

    def sources(self):
        base = os.path.join(self.root, "sources")
        names = sorted(os.listdir(base)) if os.path.isdir(base) else []
        return {n: self.load("sources", n, "feed.json", default={}) for n in names}

    def state(self):
        return self.load("state.json", default={"shares": []})

    def save(self, state):
        temporary = self.state_path + ".tmp"
        with open(temporary, "w", encoding="utf-8") as f: json.dump(state, f, indent=1)
        os.replace(temporary, self.state_path)

    def rate(self, key, per_minute):
        """Sliding one-minute window per token; returns the seconds to wait, or 0."""
        now, hits = time.monotonic(), self.hits[key]
        while hits and now - hits[0] >= 60: hits.popleft()
        if len(hits) >= per_minute: return max(1, math.ceil(60 - (now - hits[0])))
        hits.append(now)
        return 0


def digest(token):
    return hashlib.sha256(token.encode("utf-8")).hexdigest()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "FenveBexStandIn/1"
    timeout = 30

    def send(self, status, body=b"", kind="application/json; charset=utf-8", headers=()):
        if isinstance(body, (dict, list)): body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        for name, value in headers: self.send_header(name, value)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        # One request per connection, so a kept-alive connection never goes stale on the client.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, code, headers=()):
        self.send(status, {"error": code}, headers=headers)

    def refused(self):
        self.error(401, "token", [("WWW-Authenticate", "Bearer")])

    def limited(self, key, per_minute):
        """Answers 429 and returns True when the token has used up its minute."""
        wait = self.server.data.rate(key, per_minute)
        if wait: self.error(429, "limited", [("Retry-After", str(wait))])
        return bool(wait)

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:] if value.startswith("Bearer ") and len(value) > 7 else None

    def body(self, limit=16 * 1024):
        length = int(self.headers.get("Content-Length") or 0)
        if length > limit: raise BadRequest("size")
        try: value = json.loads(self.rfile.read(length).decode("utf-8") if length else "{}")
        except ValueError: raise BadRequest("json")
        if not isinstance(value, dict): raise BadRequest("json")
        return value

    def handle_any(self):
        data, url = self.server.data, urlsplit(self.path)
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        path = url.path
        # CORS stays closed: a browser call from another origin gets 403 (the docs say so).
        if self.headers.get("Origin"): return self.error(403, "origin")
        try:
            if host == "feed.example" and path == "/machines/v1/feed" and self.command == "GET":
                return self.feed(data)
            if host == "feed.example" and re.match(r"\A/machines/v1/shares(/|\Z)", path):
                return self.shares(data, path[len("/machines/v1/shares"):].strip("/"), parse_qs(url.query))
            if host == "feeds.example" and path == "/emulador-desktop/widget/repair" and self.command == "POST":
                # The VPS would ask this computer's agent to reconnect; here the request is only taken.
                self.body()
                return self.send(202, {"repair": "requested", "at": round(time.time())})
            if host == "feeds.example" and path.startswith("/emulador-desktop/widget/") and self.command == "GET":
                return self.home(data)
            if self.command == "GET": return self.static(data, host, path)
            return self.error(405, "method")
        except BadRequest as failure:
            return self.error(413 if str(failure) == "size" else 400, str(failure))
        except (OSError, ValueError, KeyError, TypeError, AttributeError):
            # Data the runner left unreadable: the snapshot is unavailable, as the docs say.
            return self.error(503, "snapshot unavailable")

    do_GET = do_POST = handle_any

    def home(self, data):
        root, lists = data.load("home", "feed.json", default={}), data.lists(("home",))
        dashboard = dict(root.get("dashboard") or {}, queue=lists["queue"], alerts=lists["alerts"], history=lists["history"])
        feed = dict(root, gerado_epoch="now", maquinas=lists["machines"],
                    fluxo_ia=dict(root.get("fluxo_ia") or {}, contas=lists["accounts"]), dashboard=dashboard)
        body = json.dumps(stamp(feed, time.time()), ensure_ascii=False).encode("utf-8")
        # The widget reads at most 1 MiB of home feed; a bigger snapshot is not served.
        if len(body) > MIB: return self.error(503, "snapshot too large")
        self.send(200, body)

    def feed(self, data):
        token, now = self.bearer(), time.time()
        if token is None: return self.refused()
        sources, found, share = data.sources(), None, None
        for name, config in sources.items():
            if token in (config.get("tokens") or {}): found = (name, config["tokens"][token])
        with data.lock:
            state = data.state()
            if found is None:
                share = next((s for s in state["shares"] if s["token_sha256"] == digest(token)), None)
                if share and (share["expires_at"] is None or share["expires_at"] > now) and share["source"] in sources:
                    found = (share["source"], share["level"])
            if found is None: return self.refused()
            if self.limited("read:" + digest(token), 60): return
            if share: share["last_seen_at"] = round(now); data.save(state)
        name, level = found
        lists, basic = data.lists(("sources", name)), level != "detailed"
        feed = {"version": "fenvebex-machines-feed/1", "name": sources[name].get("name", name), "generated_at": "now",
                "level": "basic" if basic else "detailed", "machines": lists["machines"]}
        if not basic:
            feed["ai_accounts"] = lists["accounts"]
            feed["dashboard"] = {"queue": lists["queue"], "alerts": lists["alerts"], "history": lists["history"]}
        body = json.dumps(capped(stamp(feed, now), CAPS, basic), ensure_ascii=False).encode("utf-8")
        if len(body) > MIB: return self.error(503, "snapshot too large")
        self.send(200, body)

    def shares(self, data, rest, query):
        token = self.bearer()
        source = next((n for n, c in data.sources().items() if token and c.get("admin_token") == token), None)
        if source is None: return self.refused()
        if self.limited("admin:" + digest(token), 30): return
        parts, now = rest.split("/") if rest else [], round(time.time())
        if parts and not re.match(r"\A[a-f0-9]{24}\Z", parts[0]): return self.error(404, "share")
        with data.lock:
            state = data.state()
            mine = [s for s in state["shares"] if s["source"] == source]
            if not parts and self.command == "GET":
                limit = (query.get("limit") or ["100"])[0]
                if not limit.isdigit(): raise BadRequest("limit")
                return self.send(200, {"shares": [self.public(s) for s in mine][:int(limit)]})
            if not parts and self.command == "POST":
                request = self.body()
                name, level, days = share_name(request), request.get("level"), request.get("days")
                if not name or level not in ("basic", "detailed") or days not in (0, 7, 30):
                    return self.error(400, "request")
                if len(mine) >= 100: return self.error(409, "limit")
                token = secrets.token_urlsafe(32)
                share = {"id": secrets.token_hex(12), "source": source, "name": name, "level": level,
                         "token_sha256": digest(token), "created_at": now,
                         "expires_at": now + days * 86400 if days else None, "last_seen_at": None}
                state["shares"].append(share)
                data.save(state)
                # The read token is returned once, here; only its hash is kept.
                return self.send(200, dict(self.public(share), url=FEED, token=token))
            share = next((s for s in mine if s["id"] == parts[0]), None) if len(parts) == 2 else None
            if share is None or self.command != "POST": return self.error(404, "share")
            request = self.body()
            if parts[1] == "revoke":
                state["shares"].remove(share)
            elif parts[1] == "rename":
                name = share_name(request)
                if not name: return self.error(400, "request")
                share["name"] = name
            elif parts[1] == "renew":
                days = request.get("expires_in_days")
                if days not in (7, 30): return self.error(400, "request")
                # A share without expiry stays without one.
                if share["expires_at"] is not None: share["expires_at"] = max(now, share["expires_at"]) + days * 86400
            else:
                return self.error(404, "share")
            data.save(state)
            self.send(200, self.public(share))

    @staticmethod
    def public(share):
        return {k: share[k] for k in ("id", "name", "level", "created_at", "expires_at", "last_seen_at")}

    def static(self, data, host, path):
        parts = [p for p in path.split("/") if p]
        if not re.match(r"\A[a-z0-9.-]+\Z", host) or any(p in (".", "..") or "\\" in p for p in parts): return self.error(404, "not found")
        full = os.path.join(data.root, "files", host, *parts)
        if os.path.isdir(full): full = os.path.join(full, "index.html")
        if not os.path.isfile(full): return self.error(404, "not found")
        with open(full, "rb") as f: content = f.read()
        kind = {".json": "application/json; charset=utf-8", ".zip": "application/zip",
                ".html": "text/html; charset=utf-8"}.get(os.path.splitext(full)[1], "application/octet-stream")
        size, wanted = len(content), re.match(r"\Abytes=(\d+)-(\d*)\Z", self.headers.get("Range", ""))
        if not wanted: return self.send(200, content, kind, [("Accept-Ranges", "bytes")])
        start, end = int(wanted.group(1)), min(int(wanted.group(2) or size - 1), size - 1)
        if start >= size or start > end:
            return self.send(416, b"", kind, [("Content-Range", "bytes */%d" % size)])
        self.send(206, content[start:end + 1], kind, [("Content-Range", "bytes %d-%d/%d" % (start, end, size))])


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    options = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    options.add_argument("--data", default=os.path.join(here, "data"), help="data folder (default: data/ beside this file)")
    options.add_argument("--port", type=int, default=443)
    args = options.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(here, "tls", "server.pem"), os.path.join(here, "tls", "server.key"))
    ThreadingHTTPServer.request_queue_size = 32
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.data = Data(os.path.abspath(args.data))
    # The handshake runs in the request's thread, so one slow client never holds up accept().
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()


if __name__ == "__main__":
    main()
