#!/usr/bin/env python3
"""STAND-IN for the servers that ChatFlow talks to and that can't be had: Facebook's 2010 chat and REST
endpoints (login.facebook.com over TLS, www, the chat channels, api, upload, the picture host), the file host
file.uploads.example, the product site product.example and the error-report site reports.example.

It listens on loopback as the HTTP proxy that the library's requests go through (http_proxy): absolute-form
requests for http, CONNECT for https://login.facebook.com, answered with TLS under a certificate of its own CA
(stubs/state/ca.crt; `cert-sync --user stubs/state/ca.crt` makes Mono trust it). Its state (accounts, friends,
fan pages, the product version) starts from accounts.json beside it and lives in memory.

    python3 stubs/server.py [--port 8642]
"""
import argparse, hashlib, json, os, re, secrets, ssl, struct, subprocess, threading, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote, urlencode
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "state")
API_NS = "http://api.facebook.com/1.0/"
ONLINE_SECONDS = 15      # a user who has not polled for this long is offline
POLL_SECONDS = 3         # how long a channel long-poll is held open


class World:
    """Everything the servers know, behind one lock."""

    def __init__(self, data):
        self.lock = threading.Condition()
        self.users = {u["id"]: dict(u, visible=True, status="", picture=None, picture_version=1) for u in data["users"]}
        self.pages = {p["id"]: dict(p, fans=set()) for p in data["pages"]}
        self.version = data["product"]["version"]
        self.sessions = {}       # xs cookie -> session
        self.events = {uid: [] for uid in self.users}
        self.history = []        # chat messages
        self.posts = []          # wall posts and status updates
        self.notifications = {uid: [] for uid in self.users}
        self.files = {}
        self.reports = []
        self.ids = 1000
        for page in self.pages.values():
            for text in page["posts"]:
                self.add_post(page["id"], page["id"], text)

    def next_id(self):
        self.ids += 1
        return self.ids

    def name(self, uid):
        return (self.users.get(uid) or self.pages.get(uid) or {}).get("name", "")

    def add_post(self, actor, target, text):
        post = {"id": self.next_id(), "actor": actor, "target": target, "message": text, "time": int(time.time())}
        self.posts.append(post)
        return post

    def push(self, uid, event):
        self.events[uid].append(event)
        self.lock.notify_all()

    def online(self, uid):
        """'online', 'idle' or None, from the sessions that poll."""
        now = time.time()
        live = [s for s in self.sessions.values() if s["uid"] == uid and s["key"] and now - s["active"] < ONLINE_SECONDS]
        if not live or not self.users[uid]["visible"]:
            return None
        return "online" if any(not s["idle"] for s in live) else "idle"

    def notify(self, uid, actor, title, href):
        item = {"id": self.next_id(), "title": title, "href": href, "unread": True,
                "icon": "http://static.ak.fbcdn.net/rsrc.php/wall.gif"}
        self.notifications[uid].append(item)
        self.push(uid, {"type": "app_msg", "from": actor, "to": uid,
                        "response": {"payload": {"title": title, "icon": item["icon"]}}})


def picture_png(uid):
    """A small PNG in a colour of the user's own, used until the user uploads a picture."""
    colour = bytes([(uid * 37) % 256, (uid * 91) % 256, (uid * 53) % 256])
    raw = b"".join(b"\x00" + colour * 16 for _ in range(16))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 16, 16, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def multipart(body, content_type):
    """Fields of a multipart/form-data body: name -> (filename, bytes)."""
    boundary = re.search(r"boundary=([^;]+)", content_type).group(1).encode()
    fields = {}
    for part in body.split(b"--" + boundary)[1:-1]:
        head, _, value = part.removeprefix(b"\r\n").removesuffix(b"\r\n").partition(b"\r\n\r\n")
        name = re.search(rb'name="([^"]*)"', head).group(1).decode()
        filename = re.search(rb'filename="([^"]*)"', head)
        fields[name] = (filename.group(1).decode() if filename else None, value)
    return fields


def jsonp(obj):
    return "for (;;);" + json.dumps(obj)


def fb_error(code, summary):
    return jsonp({"error": code, "errorSummary": summary, "errorDescription": summary, "payload": None})


def xml(method, inner):
    return '<?xml version="1.0" encoding="UTF-8"?><%s_response xmlns="%s">%s</%s_response>' % (
        method.replace(".", "_"), API_NS, inner, method.replace(".", "_"))


