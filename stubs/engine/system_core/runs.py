"""Stands in for the program's console command (media_cli.cmd): `run`, the operations' real work.

Each operation prints its journal through base.Journal: the head, its lines, the live line and the
progress as machine lines, and the last line OK, FAILED or STOPPED. Exit 0 when done, 1 when it
failed, 2 when it was stopped. A run without a route (SERVICE, СВЕДЕНИЯ, own, a button beside a
field) works on the route the window last told the form server.
"""
import fnmatch
import os
import shutil
import time

import base
import schema
from base import Journal, Stopped, size_text


def run(op, source, target, sets):
    if op not in schema.BY_ID:
        journal = Journal(op or "run")
        return journal.failed("unknown operation: " + (op or "(none)") + "; known: " + ", ".join(schema.BY_ID))
    node = schema.BY_ID[op]
    journal = Journal(node["title_ru"])
    try:
        answers, unknown = schema.answers(op, sets)
    except ValueError as bad:
        return journal.failed("bad answer: " + str(bad))
    for name in unknown:
        journal.warn("the operation has no field " + name + "; ignored")
    told_source, told_target = base.route()
    source = os.path.abspath(source if source else told_source)
    target = os.path.abspath(target if target else told_target)
    work = globals()[op]
    try:
        return work(journal, answers, source, target)
    except Stopped:
        return journal.stopped("stopped at the window's request")
    except KeyboardInterrupt:
        return journal.stopped("interrupted")
    except Exception as failure:  # the journal says what went wrong instead of a traceback
        return journal.failed(f"{type(failure).__name__}: {failure}")


def media_files(journal, source, target, kinds, mask="", depth=0):
    """The media files under source (relative paths, sorted), leaving out the target when it lies
    inside the source; depth 0 goes all the way down."""
    found = []
    inside = os.path.abspath(target) + os.sep
    for folder, dirs, names in os.walk(source):
        journal.check()
        dirs.sort(key=str.lower)
        dirs[:] = [d for d in dirs if not (os.path.join(folder, d) + os.sep).startswith(inside)]
        rel = os.path.relpath(folder, source)
        level = 0 if rel == "." else rel.count(os.sep) + 1
        if depth and level >= depth:
            dirs[:] = []
        for name in sorted(names, key=str.lower):
            if schema.kind_of(name) not in kinds:
                continue
            if mask and not fnmatch.fnmatch(name.lower(), mask.lower()):
                continue
            found.append(os.path.normpath(os.path.join(rel, name)))
    return found


def free_name(path):
    """path, or path with " (2)", " (3)" ... before the extension when it is taken."""
    stem, ext = os.path.splitext(path)
    number = 2
    while os.path.exists(path):
        path = f"{stem} ({number}){ext}"
        number += 1
    return path


def copy_file(journal, word, source, dest, chunk, done_before, total, started):
    """Copies in chunks so the live line moves and a stop is heard between chunks; writes a .part
    file first, so a stopped copy leaves nothing half-written under the real name."""
    size = os.path.getsize(source)
    part = dest + ".part"
    name = os.path.basename(source)
    copied = 0
    try:
        with open(source, "rb") as reader, open(part, "wb") as writer:
            while True:
                journal.check()
                block = reader.read(chunk)
                if not block:
                    break
                writer.write(block)
                copied += len(block)
                elapsed = max(time.time() - started, 1e-6)
                speed = (done_before + copied) / elapsed
                left = (total - done_before - copied) / speed if speed > 0 else 0
                percent = copied * 100 // size if size else 100
                journal.live(f"{word}: {name} · {percent}% · {size_text(copied)}/{size_text(size)} · "
                             f"{size_text(speed)}/s · ETA {base.clock(left)}", force=copied == size)
                journal.progress((done_before + copied) * 100 / total if total else 100)
        os.replace(part, dest)
        os.utime(dest, (os.path.getatime(source), os.path.getmtime(source)))
    finally:
        if os.path.exists(part):
            os.remove(part)


