"""Stands in for the program's console command (media_cli.cmd): what this machine has.

`components` reads the versions of Python, ffmpeg, ffprobe, mpv (the program's Tools/mpv), .NET,
BriterelPs (<root>/App/BriterelPs.exe) and an NVIDIA card off this machine; the answer is kept in
config/components_cache.json and read afresh with --fresh. There is no network here: `latest`
stays empty and `state` unchecked (""), except "missing" and "own". The hardware check tries each
encoder on a short test picture or tone and writes config/hardware_capabilities_cache.json.
"""
import datetime
import os
import re
import subprocess
import sys

import base

CACHE = os.path.join(base.CONFIG, "components_cache.json")
HARDWARE = os.path.join(base.CONFIG, "hardware_capabilities_cache.json")

# The encoders the hardware check tries: (encoder, label, video?).
ENCODERS = [
    ("libx264", "H.264 (libx264)", True), ("libx265", "H.265 (libx265)", True),
    ("libvpx-vp9", "VP9 (libvpx)", True), ("libsvtav1", "AV1 (SVT-AV1)", True), ("mpeg4", "MPEG-4", True),
    ("h264_nvenc", "H.264 NVENC", True), ("hevc_nvenc", "H.265 NVENC", True), ("h264_qsv", "H.264 Quick Sync", True),
    ("h264_vaapi", "H.264 VA-API", True), ("h264_amf", "H.264 AMF", True),
    ("aac", "AAC", False), ("libmp3lame", "MP3 (LAME)", False), ("libopus", "Opus", False), ("flac", "FLAC", False),
]


def said(command, timeout=20):
    """What a command prints (stdout then stderr), or "" when it cannot run."""
    try:
        done = subprocess.run(command, capture_output=True, text=True, encoding="utf-8", errors="replace",
                              timeout=timeout)
        return (done.stdout or "") + (done.stderr or "")
    except (OSError, subprocess.SubprocessError):
        return ""


def entry(cid, name, version="", detail="", state="", brand="", driver=""):
    return {"id": cid, "name": name, "version": version, "detail": detail, "latest": "", "state": state,
            "source": "", "brand": brand, "driver": driver}


def ff(cid, name):
    path = base.tool(cid)
    if not path:
        return entry(cid, name, detail="not on PATH (Debian: apt-get install ffmpeg)", state="missing")
    first = said([path, "-version"]).splitlines()[:1]
    build = re.search(r"version (\S+)", first[0]).group(1) if first and "version" in first[0] else ""
    number = re.match(r"n?(\d+(?:\.\d+)*)", build)
    return entry(cid, name, number.group(1) if number else build, f"{build} · {path}")


def mpv():
    path = os.path.join(base.ROOT, "Tools", "mpv", "bin", "mpv.exe")
    if not os.path.isfile(path):
        return entry("mpv", "mpv", detail="Tools/mpv/bin/mpv.exe is not there", state="missing")
    first = said([path, "--version"]).splitlines()[:1]
    found = re.search(r"mpv v?(\d+(?:\.\d+)*)", first[0]) if first else None
    return entry("mpv", "mpv", found.group(1) if found else "", (first[0] if first else "") + " · " + path)


def product_version(path):
    """The ProductVersion a .NET assembly's version resource carries (UTF-16 in the file)."""
    try:
        with open(path, "rb") as file:
            data = file.read()
    except OSError:
        return ""
    key = "ProductVersion".encode("utf-16-le")
    at = data.find(key)
    if at < 0:
        return ""
    at += len(key)
    while at < len(data) - 1 and data[at:at + 2] == b"\0\0":
        at += 2
    end = data.find(b"\0\0", at)
    while end > 0 and (end - at) % 2:
        end = data.find(b"\0\0", end + 1)
    return data[at:end].decode("utf-16-le", "replace").split("+")[0]


def briterel():
    exe = os.path.join(base.ROOT, "App", "BriterelPs.exe")
    if not os.path.isfile(exe):
        return entry("briterelps", "BriterelPs", detail="App/BriterelPs.exe is not built", state="missing")
    version = product_version(os.path.join(base.ROOT, "App", "BriterelPs.dll")) or product_version(exe)
    return entry("briterelps", "BriterelPs", version, "PowerShell 7 of the program · " + exe, state="own")


def dotnet():
    path = base.tool("dotnet")
    if not path:
        return entry("dotnet", ".NET", state="missing")
    lines = said([path, "--version"]).strip().splitlines()
    return entry("dotnet", ".NET", lines[-1] if lines else "", path)


def gpu():
    """An NVIDIA card through nvidia-smi, when there is one: its driver is the user's own."""
    smi = base.tool("nvidia-smi")
    if not smi:
        return None
    line = said([smi, "--query-gpu=name,driver_version", "--format=csv,noheader"]).strip().splitlines()[:1]
    if not line or "," not in line[0]:
        return None
    name, driver = (part.strip() for part in line[0].split(",", 1))
    return entry("gpu", name, driver, name, state="own", brand="nvidia", driver=driver)


def seen():
    """The programs the answer is read from, each with its file time (0 when absent): a cache
    taken with other files, say mpv installed since, is stale."""
    paths = [sys.executable, base.tool("ffmpeg"), base.tool("ffprobe"), base.tool("dotnet"), base.tool("nvidia-smi"),
             os.path.join(base.ROOT, "Tools", "mpv", "bin", "mpv.exe"), os.path.join(base.ROOT, "App", "BriterelPs.dll")]
    return [f"{path}|{os.path.getmtime(path) if path and os.path.exists(path) else 0}" for path in paths]


def components(fresh=False):
    """The components, from the cache while the same programs are in place, or read afresh."""
    if not fresh:
        cached = base.read_json(CACHE, None)
        if isinstance(cached, dict) and isinstance(cached.get("components"), list) and cached.get("seen") == seen():
            cached.pop("seen")
            return cached
    found = [entry("python", "Python", sys.version.split()[0], sys.executable),
             ff("ffmpeg", "FFmpeg"), ff("ffprobe", "FFprobe"), mpv(), briterel(), dotnet()]
    card = gpu()
    if card:
        found.append(card)
    answer = {"checked": datetime.datetime.now().isoformat(timespec="seconds"), "components": found}
    base.write_json(CACHE, dict(answer, seen=seen()))
    return answer


def try_encoder(ffmpeg, encoder, video):
    """Whether ffmpeg encodes a fifth of a second with this encoder, and ffmpeg's last word if not."""
    source = ["-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25" if video else "sine=frequency=440"]
    command = [ffmpeg, "-hide_banner", "-v", "error", *source, "-t", "0.2", "-c:" + ("v" if video else "a"),
               encoder, "-f", "null", "-"]
    try:
        done = subprocess.run(command, capture_output=True, text=True, encoding="utf-8", errors="replace", timeout=30)
    except (OSError, subprocess.SubprocessError) as failure:
        return False, str(failure)
    words = [line for line in done.stderr.splitlines() if line.strip()]
    return done.returncode == 0, (words[-1] if words else "")