def api_error(code, message):
    return '<?xml version="1.0" encoding="UTF-8"?><error_response xmlns="%s"><error_code>%d</error_code><error_msg>%s</error_msg></error_response>' % (API_NS, code, escape(message))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_host = None

    def log_message(self, fmt, *args):
        pass

    # ---- plumbing -------------------------------------------------------------------------------------
    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if host != "login.facebook.com":
            self.send_error(403)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(STATE, "server.crt"), os.path.join(STATE, "server.key"))
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb", self.rbufsize)
        self.wfile = self.connection.makefile("wb", 0)
        self.tls_host = host
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        if self.tls_host:
            host, url = self.tls_host, urlsplit("https://" + self.tls_host + self.path)
        else:
            url = urlsplit(self.path)
            host = url.hostname or ""
        length = int(self.headers.get("Content-Length") or 0)
        self.body = self.rfile.read(length) if length else b""
        self.query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        self.form = {}
        if "urlencoded" in (self.headers.get("Content-Type") or ""):
            self.form = {k: v[0] for k, v in parse_qs(self.body.decode("utf-8"), keep_blank_values=True).items()}
        self.cookies = dict(c.strip().split("=", 1) for c in (self.headers.get("Cookie") or "").split(";") if "=" in c)
        path = url.path
        with WORLD.lock:
            if host.endswith(".facebook.com") and re.match(r"^/x/\d+/(true|false)/p_\d+=-?\d+$", path):
                return self.channel(path)
            handler = ROUTES.get((host, path))
            if handler is None and host == "file.uploads.example" and method == "GET":
                handler = download_file
            if handler is None and host == "profile.ak.fbcdn.net":
                handler = Handler.picture
            if handler is None:
                return self.reply(404, "not found")
            handler(self)

    def reply(self, status=200, text="", content_type="text/html; charset=utf-8", headers=(), data=None):
        data = data if data is not None else text.encode("utf-8")
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def session(self, check_form_id=True):
        """The session that the cookies (and post_form_id) name, or None."""
        s = WORLD.sessions.get(self.cookies.get("xs", ""))
        if not s or str(s["uid"]) != self.cookies.get("c_user"):
            return None
        form_id = self.form.get("post_form_id", self.query.get("post_form_id"))
        if check_form_id and form_id != s["pfid"]:
            return None
        return s

    # ---- login.facebook.com ---------------------------------------------------------------------------
    def login(self):
        user = next((u for u in WORLD.users.values() if u["email"] == self.form.get("email")), None)
        if not user or user["password"] != self.form.get("pass"):
            return self.reply(200, "<html><body><div id='error'>Incorrect email or password. Please re-enter your password.</div></body></html>")
        xs = secrets.token_hex(16)
        WORLD.sessions[xs] = {"uid": user["id"], "pfid": secrets.token_hex(8), "key": None, "secret": None,
                              "active": time.time(), "idle": False}
        cookie = "; expires=Thu, 01-Jan-2037 00:00:01 GMT; path=/; domain=.facebook.com"
        self.reply(302, "", headers=[("Set-Cookie", "c_user=%d%s" % (user["id"], cookie)), ("Set-Cookie", "xs=%s%s" % (xs, cookie)),
                                     ("Set-Cookie", "test_cookie=deleted; expires=Thu, 01-Jan-1970 00:00:01 GMT; path=/"),
                                     ("Location", "http://www.facebook.com/connect/prompt_permissions.php?api_key=%s&next=%s"
                                      % (self.form.get("api_key", ""), quote("http://www.facebook.com/connect/login_success.html", safe="")))])

    # ---- www.facebook.com -----------------------------------------------------------------------------
    def permissions(self):
        s = self.session(check_form_id=self.command == "POST")
        if not s:
            return self.reply(200, "<html><body>Please log in.</body></html>")
        user = WORLD.users[s["uid"]]
        if self.command == "GET":
            if user.get("unverified"):
                return self.reply(200, '<html><body>Confirm your email address first: <a href="http://www.facebook.com/confirmemail.php">confirm</a></body></html>')
            buttons = "".join('<input type="button" onclick="UIPermissions.onAllowPermission(%s)" />' % p
                              for p in ("read_stream", "publish_stream", "offline_access"))
            return self.reply(200, '<html><body><form><input type="hidden" name="post_form_id" value="%s" autocomplete="off" />%s</form></body></html>' % (s["pfid"], buttons))
        granted = json.loads(self.form.get("perms_granted") or "{}")
        if set(self.form.get("ext_perm", "").split(",")) != {"read_stream", "publish_stream", "offline_access"} or \
                any(v != [str(s["uid"])] for v in granted.values()):
            return self.reply(302, "", headers=[("Location", "http://www.facebook.com/login_failed.php")])
        s["key"], s["secret"], s["active"] = "2.%s-%d" % (secrets.token_hex(8), s["uid"]), secrets.token_hex(16), time.time()
        session = json.dumps({"session_key": s["key"], "uid": s["uid"], "expires": 0, "secret": s["secret"]})
        self.reply(302, "", headers=[("Location", "http://www.facebook.com/connect/login_success.html?session=" + quote(session, safe=""))])

    def logout(self):
        s = self.session()
        if s:
            WORLD.sessions = {k: v for k, v in WORLD.sessions.items() if v is not s}
        self.reply(302, "", headers=[("Location", "http://www.facebook.com/")])

    def reconnect(self):
        s = self.session()
        if not s:
            return self.reply(200, fb_error(1357001, "Not Logged In"), "application/x-javascript")
        s["active"] = time.time()
        self.reply(200, jsonp({"payload": {"host": "channel01", "port": 80, "seq": len(WORLD.events[s["uid"]])}}), "application/x-javascript")

    def channel(self, path):
        idle, uid, seq = re.match(r"^/x/\d+/(true|false)/p_(\d+)=(-?\d+)$", path).groups()
        s = self.session(check_form_id=False)
        if not s or s["uid"] != int(uid):
            return self.reply(200, jsonp({"t": "refresh"}), "application/x-javascript")
        s["active"], s["idle"] = time.time(), idle == "true"
        seq, events = max(int(seq), 0), WORLD.events[s["uid"]]
        deadline = time.time() + POLL_SECONDS
        while len(events) <= seq and time.time() < deadline and any(v is s for v in WORLD.sessions.values()):
            WORLD.lock.wait(deadline - time.time())
        s["active"] = time.time()
        if len(events) > seq:
            return self.reply(200, jsonp({"t": "msg", "ms": events[seq:]}), "application/x-javascript")
        self.reply(200, jsonp({"t": "continue", "seq": len(events)}), "application/x-javascript")

    def buddy_list(self):
        s = self.session()
        if not s:
            return self.reply(200, fb_error(1357001, "Not Logged In"), "application/x-javascript")
        available, infos = {}, {}
        for fid in WORLD.users[s["uid"]]["friends"]:
            state, friend = WORLD.online(fid), WORLD.users[fid]
            if state:
                available[str(fid)] = {"i": state == "idle"}
                infos[str(fid)] = {"name": friend["name"], "firstName": friend["first_name"], "status": friend["status"],
                                   "thumbSrc": picture_url(fid, "q")}
        self.reply(200, jsonp({"payload": {"buddy_list": {"nowAvailableList": available, "userInfos": infos}}}), "application/x-javascript")

    def send(self):
        s = self.session()
        to = int(self.form.get("to") or 0)
        if not s or not WORLD.online(s["uid"]):
            return self.reply(200, fb_error(1356002, "You are not online"), "application/x-javascript")
        if to not in WORLD.users[s["uid"]]["friends"] or not WORLD.online(to):
            return self.reply(200, fb_error(1356003, "The user is offline"), "application/x-javascript")
        text = self.form.get("msg_text", "")
        message = {"from": s["uid"], "to": to, "text": text, "time": int(time.time() * 1000), "msgID": self.form.get("msg_id")}
        WORLD.history.append(message)
        event = {"type": "msg", "from": s["uid"], "to": to, "msg": {"text": text, "time": message["time"], "msgID": message["msgID"]}}
        WORLD.push(to, event)
        WORLD.push(s["uid"], event)
        self.reply(200, jsonp({"error": 0, "payload": None}), "application/x-javascript")

    def typing(self):
        s = self.session()
        if not s:
            return self.reply(200, fb_error(1356002, "You are not online"), "application/x-javascript")
        to = int(self.form.get("to") or 0)
        if to != s["uid"] and to in WORLD.users[s["uid"]]["friends"]:
            WORLD.push(to, {"type": "typ", "from": s["uid"], "to": to, "st": int(self.form.get("typ") or 0)})
        self.reply(200, jsonp({"error": 0, "payload": None}), "application/x-javascript")

    def settings(self):
        s = self.session()
        if not s:
            return self.reply(200, fb_error(1357001, "Not Logged In"), "application/x-javascript")
        if "visibility" in self.form:
            WORLD.users[s["uid"]]["visible"] = self.form["visibility"] == "true"
        if "clear_history_id" in self.form:
            pair = {s["uid"], int(self.form["clear_history_id"])}
            WORLD.history = [m for m in WORLD.history if {m["from"], m["to"]} != pair]
        self.reply(200, jsonp({"error": 0, "payload": None}), "application/x-javascript")

    def history(self):
        s = self.session(check_form_id=False)
        if not s:
            return self.reply(200, fb_error(1357001, "Not Logged In"), "application/x-javascript")
        pair = {s["uid"], int(self.query.get("id") or 0)}
        items = [{"type": "msg", "from": m["from"], "to": m["to"], "time": m["time"], "msg": {"text": m["text"]}}
                 for m in WORLD.history if {m["from"], m["to"]} == pair]
        self.reply(200, jsonp({"payload": {"history": items}}), "application/x-javascript")

    def fan(self):
        s = self.session()
        page = WORLD.pages.get(int(self.form.get("fbpage_id") or 0))
        if not s or not page:
            return self.reply(200, fb_error(1357031, "This page is not available"), "application/x-javascript")
        if self.form.get("add") == "1":
            page["fans"].add(s["uid"])
        self.reply(200, jsonp({"payload": {"fan": s["uid"] in page["fans"]}}), "application/x-javascript")

    # ---- upload.facebook.com and the picture host -----------------------------------------------------
    def picture_upload(self):
        fields = multipart(self.body, self.headers.get("Content-Type", ""))
        s = WORLD.sessions.get(self.cookies.get("xs", ""))
        back = "http://www.facebook.com" + fields.get("return", (None, b""))[1].decode()
        ok = s and fields.get("post_form_id", (None, b""))[1].decode() == s["pfid"] and fields.get("id", (None, b""))[1].decode() == str(s["uid"])
        picture = fields.get("pic", (None, b""))[1]
        if not ok or not picture.startswith((b"\xff\xd8", b"\x89PNG", b"GIF87a", b"GIF89a", b"BM")):
            return self.reply(302, "", headers=[("Location", back + "&error=1")])
        user = WORLD.users[s["uid"]]
        user["picture"], user["picture_version"] = picture, user["picture_version"] + 1
        self.reply(302, "", headers=[("Location", back + "&success=1")])

    def picture(self):
        match = re.match(r"^/pics/(\d+)_[qs]\.jpg$", urlsplit(self.path).path)
        user = WORLD.users.get(int(match.group(1))) if match else None
        if not user:
            return self.reply(404, "not found")
        self.reply(200, content_type="image/jpeg", data=user["picture"] or picture_png(user["id"]))

    # ---- api.facebook.com -----------------------------------------------------------------------------
    def rest(self):
        params = dict(self.form)
        sig = params.pop("sig", "")
        s = next((v for v in WORLD.sessions.values() if v["key"] and v["key"] == params.get("session_key")), None)
        if not s:
            return self.reply(200, api_error(102, "Session key invalid or no longer valid"), "text/xml")
        expected = hashlib.md5(("".join("%s=%s" % (k, params[k]) for k in sorted(params)) + s["secret"]).encode("utf-8")).hexdigest()
        if sig != expected:
            return self.reply(200, api_error(104, "Incorrect signature"), "text/xml")
        method = params.get("method", "")
        handler = REST.get(method)
        if not handler:
            return self.reply(200, api_error(3, "Unknown method"), "text/xml")
        self.reply(200, handler(s["uid"], params), "text/xml")