def storage_run(journal, a, source, target):
    if a["single_file"]:
        single = os.path.abspath(a["single_file"])
        if not os.path.isfile(single):
            return journal.failed("the file does not exist: " + single)
        source, files = os.path.dirname(single), [os.path.basename(single)]
    else:
        if not os.path.isdir(source):
            return journal.failed("the source folder does not exist: " + source)
        files = media_files(journal, source, target, set(a["media_kinds"]), a["name_filter"])
    if os.path.normcase(os.path.realpath(source)) == os.path.normcase(os.path.realpath(target)):
        return journal.failed("the source and the target are the same folder: " + source)
    move = a["storage_action"] == "move"
    word = "Move" if move else "Copy"
    journal.colour("36", f"{'Moving' if move else 'Copying'} {', '.join(a['media_kinds']) or 'nothing'}: {source} → {target}")
    if not files:
        journal.warn("no media files of the chosen kinds in the source")
        return journal.done("0 files")
    base.ensure(target)
    total = sum(os.path.getsize(os.path.join(source, rel)) for rel in files)
    journal.colour("90", f"{len(files)} files, {size_text(total)}")
    chunk = int(a["chunk_mib"]) * 1024 * 1024
    started = time.time()
    done_bytes, made, skipped, carried = 0, 0, 0, 0
    for rel in files:
        journal.check()
        path = os.path.join(source, rel)
        size = os.path.getsize(path)
        dest = os.path.join(target, rel if a["folder_layout"] == "keep" else os.path.basename(rel))
        if os.path.exists(dest):
            if a["skip_same"] and os.path.getsize(dest) == size:
                journal.colour("90", f"= {rel}: already in the target, same size")
                skipped += 1
                done_bytes += size
                continue
            if not a["overwrite"]:
                if a["folder_layout"] == "flat":
                    dest = free_name(dest)
                else:
                    journal.warn(f"{rel}: the target has a file of this name; not overwritten")
                    skipped += 1
                    done_bytes += size
                    continue
        base.ensure(os.path.dirname(dest))
        moved = False
        if move:
            try:
                if os.stat(path).st_dev == os.stat(os.path.dirname(dest)).st_dev:
                    os.replace(path, dest)
                    moved = True
            except OSError:
                moved = False
        if not moved:
            copy_file(journal, word, path, dest, chunk, done_bytes, total, started)
            if move:
                os.remove(path)
        done_bytes += size
        carried += size
        made += 1
        journal.progress(done_bytes * 100 / total if total else 100)
        journal.ok(f"{rel} ({size_text(size)})")
    if move:
        for folder, dirs, names in os.walk(source, topdown=False):
            if folder != source and not os.listdir(folder):
                os.rmdir(folder)
    seconds = max(time.time() - started, 1e-6)
    journal.live(f"{word}: {made} files · {size_text(carried)} · {size_text(carried / seconds)}/s", force=True)
    text = f"{made} files {'moved' if move else 'copied'}, {size_text(carried)}"
    if skipped:
        text += f", {skipped} skipped"
    return journal.done(text)


def storage_list(journal, a, source, target):
    if not os.path.isdir(source):
        return journal.failed("the source folder does not exist: " + source)
    files = media_files(journal, source, "\0", set(schema.KINDS), "", a["list_depth"])
    journal.colour("36", f"Media of {source}")
    kinds, total, length = {}, 0, 0.0
    folder_before = None
    for at, rel in enumerate(files):
        journal.check()
        folder = os.path.dirname(rel)
        if folder != folder_before:
            journal.colour("96", (folder or ".") + os.sep)
            folder_before = folder
        path = os.path.join(source, rel)
        size = os.path.getsize(path)
        kind = schema.kind_of(rel)
        kinds[kind] = kinds.get(kind, 0) + 1
        total += size
        line = f"  {os.path.basename(rel)}  \033[90m{kind} · {size_text(size)}"
        if a["list_durations"] and kind in ("video", "audio"):
            journal.live(f"Probe: {os.path.basename(rel)} · {at + 1}/{len(files)}")
            try:
                seconds = base.take_facts(base.probe(path))[1]
                length += seconds
                line += " · " + base.timecode(seconds)
            except Exception as failure:
                line += " · \033[33mffprobe: " + str(failure)
        journal.say(line + "\033[0m")
        journal.progress((at + 1) * 100 / len(files))
    summary = ", ".join(f"{count} {kind}" for kind, count in sorted(kinds.items())) or "no media"
    if files:
        journal.ok(f"{summary}; {size_text(total)}" + (f"; {base.timecode(length)} in all" if length else ""))
    else:
        journal.warn("no media files in the source")
    return journal.done(f"{len(files)} files, {size_text(total)}")


