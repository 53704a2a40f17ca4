#!/usr/bin/env python3
# Stand-in for the HMI's UDP side (WCMD on the Raspberry Pi): answers the manager's 13-byte
# finder query on port 10026 with a status frame (the layout HmiUpdate.Finder and HmiMonitor
# read), and announces itself on 239.168.0.21:31072 every 2 s. Everything in the frame is read
# from the stand-in's own files under /home/pi at the moment of the answer:
#   WCMD.conf: DeviceNumber, MachineMode (0 both, 1 metal, 2 weight), Deoxidizer, Model
#   newest history day: counters per event, last weight, current product (last PH line)
#   product settings: Nominal, Under, Over, Sensitivity;  DSP connection: DspVersion
#   comm = a WCMD process is alive;  run = the file apps/WCMD/run exists (the line is running)
import glob, os, re, socket, struct, threading, time

HOME = os.environ.get("HMI_HOME", "/home/pi")
APP = HOME + "/apps/WCMD"


def kv(text, sep):
    d = {}
    for part in text.split(sep):
        if ":" in part:
            k, v = part.split(":", 1)
            d[k.strip()] = v.strip()
    return d


def read(path):
    try:
        with open(path, encoding="utf-8") as f:
            return f.read().replace("\r", "")
    except OSError:
        return ""


def num(v):
    try:
        return int(float(v))
    except (TypeError, ValueError):
        return 0


def conf():
    return dict(re.findall(r"(?m)^(\w+)=(.*?)\s*$", read(HOME + "/.config/ralrovan/WCMD.conf")))


def wcmd_alive():
    for c in glob.glob("/proc/[0-9]*/comm"):
        if read(c).strip() == "WCMD":
            return True
    return False


def status():
    c = conf()
    unit = num(c.get("DeviceNumber", 1))
    days = sorted(glob.glob(APP + "/database/history/*-EH.txt"))
    count = {}
    weight = signal = 0
    seq = ""
    if days:
        for line in read(days[-1]).split("\n"):
            e = kv(line, ",")
            ev = e.get("EVENT", "")
            count[ev] = count.get(ev, 0) + 1
            if ev in ("N", "UW", "OW", "U", "O"):
                weight = num(e.get("VALUE"))
            if ev == "M CHECK":
                signal = num(e.get("VALUE"))
            seq = e.get("PD_SEQ", seq)
        ph = [l for l in read(days[-1][:-6] + "PH.txt").split("\n") if l.strip()]
    else:
        ph = []
    prod = kv(ph[-1], ",") if ph else {}
    for f in glob.glob(APP + "/database/product/product_setting/*.txt"):
        p = kv(read(f), "\n")
        if p.get("Seq") == prod.get("Seq", seq):
            prod = dict(p, **prod)
    dsp = "0.0.0"
    for f in glob.glob(APP + "/database/dspconnection/connection/*.txt"):
        dsp = kv(read(f), "\n").get("DspVersion", dsp)
    d = bytearray(178)
    struct.pack_into("<ii", d, 1, unit, 8)
    d[9:11] = b"VN"
    d[13] = os.path.exists(APP + "/run")
    d[14] = wcmd_alive()
    d[15] = 0
    struct.pack_into("<H", d, 16, num(prod.get("No")))
    d[18:68] = prod.get("Name", "").encode("utf-8")[:49].ljust(50, b"\0")
    struct.pack_into("<H", d, 68, signal)
    struct.pack_into("<ii", d, 72, weight, num(prod.get("Sensitivity")))
    struct.pack_into("<i", d, 84, num(prod.get("Under")))
    struct.pack_into("<i", d, 92, num(prod.get("Nominal")))
    struct.pack_into("<i", d, 100, num(prod.get("Over")))
    # metal NG, then the weight classes under, under-warning, normal, over-warning, over, other
    struct.pack_into("<7i", d, 104, *[count.get(k, 0) for k in ("M F", "U", "UW", "N", "OW", "O", "ETC")])
    struct.pack_into("<ii", d, 144, count.get("M P", 0), num(c.get("MachineMode", 0)))
    parts = [num(x) for x in (dsp.split(".") + ["0", "0"])[:3]]
    struct.pack_into("<4H", d, 152, 2, *parts)
    d[160:176] = c.get("Model", "").encode("ascii", "ignore")[:16].ljust(16, b"\0")
    struct.pack_into("<H", d, 176, 1 if c.get("Deoxidizer") == "1" else 0)
    return bytes(d)


def announce():
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_TTL, 1)
    while True:
        f = bytearray(13)
        struct.pack_into("<ii", f, 1, num(conf().get("DeviceNumber", 1)), 1)
        f[9:11] = b"VN"
        try:
            s.sendto(bytes(f), ("239.168.0.21", 31072))
        except OSError:
            pass
        time.sleep(2)


threading.Thread(target=announce, daemon=True).start()
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("0.0.0.0", 10026))
while True:
    data, addr = sock.recvfrom(2048)
    if len(data) >= 13 and struct.unpack_from("<i", data, 5)[0] == 8:
        sock.sendto(status(), addr)