def picture_url(uid, kind):
    return "http://profile.ak.fbcdn.net/pics/%d_%s.jpg?v=%d" % (uid, kind, WORLD.users[uid]["picture_version"])


def users_get_info(uid, params):
    users = []
    for other in (int(x) for x in params.get("uids", "").split(",") if x):
        u = WORLD.users.get(other)
        if u and (other == uid or other in WORLD.users[uid]["friends"]):
            users.append("<user><uid>%d</uid><name>%s</name><first_name>%s</first_name><pic_square>%s</pic_square><pic_small>%s</pic_small><status><message>%s</message></status></user>"
                         % (other, escape(u["name"]), escape(u["first_name"]), escape(picture_url(other, "q")), escape(picture_url(other, "s")), escape(u["status"])))
    return xml("users.getInfo", "".join(users))


def stream_publish(uid, params):
    target = int(params.get("target_id") or uid)
    if target != uid and target not in WORLD.users[uid]["friends"]:
        return api_error(210, "User not visible")
    text = params.get("message", "")
    try:
        links = [(link["text"], link["href"]) for link in json.loads(params.get("action_links") or "[]")]
    except (ValueError, TypeError, KeyError):
        return api_error(100, "Invalid parameter: action_links")
    post = WORLD.add_post(uid, target, text)
    post["links"] = links
    if target == uid:
        WORLD.users[uid]["status"] = text
    else:
        WORLD.notify(target, uid, '<a href="http://www.facebook.com/profile.php?id=%d">%s</a> wrote on your wall.' % (uid, escape(WORLD.name(uid))),
                     "http://www.facebook.com/profile.php?id=%d" % target)
    return xml("stream.publish", "%d_%d" % (target, post["id"]))


