"""Stands in for the program's console command (media_cli.cmd): `form-server`, the pages' answers.

One JSON request a line on stdin, one JSON answer a line on stdout (see COMMON.md "form-server").
Each open page keeps its values here; the rules: defaults, stored answers on open, a mode page
opening with its mode value set, a preset filling several fields, blocks from the fields'
`section`, catalogues read from the chosen source (the trim page's files) and from <root>/LUTs
(pins kept in config/lut_pins.json), the player buttons following trim_action, trim rows and
points, and the gamma preview of pre_gamma. A bad request gets {"ok": false, "error": ...}.
"""
import json
import os
import shutil
import subprocess
import sys

import base
import schema

PINS = os.path.join(base.CONFIG, "lut_pins.json")
PLAYER_ROWS = {"both", "mark_in", "mark_out"}
PLAYER_SPLIT = {"take_a", "mark_point"}
TRIM_MAX_ROWS = 20
TRIM_MAX_POINTS = 30
CHOICE_KINDS = ("radio", "select", "remux_format")
# ffmpeg's encoder behind each audio codec answer.
AUDIO_ENCODERS = {"aac": "aac", "mp3": "libmp3lame", "opus": "libopus", "flac": "flac", "pcm": "pcm_s16le"}
# Each pre_gamma answer: the gamma the signal was made for and the one it is read with.
GAMMAS = {"none": (2.2, 2.2), "g22_24": (2.2, 2.4), "g24_22": (2.4, 2.2), "g24_26": (2.4, 2.6)}


class Refused(Exception):
    """A request the server answers with ok:false."""