# ---- SERVICE, СВЕДЕНИЯ and own operations ------------------------------------------------------

def components_check(journal, a, source, target):
    import machine
    journal.live("Components: reading this machine", quiet=True, force=True)
    found = machine.components(fresh=True)["components"]
    for item in found:
        text = f"{item['name']} {item['version']}".strip() + (f" · {item['detail']}" if item["detail"] else "")
        if item["state"] == "missing":
            journal.warn(f"{item['name']}: not installed · {item['detail']}")
        else:
            journal.ok(text)
    journal.colour("90", "no network here: newer releases are not looked up")
    missing = sum(1 for item in found if item["state"] == "missing")
    return journal.done(f"{len(found)} components" + (f", {missing} missing" if missing else ""))


def hardware_check(journal, a, source, target):
    import machine
    ffmpeg = base.tool("ffmpeg")
    if not ffmpeg:
        return journal.failed("ffmpeg is not installed (Debian: apt-get install ffmpeg)")
    statuses = []
    for at, (encoder, label, video) in enumerate(machine.ENCODERS):
        journal.check()
        journal.live(f"Check: {label} · {at + 1}/{len(machine.ENCODERS)}", force=True)
        works, word = machine.try_encoder(ffmpeg, encoder, video)
        statuses.append({"status": "OK" if works else "FAIL", "label": label, "encoder": encoder, "detail": word})
        if works:
            journal.ok(f"{label}: encodes")
        else:
            journal.colour("90", f"{label}: no · {word}")
        journal.progress((at + 1) * 100 / len(machine.ENCODERS))
    base.write_json(machine.HARDWARE, {"checked": time.strftime("%Y-%m-%dT%H:%M:%S"), "statuses": statuses})
    good = sum(1 for status in statuses if status["status"] == "OK")
    journal.colour("90", "written: " + machine.HARDWARE)
    return journal.done(f"{good} of {len(statuses)} encoders work")


def details_probe(journal, a, source, target):
    if os.path.isfile(source):
        source, files = os.path.dirname(source), [os.path.basename(source)]
    elif os.path.isdir(source):
        files = media_files(journal, source, "\0", {"video", "audio", "image"})
    else:
        return journal.failed("the source does not exist: " + source)
    journal.colour("36", "ffprobe facts of " + source)
    if not files:
        journal.warn("no media files in the source")
        return journal.done("0 files")
    failed = 0
    for at, rel in enumerate(files):
        journal.check()
        journal.live(f"Probe: {os.path.basename(rel)} · {at + 1}/{len(files)}")
        journal.colour("96", rel)
        try:
            rows = base.facts(base.probe(os.path.join(source, rel)), rel)[1:]
        except Exception as failure:
            journal.error(f"{rel}: {failure}")
            failed += 1
            continue
        width = max(len(row["field"]) for row in rows) + 2 if rows else 0
        for row in rows:
            journal.say(f"  \033[90m{row['field'].ljust(width)}\033[0m{row['value']}")
        journal.progress((at + 1) * 100 / len(files))
    if failed == len(files):
        return journal.failed(f"ffprobe read none of {len(files)} files")
    return journal.done(f"{len(files) - failed} files" + (f", {failed} unreadable" if failed else ""))