def action_links(post):
    if not post.get("links"):
        return ""
    return '<action_links list="true">%s</action_links>' % "".join(
        "<action_link><text>%s</text><href>%s</href></action_link>" % (escape(text), escape(href)) for text, href in post["links"])


def stream_get(uid, params):
    sources = [int(x) for x in params.get("source_ids", "").split(",") if x]
    if sources:
        posts = [p for p in WORLD.posts if p["target"] in sources]
    else:
        seen = {uid, *WORLD.users[uid]["friends"], *(pid for pid, p in WORLD.pages.items() if uid in p["fans"])}
        posts = [p for p in WORLD.posts if p["target"] in seen or p["actor"] in seen]
    posts = sorted(posts, key=lambda p: -p["id"])[:30]
    items = "".join("<stream_post><post_id>%d_%d</post_id><source_id>%d</source_id><actor_id>%d</actor_id>%s<message>%s</message>"
                    "<likes><count>0</count></likes><comments><count>0</count></comments><permalink>http://www.facebook.com/profile.php?id=%d&amp;story=%d</permalink>%s</stream_post>"
                    % (p["target"], p["id"], p["target"], p["actor"], "<target_id>%d</target_id>" % p["target"] if p["actor"] != p["target"] else "",
                       escape(p["message"]), p["target"], p["id"], action_links(p)) for p in posts)
    people = {p["actor"] for p in posts} | {p["target"] for p in posts}
    profiles = "".join("<profile><id>%d</id><url>http://www.facebook.com/profile.php?id=%d</url><name>%s</name><pic_square>%s</pic_square><type>%s</type></profile>"
                       % (pid, pid, escape(WORLD.name(pid)), escape(picture_url(pid, "q")) if pid in WORLD.users else "", "user" if pid in WORLD.users else "page")
                       for pid in sorted(people))
    return xml("stream.get", '<posts list="true">%s</posts><profiles list="true">%s</profiles>' % (items, profiles))


