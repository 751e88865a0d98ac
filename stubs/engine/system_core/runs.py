"""Stands in for the program's console command (media_cli.cmd): `run`, the operations' real work.

Each operation prints its journal through base.Journal: the head, its lines, the live line and the
progress as machine lines, and the last line OK, FAILED or STOPPED. Exit 0 when done, 1 when it
failed, 2 when it was stopped. A run without a route (SERVICE, СВЕДЕНИЯ, own, a button beside a
field) works on the route the window last told the form server.
"""
import fnmatch
import os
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