def report_write(journal, a, source, target):
    folder = base.ensure(os.path.join(base.ROOT, "report"))
    path = os.path.join(folder, time.strftime("report-%Y%m%d-%H%M%S.txt"))
    lines = [f"Folders report · {time.strftime('%Y-%m-%d %H:%M:%S')}", ""]
    for title, where in (("Source", source), ("Target", target)):
        lines.append(f"{title}: {where}")
        if not os.path.isdir(where):
            lines.append("  (no such folder)")
            journal.warn(f"{title.lower()}: no such folder: {where}")
            lines.append("")
            continue
        files = media_files(journal, where, "\0", set(schema.KINDS))
        kinds = {}
        for rel in files:
            size = os.path.getsize(os.path.join(where, rel))
            kind = schema.kind_of(rel)
            count, total = kinds.get(kind, (0, 0))
            kinds[kind] = (count + 1, total + size)
            lines.append(f"  {rel}  {kind}  {size_text(size)}")
        summary = ", ".join(f"{kind} {count} ({size_text(total)})" for kind, (count, total) in sorted(kinds.items()))
        lines.append("  = " + (summary or "no media"))
        lines.append("")
        journal.ok(f"{title.lower()}: {len(files)} media files" + (f" · {summary}" if summary else ""))
    with open(path, "w", encoding="utf-8") as file:
        file.write("\n".join(lines))
    journal.colour("90", "written: " + path)
    return journal.done("report written: " + os.path.basename(path))


# ---- ffmpeg work: convert, trim, colour ------------------------------------------------------------

def ffmpeg_or_fail(journal):
    ffmpeg = base.tool("ffmpeg")
    if not ffmpeg:
        journal.failed("ffmpeg is not installed (Debian: apt-get install ffmpeg)")
    return ffmpeg


def encode(journal, command, out, length, word, name, share=(0.0, 100.0)):
    """Runs one ffmpeg command writing `out`, painting the live line from its -progress answers
    and hearing the stop between them; `share` is this job's slice of the whole bar. Returns
    ffmpeg's last words when it failed, "" when it worked."""
    import subprocess
    import tempfile
    full = [command[0], "-hide_banner", "-nostdin", "-y", "-v", "error", "-progress", "pipe:1", "-nostats"] + command[1:]
    with tempfile.TemporaryFile(mode="w+", encoding="utf-8", errors="replace") as errors:
        process = subprocess.Popen(full, stdout=subprocess.PIPE, stderr=errors, text=True, encoding="utf-8",
                                   errors="replace")
        started, at, size, speed = time.time(), 0.0, 0, ""
        try:
            for line in process.stdout:
                key, _, value = line.strip().partition("=")
                if key == "out_time_us" and value.isdigit():
                    at = int(value) / 1e6
                elif key == "total_size" and value.isdigit():
                    size = int(value)
                elif key == "speed":
                    speed = value.strip()
                elif key == "progress":
                    journal.check()
                    part = min(1.0, at / length) if length else 0.0
                    left = (time.time() - started) * (1 - part) / part if part > 0 else 0
                    journal.live(f"{word}: {name} · {int(part * 100)}% · {size_text(size)} · {speed or '-'} · ETA {base.clock(left)}",
                                 force=value == "end")
                    journal.progress(share[0] + (share[1] - share[0]) * part)
        except Stopped:
            process.terminate()
            process.wait()
            if os.path.exists(out):
                os.remove(out)
            raise
        process.wait()
        if process.returncode == 0:
            return ""
        errors.seek(0)
        words = [line.strip() for line in errors.read().splitlines() if line.strip()]
        if os.path.exists(out):
            os.remove(out)
        return " · ".join(words[-2:]) if words else f"ffmpeg ended with {process.returncode}"


def length_of(path):
    try:
        return base.take_facts(base.probe(path))[1]
    except Exception:
        return 0.0


def has_audio(path):
    try:
        return any(stream.get("codec_type") == "audio" for stream in base.probe(path).get("streams", []))
    except Exception:
        return False


AUDIO_OUT = {"aac": ("aac", ".m4a"), "mp3": ("libmp3lame", ".mp3"), "opus": ("libopus", ".opus"),
             "flac": ("flac", ".flac"), "pcm": ("pcm_s16le", ".wav")}