def notifications_get_list(uid, params):
    items = [n for n in WORLD.notifications[uid] if n["unread"] or params.get("include_read") == "true"]
    return xml("Notifications.getList", '<notifications list="true">%s</notifications>' % "".join(
        "<notification><notification_id>%d</notification_id><title_text>%s</title_text><is_unread>%d</is_unread><href>%s</href><app_icon_url>%s</app_icon_url></notification>"
        % (n["id"], escape(n["title"]), n["unread"], escape(n["href"]), escape(n["icon"])) for n in reversed(items)))


def notifications_mark_read(uid, params):
    ids = {int(x) for x in params.get("notification_ids", "").split(",") if x}
    for n in WORLD.notifications[uid]:
        if n["id"] in ids:
            n["unread"] = False
    WORLD.push(uid, {"type": "notifications_read", "from": uid, "to": uid})
    return xml("Notifications.markRead", "1")


# ---- the program's own sites --------------------------------------------------------------------------
def upload_file(self):
    fields = multipart(self.body, self.headers.get("Content-Type", ""))
    name, data = fields.get("file", (None, b""))
    if not name or not data or len(data) > 1024 * 1024:
        return self.reply(400, "no file")
    key = secrets.token_hex(4) if self.query.get("password") == "1" else None
    fid = WORLD.next_id()
    WORLD.files[fid] = {"name": os.path.basename(name), "data": data, "key": key, "user": self.query.get("user", "")}
    url = "http://file.uploads.example/%d/%s" % (fid, quote(WORLD.files[fid]["name"]))
    self.reply(200, url + ("?key=" + key if key else ""), "text/plain")


