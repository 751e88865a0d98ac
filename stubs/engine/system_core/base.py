"""Stands in for the program's console command (media_cli.cmd): what every command shares.

The root (the folder holding media_cli.cmd), the program's number, the folders made on demand,
the run journal with its machine lines (@@{json}) and the soft stop, and ffprobe's facts of a file.
"""
import json
import os
import shutil
import subprocess
import sys
import time

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
CONFIG = os.path.join(ROOT, "config")
LUTS = os.path.join(ROOT, "LUTs")
ROUTE = os.path.join(CONFIG, "last_route.json")


def version():
    """The program's number from config/version.json."""
    try:
        with open(os.path.join(CONFIG, "version.json"), encoding="utf-8") as file:
            return str(json.load(file).get("version", ""))
    except (OSError, ValueError):
        return ""


def ensure(path):
    os.makedirs(path, exist_ok=True)
    return path


def read_json(path, fallback):
    try:
        with open(path, encoding="utf-8") as file:
            return json.load(file)
    except (OSError, ValueError):
        return fallback


def write_json(path, value):
    ensure(os.path.dirname(path))
    temp = path + ".tmp"
    with open(temp, "w", encoding="utf-8") as file:
        json.dump(value, file, ensure_ascii=False, indent=1)
    os.replace(temp, path)


def tool(name):
    """The full path of ffmpeg, ffprobe or mpv on PATH, or ""."""
    return shutil.which(name) or ""


def size_text(size):
    """Bytes as B, KiB, MiB, GiB with one decimal."""
    value = float(size)
    for unit in ("B", "KiB", "MiB", "GiB"):
        if value < 1024 or unit == "GiB":
            return f"{int(value)} B" if unit == "B" else f"{value:.1f} {unit}"
        value /= 1024


def clock(seconds):
    """Seconds as h:mm:ss or m:ss (the live line's ETA)."""
    seconds = int(max(0, seconds))
    hours, rest = divmod(seconds, 3600)
    return f"{hours}:{rest // 60:02}:{rest % 60:02}" if hours else f"{rest // 60}:{rest % 60:02}"


def timecode(seconds):
    """Seconds as hh:mm:ss,mmm, the way the window writes them."""
    total = int(round(max(0.0, seconds) * 1000))
    return f"{total // 3600000:02}:{total // 60000 % 60:02}:{total // 1000 % 60:02},{total % 1000:03}"


def seconds_of(text):
    """Seconds from hh:mm:ss(.ms) with every part a plain number; empty is None, bad text raises."""
    cleaned = "".join((text or "").split())
    if not cleaned:
        return None
    parts = cleaned.split(":")
    if len(parts) > 3:
        raise ValueError("not a timecode: " + text)
    total = 0.0
    for part in parts:
        number = part.replace(",", ".")
        if not number or not all(c.isdigit() or c == "." for c in number) or number.count(".") > 1 or number[0] == ".":
            raise ValueError("not a timecode: " + text)
        total = total * 60 + float(number)
    return total