def convert_run(journal, a, source, target):
    ffmpeg = ffmpeg_or_fail(journal)
    if not ffmpeg:
        return 1
    mode = a["convert_mode"]
    if not os.path.isdir(source):
        return journal.failed("the source folder does not exist: " + source)
    files = media_files(journal, source, target, {"video"} if mode == "video" else {"video", "audio"})
    journal.colour("36", f"{mode}: {source} → {target}")
    if not files:
        journal.warn("no media files for this mode in the source")
        return journal.done("0 files")
    base.ensure(target)
    made, skipped, failed = 0, 0, 0
    for at, rel in enumerate(files):
        journal.check()
        path = os.path.join(source, rel)
        stem = os.path.splitext(rel)[0] + a["name_suffix"]
        threads = ["-threads", str(a["threads"])] if a["threads"] else []
        if mode == "remux":
            ext = "." + a["remux_format"]
            args = ["-i", path, "-map", "0:v?", "-map", "0:a?", "-c", "copy"] + threads
            if a["faststart"] and ext in (".mp4", ".mov"):
                args += ["-movflags", "+faststart"]
        elif mode == "audio":
            if not has_audio(path):
                journal.warn(f"{rel}: no sound in it; skipped")
                skipped += 1
                continue
            encoder, ext = AUDIO_OUT[a["audio_codec"]]
            args = ["-i", path, "-vn", "-map", "0:a:0", "-c:a", encoder] + threads
            if a["audio_codec"] in ("aac", "mp3", "opus") and a["audio_bitrate"]:
                args += ["-b:a", f"{a['audio_bitrate']}k"]
            if a["volume_db"]:
                args += ["-af", f"volume={a['volume_db']}dB"]
        else:
            ext = ".mkv"
            encoder = a["video_encoder"]
            args = ["-i", path, "-map", "0:v:0", "-map", "0:a?", "-c:v", encoder]
            if encoder in ("libx264", "libx265"):
                args += ["-crf", str(a["video_crf"]), "-preset", a["video_speed"]]
            elif encoder == "libvpx-vp9":
                args += ["-crf", str(a["video_crf"]), "-b:v", "0"]
            elif encoder == "libsvtav1":
                args += ["-crf", str(a["video_crf"]), "-preset", {"veryfast": "10", "medium": "7", "slow": "4"}[a["video_speed"]]]
            else:
                args += ["-q:v", str(max(2, min(31, round(a["video_crf"] * 31 / 51))))]
            if a["video_height"] != "keep":
                args += ["-vf", f"scale=-2:{a['video_height']}"]
            args += {"copy": ["-c:a", "copy"], "aac": ["-c:a", "aac"], "none": ["-an"]}[a["video_audio"]] + threads
        out = os.path.join(target, stem + ext)
        if os.path.exists(out):
            journal.warn(f"{os.path.relpath(out, target)}: already in the target; skipped")
            skipped += 1
            continue
        base.ensure(os.path.dirname(out))
        word = {"remux": "Remux", "audio": "Sound", "video": "Encode"}[mode]
        share = (at * 100 / len(files), (at + 1) * 100 / len(files))
        failure = encode(journal, [ffmpeg] + args + [out], out, length_of(path), word, os.path.basename(rel), share)
        if failure:
            journal.error(f"{rel}: {failure}")
            failed += 1
            continue
        made += 1
        journal.ok(f"{rel} → {os.path.relpath(out, target)} ({size_text(os.path.getsize(out))})")
    text = f"{made} files made" + (f", {skipped} skipped" if skipped else "") + (f", {failed} failed" if failed else "")
    if failed and not made:
        return journal.failed(text)
    return journal.done(text)


def piece(journal, ffmpeg, path, start, end, out, exact, word, share):
    """One piece of a file from start to end (seconds), copied or re-encoded."""
    args = [ffmpeg, "-ss", f"{start:.3f}", "-i", path, "-t", f"{end - start:.3f}", "-map", "0:v?", "-map", "0:a?"]
    args += [] if exact else ["-c", "copy", "-avoid_negative_ts", "make_zero"]
    return encode(journal, args + [out], out, end - start, word, os.path.basename(out), share)