def download_file(self):
    match = re.match(r"^/(\d+)/", urlsplit(self.path).path)
    f = WORLD.files.get(int(match.group(1))) if match else None
    if not f:
        return self.reply(404, "not found")
    if f["key"] and self.query.get("key") != f["key"]:
        return self.reply(403, "this file is protected")
    self.reply(200, content_type="application/octet-stream", data=f["data"],
               headers=[("Content-Disposition", "attachment; filename*=UTF-8''" + quote(f["name"]))])


def product_version(self):
    self.reply(200, "%s\nhttp://product.example/download" % WORLD.version, "text/plain")


def product_download(self):
    self.reply(200, "<html><body><h1>ChatFlow %s</h1><a href='/ChatFlowSetup.exe'>Download</a></body></html>" % WORLD.version)


def error_report(self):
    WORLD.reports.append(self.form.get("data", ""))
    self.reply(200, "OK", "text/plain")


ROUTES = {
    ("login.facebook.com", "/login.php"): Handler.login,
    ("www.facebook.com", "/connect/prompt_permissions.php"): Handler.permissions,
    ("www.facebook.com", "/logout.php"): Handler.logout,
    ("www.facebook.com", "/ajax/presence/reconnect.php"): Handler.reconnect,
    ("www.facebook.com", "/ajax/chat/buddy_list.php"): Handler.buddy_list,
    ("www.facebook.com", "/ajax/chat/send.php"): Handler.send,
    ("www.facebook.com", "/ajax/chat/typ.php"): Handler.typing,
    ("www.facebook.com", "/ajax/chat/settings.php"): Handler.settings,
    ("www.facebook.com", "/ajax/chat/history.php"): Handler.history,
    ("www.facebook.com", "/ajax/pages/fan_status.php"): Handler.fan,
    ("upload.facebook.com", "/pic_upload.php"): Handler.picture_upload,
    ("api.facebook.com", "/restserver.php"): Handler.rest,
    ("file.uploads.example", "/upload"): upload_file,
    ("product.example", "/version"): product_version,
    ("product.example", "/download"): product_download,
    ("reports.example", "/errorreport/"): error_report,
}
REST = {
    "users.getInfo": users_get_info,
    "stream.publish": stream_publish,
    "stream.get": stream_get,
    "Notifications.getList": notifications_get_list,
    "Notifications.markRead": notifications_mark_read,
}


def ensure_certificates():
    """The stand-in's CA and the certificate for login.facebook.com, made once with openssl."""
    os.makedirs(STATE, exist_ok=True)
    ca, key = os.path.join(STATE, "ca.crt"), os.path.join(STATE, "ca.key")
    if os.path.exists(os.path.join(STATE, "server.crt")):
        return
    run = lambda *args: subprocess.run(["openssl", *args], check=True, capture_output=True)
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", ca, "-days", "3650", "-subj", "/CN=ChatFlow stand-in CA " + secrets.token_hex(4))
    ext = os.path.join(STATE, "server.ext")
    with open(ext, "w") as f:
        f.write("subjectAltName=DNS:login.facebook.com\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
    run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", os.path.join(STATE, "server.key"), "-out", os.path.join(STATE, "server.csr"),
        "-subj", "/CN=login.facebook.com")
    run("x509", "-req", "-in", os.path.join(STATE, "server.csr"), "-CA", ca, "-CAkey", key, "-CAcreateserial",
        "-out", os.path.join(STATE, "server.crt"), "-days", "825", "-extfile", ext)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8642)
    args = parser.parse_args()
    ensure_certificates()
    with open(os.path.join(HERE, "accounts.json")) as f:
        WORLD = World(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("stand-in servers on http://127.0.0.1:%d (set http_proxy to it)" % args.port, flush=True)
    server.serve_forever()
