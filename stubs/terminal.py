#!/usr/bin/env python3
"""Stand-in for the Android COMBI monitor: the terminal app on a weighing / metal detecting line
that reports to the manager PC's receiver (NetSync). Run it in the terminal namespace:
    ip netns exec "$LAN-term" python3 stubs/terminal.py [--unit 03] [--code 20] [--ver 2.0.0]
Every second it
  - posts its status JSON to http://<host>:<port>/combi/status?unit=NN (connected, run, appCode,
    appVer, mgrUpd 1, total, product, weight and metal blocks, upd while an update runs);
  - uploads its events files (events/yyyy-MM-dd.csv: "HH:MM:SS;type;value;no;name;[D;]") and
    its metal logs (log/yyMMdd_NN000000.CSV, CP949, "A|B|C;date;no;name;..;..;time;...") through
    /combi/sizes and /combi/put, resuming from the sizes the receiver reports;
  - follows an "update=<nonce>;<code>;<name>;<size>;<sha256>" line of the reply: fetches the APK
    in /combi/apk chunks, checks size and SHA-256, reports upd "<nonce>|downloading:NN", then
    "<nonce>|installing", then runs the new appCode / appVer (or "<nonce>|failed:verify").
Its files live in --dir; an empty folder gets today's production (two products) written first.
With --run it reports running and judges one more piece each second.
Options also by env: NM_TERM_HOST (default $NET.1, NET default 10.77.0), NM_TERM_PORT (18090),
NM_TERM_UNIT, NM_TERM_CODE, NM_TERM_VER, NM_TERM_DIR, NM_TERM_RUN=1. Plain python3 stdlib only.
"""
import argparse, datetime, hashlib, json, os, random, re, threading, time, urllib.error, urllib.request

E = os.environ
ap = argparse.ArgumentParser()
ap.add_argument("--host", default=E.get("NM_TERM_HOST") or E.get("NET", "10.77.0") + ".1")
ap.add_argument("--port", type=int, default=int(E.get("NM_TERM_PORT", "18090")))
ap.add_argument("--unit", default=E.get("NM_TERM_UNIT", "03"))
ap.add_argument("--code", type=int, default=int(E.get("NM_TERM_CODE", "20")))
ap.add_argument("--ver", default=E.get("NM_TERM_VER", "2.0.0"))
ap.add_argument("--dir", default=E.get("NM_TERM_DIR", ""))
ap.add_argument("--run", action="store_true", default=E.get("NM_TERM_RUN", "") == "1")
a = ap.parse_args()
BASE = "http://%s:%d" % (a.host, a.port)
DIR = a.dir or "/tmp/terminal-" + a.unit
EV, LOG = os.path.join(DIR, "events"), os.path.join(DIR, "log")
# product no -> (name, nominal, under, over) in thousandths of a gram
PRODUCTS = {1: ("사과 500g", 500000, 495000, 510000), 2: ("배 1kg", 1000000, 990000, 1020000)}
SENS = 60  # metal sensitivity, mV
rnd = random.Random(a.unit)
st = {"code": a.code, "ver": a.ver, "upd": "", "nonce": "", "busy": False, "prod": 1}


def judge(no):
    """One piece: (type, value) -- 0 good, 3 under, 4 over, 5 other, 14 metal (value in mV)."""
    _, nom, lo, hi = PRODUCTS[no]
    if rnd.random() < 0.03:
        return 14, rnd.randint(SENS, 3 * SENS)
    if rnd.random() < 0.02:
        return 5, 0
    w = int(rnd.gauss(nom + (hi - lo) * 0.1, (hi - lo) / 4))
    return (3 if w < lo else 4 if w > hi else 0), w


def metal_log(day):
    return os.path.join(LOG, day.strftime("%y%m%d") + "_" + a.unit + "000000.CSV")