def trim_run(journal, a, source, target):
    ffmpeg = ffmpeg_or_fail(journal)
    if not ffmpeg:
        return 1
    if os.path.isfile(source):
        path = source
    else:
        if not a["trim_file_pick"]:
            return journal.failed("no file chosen: the trim page's file is empty")
        path = os.path.join(source, a["trim_file_pick"])
    if not os.path.isfile(path):
        return journal.failed("the file does not exist: " + path)
    length = length_of(path)
    if not length:
        return journal.failed("ffprobe finds no duration in " + path)
    stem, ext = os.path.splitext(os.path.basename(path))
    action = a["trim_action"]

    def at(text, what):
        try:
            return base.seconds_of(text)
        except ValueError:
            raise ValueError(f"{what}: not a timecode: {text}") from None

    try:
        if action == "split":
            points = sorted({at(p, "split point") for p in a["trim_points"] if p.strip()})
            points = [p for p in points if 0 < p < length]
            if not points:
                return journal.failed("no split point inside the file (0 - " + base.timecode(length) + ")")
            bounds = [0.0] + points + [length]
            pieces = [(bounds[i], bounds[i + 1], f"{stem}_part{i + 1:02}{ext}") for i in range(len(bounds) - 1)]
        else:
            rows = [(a["trim_start"], a["trim_end"])] + [(row["start"], row["end"]) for row in a["trim_rows"]]
            spans = []
            for number, (start, end) in enumerate(rows, 1):
                if not start.strip() and not end.strip():
                    continue
                if action == "cut" and not (start.strip() and end.strip()):
                    return journal.failed(f"row {number}: cutting out needs both IN and OUT")
                begin, finish = at(start, f"row {number} IN") or 0.0, at(end, f"row {number} OUT")
                finish = length if finish is None else min(finish, length)
                if finish <= begin:
                    return journal.failed(f"row {number}: OUT {base.timecode(finish)} is not after IN {base.timecode(begin)}")
                spans.append((begin, finish))
            if not spans:
                return journal.failed("no piece: give IN or OUT in a row")
            if action == "keep":
                pieces = [(s, e, f"{stem}_piece{i + 1:02}{ext}") for i, (s, e) in enumerate(spans)]
            else:
                kept, cursor = [], 0.0
                for s, e in sorted(spans):
                    if s > cursor:
                        kept.append((cursor, s))
                    cursor = max(cursor, e)
                if cursor < length:
                    kept.append((cursor, length))
                if not kept:
                    return journal.failed("the cuts take the whole file")
                pieces = [(s, e, f"{stem}_keep{i + 1:02}{ext}") for i, (s, e) in enumerate(kept)]
    except ValueError as bad:
        return journal.failed(str(bad))
    base.ensure(target)
    journal.colour("36", f"{action}: {os.path.basename(path)} ({base.timecode(length)}) → {target}")
    total = sum(e - s for s, e, _ in pieces)
    done, outs = 0.0, []
    for s, e, name in pieces:
        out = os.path.join(target, name)
        share = (done * 100 / total, (done + e - s) * 100 / total)
        failure = piece(journal, ffmpeg, path, s, e, out, a["trim_exact"], "Trim", share)
        if failure:
            for made in outs:
                if action == "cut" and os.path.exists(made):
                    os.remove(made)
            return journal.failed(f"{name}: {failure}")
        done += e - s
        outs.append(out)
        if action == "cut":
            journal.colour("90", f"kept {base.timecode(s)} - {base.timecode(e)}")
        else:
            journal.ok(f"{name}: {base.timecode(s)} - {base.timecode(e)}")
    if action == "cut":
        joined = os.path.join(target, f"{stem}_cut{ext}")
        listing = os.path.join(target, f".{stem}_cut.txt")
        with open(listing, "w", encoding="utf-8") as file:
            for out in outs:
                file.write("file '" + out.replace("'", "'\\''") + "'\n")
        failure = encode(journal, [ffmpeg, "-f", "concat", "-safe", "0", "-i", listing, "-c", "copy", joined],
                         joined, total, "Join", os.path.basename(joined), (99.0, 100.0))
        os.remove(listing)
        for out in outs:
            os.remove(out)
        if failure:
            return journal.failed(f"joining: {failure}")
        journal.ok(f"{os.path.basename(joined)}: {base.timecode(total)} left")
        return journal.done(f"{len(spans)} pieces cut out, {base.timecode(total)} left")
    return journal.done(f"{len(pieces)} pieces, {base.timecode(total)}")