def probe(path):
    """ffprobe's JSON of a file (format and streams), or raises with the reason."""
    ffprobe = tool("ffprobe")
    if not ffprobe:
        raise RuntimeError("ffprobe is not installed (Debian: apt-get install ffmpeg)")
    done = subprocess.run([ffprobe, "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path],
                          capture_output=True, text=True, encoding="utf-8", errors="replace", timeout=60)
    if done.returncode != 0:
        raise RuntimeError((done.stderr.strip().splitlines() or ["ffprobe failed"])[-1])
    return json.loads(done.stdout or "{}")


def rate(text):
    """A frame rate such as 30000/1001 as a number, or 0."""
    try:
        top, _, bottom = (text or "0").partition("/")
        return float(top) / float(bottom or 1) if float(bottom or 1) else 0.0
    except ValueError:
        return 0.0


def facts(info, path):
    """ffprobe's facts as rows {field, field_ru, value}."""
    rows = []

    def add(name, name_ru, value):
        if value not in (None, ""):
            rows.append({"field": name, "field_ru": name_ru, "value": str(value)})

    fmt = info.get("format", {})
    add("File", "Файл", os.path.basename(path))
    add("Container", "Контейнер", fmt.get("format_long_name") or fmt.get("format_name"))
    if fmt.get("duration"):
        add("Duration", "Длительность", timecode(float(fmt["duration"])))
    if fmt.get("size"):
        add("Size", "Размер", size_text(int(fmt["size"])))
    if fmt.get("bit_rate"):
        add("Bitrate", "Битрейт", f"{int(fmt['bit_rate']) // 1000} kbit/s")
    for stream in info.get("streams", []):
        index = stream.get("index", 0)
        kind = stream.get("codec_type", "")
        codec = stream.get("codec_long_name") or stream.get("codec_name", "")
        if kind == "video":
            fps = rate(stream.get("avg_frame_rate") or stream.get("r_frame_rate"))
            text = f"{codec}, {stream.get('width')}x{stream.get('height')}"
            if fps:
                text += f", {fps:.3f}".rstrip("0").rstrip(".") + " fps"
            if stream.get("pix_fmt"):
                text += ", " + stream["pix_fmt"]
            add(f"Stream {index}: video", f"Поток {index}: видео", text)
        elif kind == "audio":
            text = f"{codec}, {stream.get('sample_rate', '?')} Hz, {stream.get('channels', '?')} ch"
            add(f"Stream {index}: audio", f"Поток {index}: звук", text)
        else:
            add(f"Stream {index}: {kind}", f"Поток {index}: {kind}", codec)
    return rows


def take_facts(info):
    """Seconds, frame length and kind (video/audio) of a probed file."""
    seconds = float(info.get("format", {}).get("duration") or 0)
    frame = 0.0
    kind = "audio"
    for stream in info.get("streams", []):
        if stream.get("codec_type") == "video" and stream.get("disposition", {}).get("attached_pic", 0) == 0:
            kind = "video"
            fps = rate(stream.get("avg_frame_rate")) or rate(stream.get("r_frame_rate"))
            frame = 1.0 / fps if fps else 0.0
            if not seconds and stream.get("duration"):
                seconds = float(stream["duration"])
            break
    return kind, seconds, frame


def route():
    """The last route the window told the form server: (source, target)."""
    told = read_json(ROUTE, {})
    return told.get("source") or os.path.join(ROOT, "input"), told.get("target") or os.path.join(ROOT, "output")


class Stopped(Exception):
    """The window asked for a soft stop."""


class Journal:
    """What a run prints: the head, plain and coloured lines, [OK]/[WARN], errors on stderr, the
    machine lines and the last line; every line flushed at once so the window sees it live."""

    def __init__(self, name):
        self.started = time.time()
        session = os.environ.get("BRITEREL_SESSION", "")
        self.stop_file = os.path.join(session, "stop") if session else ""
        # A stop file older than this run was left by an earlier one: it asks nothing of this run.
        if self.stop_file and os.path.exists(self.stop_file):
            try:
                if os.path.getmtime(self.stop_file) < self.started - 2:
                    os.remove(self.stop_file)
            except OSError:
                pass
        self._live = 0.0
        self._percent = None
        self.say("===== " + name)

    @staticmethod
    def say(text):
        sys.stdout.write(text + "\n")
        sys.stdout.flush()

    def colour(self, code, text):
        self.say(f"\033[{code}m{text}\033[0m")

    def ok(self, text):
        self.say("[OK] " + text)

    def warn(self, text):
        self.say("[WARN] " + text)

    @staticmethod
    def error(text):
        sys.stderr.write(text + "\n")
        sys.stderr.flush()

    def event(self, **what):
        self.say("@@" + json.dumps(what, ensure_ascii=False))

    def live(self, text, quiet=False, force=False):
        """The live line, at most about five times a second unless forced."""
        now = time.time()
        if force or now - self._live >= 0.2:
            self._live = now
            if quiet:
                self.event(event="live", text=text, quiet=True)
            else:
                self.event(event="live", text=text)

    def progress(self, percent):
        """The bar: said again only when it has moved by a whole percent."""
        percent = round(max(0.0, min(100.0, percent)), 1)
        if self._percent is None or int(percent) != int(self._percent):
            self._percent = percent
            self.event(event="progress", percent=percent)

    def check(self):
        """A safe point: raises Stopped when the stop file has appeared (and takes it away)."""
        if self.stop_file and os.path.exists(self.stop_file):
            try:
                os.remove(self.stop_file)
            except OSError:
                pass
            raise Stopped()

    def done(self, text):
        self.event(event="finish", ok=True, text=text)
        self.say("===== OK: " + text)
        return 0

    def failed(self, text):
        self.error(text)
        self.event(event="finish", ok=False, text=text)
        self.say("===== FAILED: " + text)
        return 1

    def stopped(self, text):
        self.event(event="finish", ok=False, text=text)
        self.say("===== STOPPED: " + text)
        return 2