def record(t, no, typ, val):
    """Appends one judgement to the day's events file, and a C line to the metal log for metal."""
    name = PRODUCTS[no][0]
    with open(os.path.join(EV, t.strftime("%Y-%m-%d") + ".csv"), "a", encoding="utf-8", newline="") as f:
        f.write("%s;%d;%d;%d;%s;\n" % (t.strftime("%H:%M:%S"), typ, val, no, name))
    if typ == 14:
        with open(metal_log(t), "a", encoding="cp949", newline="") as f:
            f.write("C;%s;%02d;%s;00.0;00.0;%s;;;;;;;\r\n" % (t.strftime("%Y-%m-%d"), no, name, t.strftime("%H:%M:%S")))


def seed():
    """Today's production so far: product 1 in the first half of the day, product 2 after."""
    now = datetime.datetime.now().replace(microsecond=0)
    start = now.replace(hour=0, minute=0, second=0)
    n = 120
    step = max(1, int((now - start).total_seconds()) // n)
    for i in range(n):
        no = 1 if i < n // 2 else 2
        record(start + datetime.timedelta(seconds=i * step), no, *judge(no))
    st["prod"] = 2
    for no, half in ((1, 0), (2, 1)):  # A line: the end of a run -- no, name, length, passed, detected
        with open(os.path.join(EV, now.strftime("%Y-%m-%d") + ".csv"), encoding="utf-8") as f:
            rows = [l.split(";") for l in f if l.split(";")[3] == str(no)]
        secs = (n // 2) * step
        with open(metal_log(now), "a", encoding="cp949", newline="") as f:
            f.write("A;%s;%02d;%s;00.0;00.0;%02d:%02d:%02d;%05d;%05d;\r\n" % (
                now.strftime("%Y-%m-%d"), no, PRODUCTS[no][0], secs // 3600, secs // 60 % 60, secs % 60,
                len(rows), sum(1 for r in rows if r[1] == "14")))


def http(path, body=None, timeout=10):
    req = urllib.request.Request(BASE + path, data=body, method="GET" if body is None else "POST")
    try:
        with urllib.request.urlopen(req, timeout=timeout) as r:
            return r.status, r.read()
    except urllib.error.HTTPError as e:
        return e.code, e.read()


def push(kind, name, data, have):
    """Sends data from the receiver's size on; 409 tells the real size, a larger one restarts at 0."""
    off = have if have <= len(data) else 0
    for _ in range(100):
        if off >= len(data):
            return
        code, text = http("/combi/put?unit=%s&kind=%s&name=%s&offset=%d" % (a.unit, kind, name, off),
                          data[off:off + (256 << 10)])
        m = re.search(r"size=(\d+)", text.decode("utf-8", "replace"))
        if code not in (200, 409) or not m:
            print("put %s/%s: %d %s" % (kind, name, code, text[:80]), flush=True)
            return
        off = int(m.group(1))
        if off > len(data):
            off = 0
    print("put %s/%s: gave up" % (kind, name), flush=True)


def upload():
    code, text = http("/combi/sizes?unit=" + a.unit)
    if code != 200:
        return
    sizes = dict(l.rsplit("=", 1) for l in text.decode("utf-8").split("\n") if "=" in l)
    for kind, folder, rx in (("events", EV, r"^\d{4}-\d{2}-\d{2}\.csv$"),
                             ("log", LOG, r"^\d{6}_" + a.unit + r"\d{6}\.csv$")):
        for name in sorted(os.listdir(folder)):
            if not re.match(rx, name, re.I):
                continue
            with open(os.path.join(folder, name), "rb") as f:
                data = f.read()
            key = kind + "/" + (name.upper() if kind == "log" else name)
            have = int(sizes.get(key, "0"))
            if have != len(data):
                push(kind, name, data, have)


def status():
    """Counts of today's events file; current weight and product from its last judgement."""
    good = under = over = ng = total = minute = 0
    cur = sig = None
    now = datetime.datetime.now()
    path = os.path.join(EV, now.strftime("%Y-%m-%d") + ".csv")
    for line in open(path, encoding="utf-8") if os.path.exists(path) else []:
        f = line.split(";")
        if len(f) < 5:
            continue
        typ, val = int(f[1]), int(f[2])
        st["prod"] = int(f[3]) if int(f[3]) in PRODUCTS else st["prod"]
        if typ == 14:
            ng += 1
            sig = val
            continue
        total += 1
        good += typ <= 2
        under += typ == 3
        over += typ == 4
        if typ <= 4:
            cur = val
        if f[0] >= (now - datetime.timedelta(minutes=1)).strftime("%H:%M:%S"):
            minute += 1
    name, nom, lo, hi = PRODUCTS[st["prod"]]
    s = {"unit": a.unit, "connected": True, "run": a.run, "appCode": st["code"], "appVer": st["ver"],
         "mgrUpd": 1, "total": total, "product": {"no": st["prod"], "name": name},
         "weight": {"current": cur if cur is not None else nom, "nominal": nom, "under": lo, "over": hi,
                    "good": good, "underCount": under, "overCount": over, "perMinute": minute},
         "metal": {"signal": sig or 0, "sensitivity": SENS, "good": total, "ng": ng}}
    if st["upd"]:
        s["upd"] = st["upd"]
    return json.dumps(s, ensure_ascii=False, separators=(",", ":")).encode("utf-8")


def update(nonce, code, name, size, sha):
    """The app's own updater: download, verify, install (the app restarts on the new version)."""
    try:
        if a.run:
            st["upd"] = nonce + "|failed:running"
            return
        buf = bytearray()
        while len(buf) < size:
            n = min(64 << 10, size - len(buf))
            c, data = http("/combi/apk?unit=%s&n=%s&offset=%d&len=%d" % (a.unit, nonce, len(buf), n))
            if c != 200 or len(data) != n:
                st["upd"] = nonce + "|failed:download"
                return
            buf += data
            st["upd"] = "%s|downloading:%d" % (nonce, len(buf) * 100 // size)
            time.sleep(0.2)
        if hashlib.sha256(buf).hexdigest() != sha.lower():
            st["upd"] = nonce + "|failed:verify"
            return
        st["upd"] = nonce + "|installing"
        with open(os.path.join(DIR, "app.apk"), "wb") as f:
            f.write(buf)
        time.sleep(2)
        st["code"], st["ver"], st["upd"] = code, name, ""
        print("installed %s (%d)" % (name, code), flush=True)
    except Exception as e:
        st["upd"] = nonce + "|failed:download"
        print("update:", e, flush=True)
    finally:
        st["busy"] = False


def main():
    os.makedirs(EV, exist_ok=True)
    os.makedirs(LOG, exist_ok=True)
    if not os.listdir(EV):
        seed()
    print("terminal %s -> %s (app %s, %d), files in %s" % (a.unit, BASE, st["ver"], st["code"], DIR), flush=True)
    while True:
        t0 = time.time()
        try:
            if a.run:
                record(datetime.datetime.now().replace(microsecond=0), st["prod"], *judge(st["prod"]))
            upload()
            code, text = http("/combi/status?unit=" + a.unit, status())
            m = re.search(r"^update=([^;\n]+);(\d+);([^;\n]*);(\d+);([0-9a-fA-F]{64})$", text.decode("utf-8"), re.M)
            if m and m.group(1) != st["nonce"]:
                st["nonce"], st["busy"] = m.group(1), True
                print("update to %s (%s)" % (m.group(3), m.group(2)), flush=True)
                threading.Thread(target=update, daemon=True, args=(
                    m.group(1), int(m.group(2)), m.group(3), int(m.group(4)), m.group(5))).start()
            elif not m and not st["busy"]:
                st["upd"] = ""  # the receiver has ended the job (done, failed or replaced)
        except Exception as e:  # receiver away, or a line it could not read: go on next second
            print("terminal:", e, flush=True)
        time.sleep(max(0.05, 1 - (time.time() - t0)))


if __name__ == "__main__":
    main()