def color_run(journal, a, source, target):
    ffmpeg = ffmpeg_or_fail(journal)
    if not ffmpeg:
        return 1
    lut, gamma = a["lut"], a["pre_gamma"]
    if lut and not os.path.isfile(lut):
        return journal.failed("the LUT does not exist: " + lut)
    if lut and not lut.lower().endswith((".cube", ".3dl")):
        return journal.failed("ffmpeg's lut3d reads .cube and .3dl, not " + os.path.splitext(lut)[1])
    if not lut and gamma == "none":
        return journal.failed("nothing to do: choose a LUT or a gamma")
    chain = []
    if gamma == "hdr":
        # The source is taken as PQ in BT.2020, the way HDR footage comes.
        chain.append("setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=bt2020nc:range=tv,"
                     "zscale=t=linear:npl=100,format=gbrpf32le,"
                     "zscale=p=bt709,tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv")
    elif gamma != "none":
        import forms
        made, read = forms.GAMMAS[gamma]
        chain.append("lutrgb=" + ":".join(f"{c}=gammaval({made / read:.6f})" for c in "rgb"))
    if lut:
        # A copy under a plain name: a path's quotes, colons and backslashes would need the
        # filter graph's two levels of escaping.
        import tempfile
        plain = os.path.join(tempfile.mkdtemp(prefix="lut-"), "lut" + os.path.splitext(lut)[1].lower())
        shutil.copyfile(lut, plain)
        chain.append(f"lut3d=file={plain}")
    chain.append("format=yuv420p")
    if os.path.isfile(source):
        source, files = os.path.dirname(source), [os.path.basename(source)]
    elif os.path.isdir(source):
        files = media_files(journal, source, target, {"video"})
    else:
        return journal.failed("the source does not exist: " + source)
    journal.colour("36", f"LUT {os.path.basename(lut) or '-'} · gamma {gamma}: {source} → {target}")
    if not files:
        journal.warn("no video in the source")
        return journal.done("0 files")
    base.ensure(target)
    try:
        return colour_files(journal, a, ffmpeg, chain, source, target, files)
    finally:
        if lut:
            shutil.rmtree(os.path.dirname(plain), ignore_errors=True)


def colour_files(journal, a, ffmpeg, chain, source, target, files):
    made, failed = 0, 0
    for at, rel in enumerate(files):
        journal.check()
        path = os.path.join(source, rel)
        stem, ext = os.path.splitext(rel)
        out = os.path.join(target, stem + "_lut" + (ext if ext.lower() in (".mp4", ".mkv", ".mov") else ".mkv"))
        base.ensure(os.path.dirname(out))
        args = [ffmpeg, "-i", path, "-map", "0:v:0", "-map", "0:a?", "-vf", ",".join(chain), "-c:v", "libx264",
                "-crf", str(a["lut_crf"]), "-c:a", "copy", out]
        share = (at * 100 / len(files), (at + 1) * 100 / len(files))
        failure = encode(journal, args, out, length_of(path), "Colour", os.path.basename(rel), share)
        if failure:
            journal.error(f"{rel}: {failure}")
            failed += 1
            continue
        made += 1
        journal.ok(f"{rel} → {os.path.relpath(out, target)}")
    text = f"{made} files" + (f", {failed} failed" if failed else "")
    return journal.failed(text) if failed and not made else journal.done(text)