class Server:
    def __init__(self):
        self.source, self.target = base.route()
        self.pages = {}
        self._encoders = None

    # ---- what the machine and the folders offer -------------------------------------------

    def encoders(self):
        """The encoders this ffmpeg has (asked once)."""
        if self._encoders is None:
            self._encoders = set()
            ffmpeg = base.tool("ffmpeg")
            if ffmpeg:
                try:
                    out = subprocess.run([ffmpeg, "-hide_banner", "-encoders"], capture_output=True, text=True,
                                         encoding="utf-8", errors="replace", timeout=20).stdout
                    for line in out.splitlines():
                        parts = line.split()
                        if len(parts) > 1 and len(parts[0]) == 6 and parts[0][0] in "VAS":
                            self._encoders.add(parts[1])
                except (OSError, subprocess.SubprocessError):
                    pass
        return self._encoders

    def media(self):
        """The trim page's files: the video and sound of the source, by relative path; a source
        that is a file gives itself."""
        source = self.source
        if os.path.isfile(source):
            return [os.path.basename(source)] if schema.kind_of(source) in ("video", "audio") else []
        found = []
        for folder, dirs, names in os.walk(source):
            dirs.sort(key=str.lower)
            rel = os.path.relpath(folder, source)
            for name in sorted(names, key=str.lower):
                if schema.kind_of(name) in ("video", "audio"):
                    found.append(os.path.normpath(os.path.join(rel, name)).replace(os.sep, "/"))
        return found

    def media_path(self, name):
        if os.path.isfile(self.source):
            return os.path.abspath(self.source)
        return os.path.abspath(os.path.join(self.source, name))

    @staticmethod
    def pins():
        return [path for path in base.read_json(PINS, []) if isinstance(path, str)]

    def luts(self):
        """The LUTs under <root>/LUTs: pinned first in pin order, then by name."""
        found = []
        for folder, dirs, names in os.walk(base.LUTS):
            for name in names:
                if name.lower().endswith(schema.LUT_TYPES):
                    found.append(os.path.join(folder, name))
        pins = [path for path in self.pins() if path in found]
        rest = sorted((path for path in found if path not in pins), key=lambda path: os.path.relpath(path, base.LUTS).lower())
        return pins + rest

    # ---- one page ----------------------------------------------------------------------------

    def page(self, request):
        key = request.get("page")
        if key not in self.pages:
            raise Refused(f"the page is not open: {key}")
        return self.pages[key]

    def catalogues(self, page):
        """{field id: [choices]} for the fields whose choices come from outside the description."""
        values, choices = page["values"], {}
        for fid, item in page["fields"].items():
            kind = item["kind"]
            if kind in ("trim_file_pick", "file_badge"):
                choices[fid] = [{"key": name, "off": False, "label": name, "value": name} for name in self.media()]
            elif kind in ("player_transport", "mpv_transport"):
                split = values.get("trim_action") == "split"
                choices[fid] = [{"key": o["value"], "off": o["value"] in (PLAYER_ROWS if split else PLAYER_SPLIT),
                                 "label": o["label"], "value": o["value"]} for o in item["options"]]
            elif kind == "lut_select":
                choices[fid] = [{"key": path, "off": False, "label": os.path.relpath(path, base.LUTS).replace(os.sep, "/"),
                                 "value": path} for path in self.luts()]
            elif fid == "video_encoder" or fid == "audio_codec":
                have = self.encoders()
                choices[fid] = [{"key": o["value"], "off": bool(have) and AUDIO_ENCODERS.get(o["value"], o["value"]) not in have,
                                 "label": o["label"], "value": o["value"]} for o in item["options"]]
        return choices

    def fit(self, page, choices):
        """Values that must be one of their choices: a file or LUT gone from its folder, or an
        encoder this ffmpeg lacks, falls back."""
        values = page["values"]
        for fid, items in choices.items():
            kind = page["fields"][fid]["kind"]
            keys = [c["key"] for c in items if not c["off"]]
            if kind in ("trim_file_pick", "file_badge"):
                if values.get(fid) not in keys:
                    values[fid] = keys[0] if keys else ""
            elif kind == "lut_select":
                if values.get(fid) and values[fid] not in keys:
                    values[fid] = ""
            elif kind in CHOICE_KINDS and keys and values.get(fid) not in keys:
                default = page["fields"][fid].get("default")
                values[fid] = default if default in keys else keys[0]

    def blocks(self, page):
        """The blocks from the fields' `section`, in the order they first appear; a field of
        another mode, the mode field itself and the values the trim rows draw stay out; the
        advanced fields form blocks of their own after the rest."""
        mode_field, mode_value = page["mode_field"], page["mode_value"]
        plain, advanced = {}, {}
        for fid, item in page["fields"].items():
            if fid == mode_field or item.get("drawn_by"):
                continue
            if mode_field and "modes" in item and mode_value not in item["modes"]:
                continue
            into = advanced if item.get("advanced") else plain
            into.setdefault(item["section"], []).append(fid)
        return ([{"name": name, "advanced": False, "fields": ids} for name, ids in plain.items()]
                + [{"name": name, "advanced": True, "fields": ids} for name, ids in advanced.items()])

    @staticmethod
    def presets(page):
        """{preset field: the preset whose values all hold now, or ""}; the field's value follows."""
        chosen = {}
        for fid, item in page["fields"].items():
            if item.get("action") not in ("preset", "profile"):
                continue
            match = next((p["id"] for p in item.get("presets", [])
                          if all(page["values"].get(k) == v for k, v in p.get("values", {}).items())), "")
            chosen[fid] = match
            page["values"][fid] = match
        return chosen

    @staticmethod
    def grey(level):
        """A linear light level (0..1) as the grey an sRGB screen shows for it."""
        level = max(0.0, min(1.0, level))
        code = 12.92 * level if level <= 0.0031308 else 1.055 * level ** (1 / 2.4) - 0.055
        value = round(code * 255)
        return f"#{value:02x}{value:02x}{value:02x}"

    def gamma(self, page):
        """Where the gamma before the LUT moves 18% grey (null on a page without pre_gamma)."""
        if "pre_gamma" not in page["fields"]:
            return None
        values = page["values"]
        lut = next((values.get(fid) for fid, item in page["fields"].items() if item["kind"] == "lut_select"), "")
        if lut and not os.path.isfile(lut):
            return {"mode": "error", "error": "LUT not found: " + lut}
        choice = values.get("pre_gamma")
        if choice == "hdr":
            # 18% grey of a PQ signal (18 nits), tone-mapped with Hable's curve to SDR.
            def hable(x):
                a, b, c, d, e, f = 0.15, 0.50, 0.10, 0.20, 0.02, 0.30
                return (x * (a * x + c * b) + d * e) / (x * (a * x + b) + d * f) - e / f
            pq_in = 18 / 10000
            m1, m2, c1, c2, c3 = 0.1593017578125, 78.84375, 0.8359375, 18.8515625, 18.6875
            code = ((c1 + c2 * pq_in ** m1) / (1 + c3 * pq_in ** m1)) ** m2
            after = hable(0.18 * 2) / hable(11.2)
            return {"mode": "hdr", "source": self.grey(code ** 2.2), "target": self.grey(after),
                    "tone": "lighter" if after > 0.18 else "darker", "percent": round(after * 100, 1)}
        if choice not in GAMMAS:
            return {"mode": "error", "error": f"unknown gamma: {choice}"}
        made, read = GAMMAS[choice]
        after = 0.18 ** (read / made)
        tone = "neutral" if abs(after - 0.18) < 0.0005 else "lighter" if after > 0.18 else "darker"
        return {"mode": "sdr", "source": self.grey(0.18), "target": self.grey(after), "tone": tone,
                "percent": round(after * 100, 1)}

    def state(self, page):
        choices = self.catalogues(page)
        self.fit(page, choices)
        presets = self.presets(page)
        pinned = {fid: [p for p in self.pins() if any(c["key"] == p for c in choices.get(fid, []))]
                  for fid, item in page["fields"].items() if item["kind"] == "lut_select"}
        return {"ok": True, "values": page["values"], "blocks": self.blocks(page), "choices": choices,
                "presets": presets, "pinned": pinned, "gamma": self.gamma(page)}

    # ---- the requests ---------------------------------------------------------------------------

    @staticmethod
    def text_of(value):
        """A stored or sent value as the text the window's FieldKinds.Text makes of it."""
        if isinstance(value, bool):
            return "true" if value else "false"
        if isinstance(value, list):
            return "\n".join(json.dumps(item, ensure_ascii=False) if isinstance(item, dict) else Server.text_of(item)
                             for item in value)
        if value is None:
            return ""
        if isinstance(value, dict):
            return json.dumps(value, ensure_ascii=False)
        return str(value)

    def assign(self, page, fid, text, strict):
        """One answer into a page: a preset id fills its fields; a choice must be one of the
        field's answers. Strict (a `set`) refuses a bad answer, otherwise (stored answers) it is
        left at its default."""
        item = page["fields"].get(fid)
        try:
            if item is None:
                raise Refused(f"no field {fid} in {page['op']}")
            if item.get("action") in ("preset", "profile"):
                chosen = next((p for p in item.get("presets", []) if p["id"] == text), None)
                if chosen is None:
                    raise Refused(f"no preset {text} in {fid}")
                page["values"].update(chosen.get("values", {}))
                page["values"][fid] = text
                return
            value = schema.typed(item, text)
            if item["kind"] in CHOICE_KINDS and value not in [o["value"] for o in item.get("options", [])]:
                raise Refused(f"{text} is not an answer of {fid}")
            if item["kind"] == "checkboxes":
                keys = [o["value"] for o in item.get("options", [])]
                value = [key for key in keys if key in value]
            page["values"][fid] = value
        except (Refused, ValueError) as bad:
            if strict:
                raise Refused(str(bad))

    def do_open(self, request):
        op = request.get("operation")
        if op not in schema.BY_ID:
            raise Refused(f"unknown operation: {op}")
        fields = schema.fields_of(op)
        page = {"op": op, "fields": fields, "values": {fid: json.loads(json.dumps(item.get("default")))
                                                       for fid, item in fields.items()},
                "mode_field": request.get("mode_field") or "", "mode_value": self.text_of(request.get("mode_value"))}
        if page["mode_field"] and page["mode_field"] not in fields:
            raise Refused(f"no mode field {page['mode_field']} in {op}")
        stored = request.get("stored") or {}
        if not isinstance(stored, dict):
            raise Refused("stored answers are an object")
        # Presets first, so a stored answer changed after its preset keeps its own value.
        for fid in sorted(stored, key=lambda fid: fields.get(fid, {}).get("action") not in ("preset", "profile")):
            if fid in fields and fid != page["mode_field"]:
                self.assign(page, fid, self.text_of(stored[fid]), strict=False)
        if page["mode_field"]:
            self.assign(page, page["mode_field"], page["mode_value"], strict=True)
        self.pages[request.get("page") or op] = page
        return self.state(page)

    def do_set(self, request):
        page = self.page(request)
        fid = request.get("field")
        if fid == page["mode_field"] and self.text_of(request.get("value")) != page["mode_value"]:
            raise Refused(f"{fid} is this page's mode")
        self.assign(page, fid, self.text_of(request.get("value")), strict=True)
        return self.state(page)

    def do_reset(self, request):
        page = self.page(request)
        page["values"] = {fid: json.loads(json.dumps(item.get("default"))) for fid, item in page["fields"].items()}
        if page["mode_field"]:
            page["values"][page["mode_field"]] = page["mode_value"]
        return self.state(page)

    @staticmethod
    def point(text):
        """A timecode as the window writes it when it reads as one; other text stays as typed,
        and the run refuses it."""
        try:
            seconds = base.seconds_of(text)
        except ValueError:
            return text
        return "" if seconds is None else base.timecode(seconds)

    def do_click(self, request):
        page = self.page(request)
        action, args = request.get("action"), request.get("args") or []
        values = page["values"]
        if request.get("field") != "trim_rows" or "trim_rows" not in page["fields"]:
            raise Refused(f"nothing to click in {request.get('field')}")
        rows, points = values.setdefault("trim_rows", []), values.setdefault("trim_points", [])
        if action == "add_row":
            if values.get("trim_action") == "split":
                if (points and not points[-1].strip()) or not points or len(points) >= TRIM_MAX_POINTS:
                    raise Refused("a new split point needs the last one filled, and at most 30")
                points.append("")
            else:
                if len(rows) + 1 >= TRIM_MAX_ROWS:
                    raise Refused("at most 20 pieces")
                rows.append({"start": "", "end": ""})
        elif action == "point":
            if len(args) != 3 or not isinstance(args[0], int) or args[1] not in ("start", "end"):
                raise Refused("point wants [row, \"start\"|\"end\", text]")
            index, which, text = args[0], args[1], self.point(str(args[2]))
            if index == 0:
                values["trim_" + which] = text
            elif 1 <= index <= len(rows):
                rows[index - 1][which] = text
            else:
                raise Refused(f"no row {index}")
        elif action == "split_point":
            if len(args) != 2 or not isinstance(args[0], int):
                raise Refused("split_point wants [index, text]")
            index, text = args[0], self.point(str(args[1]))
            if 0 <= index < len(points):
                points[index] = text
            elif index == len(points) and len(points) < TRIM_MAX_POINTS:
                points.append(text)
            else:
                raise Refused(f"no split point {index}")
        else:
            raise Refused(f"unknown action: {action}")
        return self.state(page)

    def chosen_file(self, page):
        """The file the page works on: its trim file, or the first media file of the source."""
        names = self.media()
        pick = next((page["values"].get(fid) for fid, item in page["fields"].items()
                     if item["kind"] in ("trim_file_pick", "file_badge")), "")
        name = pick if pick in names else (names[0] if names else "")
        if not name:
            raise Refused("no video or sound in the source: " + self.source)
        return self.media_path(name)

    def do_ask(self, request):
        page = self.page(request)
        what = request.get("what")
        if what not in ("take", "probe"):
            raise Refused(f"nothing to ask about {what}")
        path = self.chosen_file(page)
        try:
            info = base.probe(path)
        except Exception as failure:
            if what == "probe":
                raise Refused(f"ffprobe: {failure}")
            info = {}
        if what == "probe":
            return {"ok": True, "file": os.path.basename(path), "rows": base.facts(info, path)}
        kind, seconds, frame = base.take_facts(info) if info else (schema.kind_of(path), 0.0, 0.0)
        answer = {"ok": True, "path": path, "name": os.path.basename(path), "kind": kind, "seconds": seconds}
        if frame:
            answer["frame"] = frame
        return answer

    def do_lut_pin(self, request):
        page = self.page(request)
        path = request.get("value")
        if not isinstance(path, str) or path not in self.luts():
            raise Refused(f"no such LUT: {path}")
        pins = [p for p in self.pins() if p != path]
        if request.get("pinned"):
            pins.append(path)
        base.write_json(PINS, pins)
        return self.state(page)

    def do_lut_add(self, request):
        page = self.page(request)
        added = 0
        base.ensure(base.LUTS)
        if request.get("folder"):
            folder = os.path.abspath(request["folder"])
            if not os.path.isdir(folder):
                raise Refused("the folder does not exist: " + folder)
            into = os.path.join(base.LUTS, os.path.basename(folder.rstrip(os.sep)))
            for where, dirs, names in os.walk(folder):
                for name in names:
                    if name.lower().endswith(schema.LUT_TYPES):
                        dest = os.path.join(into, os.path.relpath(where, folder), name)
                        base.ensure(os.path.dirname(dest))
                        shutil.copy2(os.path.join(where, name), dest)
                        added += 1
        else:
            files = request.get("files")
            if not isinstance(files, list):
                raise Refused("lut_add wants files or a folder")
            for path in files:
                if isinstance(path, str) and path.lower().endswith(schema.LUT_TYPES) and os.path.isfile(path):
                    shutil.copy2(path, os.path.join(base.LUTS, os.path.basename(path)))
                    added += 1
        answer = self.state(page)
        answer["added"] = added
        return answer

    def do_folders(self, request):
        source, target = request.get("source"), request.get("target")
        if not isinstance(source, str) or not isinstance(target, str):
            raise Refused("folders wants source and target")
        self.source, self.target = source, target
        base.write_json(base.ROUTE, {"source": source, "target": target})
        return {"ok": True}

    def answer(self, line):
        try:
            request = json.loads(line)
            if not isinstance(request, dict):
                raise Refused("a request is a JSON object")
            handler = getattr(self, "do_" + str(request.get("do")), None)
            if handler is None:
                raise Refused(f"unknown request: {request.get('do')}")
            return handler(request)
        except Refused as bad:
            return {"ok": False, "error": str(bad)}
        except ValueError as bad:
            return {"ok": False, "error": f"not JSON: {bad}"}
        except Exception as failure:  # the server stays up whatever one request does
            return {"ok": False, "error": f"{type(failure).__name__}: {failure}"}


def serve():
    server = Server()
    for line in sys.stdin:
        if not line.strip():
            continue
        sys.stdout.write(json.dumps(server.answer(line), ensure_ascii=False) + "\n")
        sys.stdout.flush()
    return 0
