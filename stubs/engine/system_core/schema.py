"""Stands in for the program's console command (media_cli.cmd): the description it gives of itself.

The sections, their pages, the SERVICE, СВЕДЕНИЯ and own operations, the buttons beside fields,
the paste fields and every operation with its fields, in the snake_case shape Core/Described.cs
reads. Between them the operations use every field kind Views/Form.cs draws. The form server and
the runs read the same fields, so a default or an option is said once, here.
"""
import json
import os

# Media kinds by file extension: what storage, trim and the catalogues count as media.
KINDS = {
    "video": {".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".mts", ".m2ts", ".ts", ".mxf", ".wmv", ".flv", ".mpg", ".mpeg"},
    "audio": {".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wma", ".aiff", ".aif", ".ac3"},
    "image": {".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".webp", ".heic", ".dng", ".gif"},
    "subtitles": {".srt", ".ass", ".ssa", ".vtt", ".sub"},
}
LUT_TYPES = (".cube", ".3dl", ".lut")


def kind_of(name):
    """The media kind of a file name, or "" for anything else."""
    ext = os.path.splitext(name)[1].lower()
    for kind, exts in KINDS.items():
        if ext in exts:
            return kind
    return ""


def opt(value, label, label_ru, tip="", tip_ru="", tone=""):
    """One answer a selector offers."""
    item = {"value": value, "label": label, "label_ru": label_ru}
    if tip:
        item["tooltip"], item["tooltip_ru"] = tip, tip_ru
    if tone:
        item["tone"] = tone
    return item


def preset(pid, label, label_ru, values, tip="", tip_ru="", tone="", group="", group_label="", group_label_ru=""):
    """A named answer-set: `values` are the fields it fills."""
    return {"id": pid, "label": label, "label_ru": label_ru, "tooltip": tip, "tooltip_ru": tip_ru,
            "tone": tone, "group": group, "group_label": group_label, "group_label_ru": group_label_ru,
            "values": values}


def field(fid, kind, block, label, label_ru, hint="", hint_ru="", **more):
    """One field; `more` carries default, options, presets, min/max/step and any extra member."""
    item = {"id": fid, "kind": kind, "section": block, "label": label, "label_ru": label_ru,
            "hint": hint, "hint_ru": hint_ru}
    item.update(more)
    return item


def node(oid, title, title_ru, about, about_ru, kind, fields=()):
    return {"id": oid, "title": title, "title_ru": title_ru, "description": about,
            "description_ru": about_ru, "kind": kind, "runs": True, "fields": list(fields)}


OPERATIONS = [
    node("storage_run", "Copy or move media", "Копировать или перенести медиа",
         "Copies or moves the media files of the source into the target.",
         "Копирует или переносит медиафайлы из источника в назначение.", "storage", [
             field("storage_action", "radio", "workflow", "Action", "Действие", default="copy", options=[
                 opt("copy", "Copy", "Копировать", "The source stays as it is.", "Источник остаётся как был.", "copy"),
                 opt("move", "Move", "Перенести", "Files leave the source.", "Файлы уходят из источника.", "utility")]),
             field("media_kinds", "checkboxes", "source", "Media kinds", "Виды медиа",
                   "Only files of the ticked kinds are taken.", "Берутся только файлы отмеченных видов.",
                   default=["video", "audio", "image"], options=[
                       opt("video", "Video", "Видео", tone="lossy"), opt("audio", "Audio", "Звук", tone="lossy"),
                       opt("image", "Images", "Изображения", tone="plain"),
                       opt("subtitles", "Subtitles", "Субтитры", tone="utility")]),
             field("name_filter", "text", "source", "Name mask", "Маска имени",
                   "Shell-style mask, for example *.mp4; empty takes every name.",
                   "Маска вида *.mp4; пусто - любые имена.", default="", placeholder="*.mp4"),
             field("single_file", "file", "source", "One file", "Один файл",
                   "A single file to take instead of the whole source.",
                   "Один файл вместо всего источника.", default="", placeholder="C:\\Media\\clip.mp4"),
             field("folder_layout", "select", "options", "Folders", "Папки", default="keep", options=[
                 opt("keep", "Keep subfolders", "Сохранить подпапки"),
                 opt("flat", "All into one folder", "Всё в одну папку")]),
             field("overwrite", "checkbox", "options", "Overwrite", "Перезаписывать",
                   "A file of the same name in the target is replaced.",
                   "Файл с тем же именем в назначении заменяется.", default=False),
             field("skip_same", "checkbox", "options", "Skip same size", "Пропускать одинаковые",
                   "A file already in the target with the same size is left alone.",
                   "Файл, который уже есть в назначении того же размера, не трогается.", default=True),
             field("chunk_mib", "number", "run", "Chunk, MiB", "Порция, МиБ",
                   "How much is copied between two looks at the stop button.",
                   "Сколько копируется между двумя проверками кнопки СТОП.",
                   default=4, min=1, max=64, step=1, whole=True, advanced=True),
         ]),
    node("storage_list", "List media", "Опись медиа",
         "Lists the media of the source with sizes and durations.",
         "Перечисляет медиа источника с размерами и длительностью.", "storage", [
             field("list_depth", "integer", "options", "Depth", "Глубина",
                   "How many folder levels down; 0 is all.", "Сколько уровней вглубь; 0 - все.",
                   default=0, min=0, max=20, step=1, whole=True),
             field("list_durations", "checkbox", "options", "Durations (ffprobe)", "Длительность (ffprobe)",
                   default=True),
         ]),
    node("convert_run", "Convert", "Преобразовать",
         "Remuxes, extracts sound or re-encodes the media of the source into the target with ffmpeg.",
         "Перепаковывает, извлекает звук или перекодирует медиа источника в назначение через ffmpeg.",
         "encode", [
             field("convert_mode", "radio", "workflow", "Mode", "Режим", default="remux", options=[
                 opt("remux", "Remux", "Перепаковка", tone="copy"), opt("audio", "Sound", "Звук", tone="lossy"),
                 opt("video", "Re-encode", "Перекодирование", tone="lossy")]),
             field("remux_format", "remux_format", "format", "Container", "Контейнер",
                   "The streams are copied as they are into the new container.",
                   "Потоки копируются как есть в новый контейнер.", default="mkv", modes=["remux"], options=[
                       opt("mp4", "MP4", "MP4", tone="copy"), opt("mkv", "MKV", "MKV", tone="copy"),
                       opt("mov", "MOV", "MOV", tone="copy")]),
             field("faststart", "checkbox", "format", "Index at the start", "Индекс в начале",
                   "MP4/MOV: the index goes first, so playback starts before the download ends.",
                   "MP4/MOV: индекс в начале файла, просмотр начинается до конца загрузки.",
                   default=True, modes=["remux"]),
             field("audio_profile", "profile_buttons", "preset", "Profile", "Профиль", action="preset",
                   default="music", modes=["audio"], presets=[
                       preset("voice", "Voice", "Голос", {"audio_codec": "aac", "audio_bitrate": 96},
                              "AAC 96 kbit/s", "AAC 96 кбит/с", "lossy", "lossy", "Compressed", "Сжатие"),
                       preset("music", "Music", "Музыка", {"audio_codec": "aac", "audio_bitrate": 256},
                              "AAC 256 kbit/s", "AAC 256 кбит/с", "lossy", "lossy", "Compressed", "Сжатие"),
                       preset("podcast", "Podcast", "Подкаст", {"audio_codec": "mp3", "audio_bitrate": 128},
                              "MP3 128 kbit/s", "MP3 128 кбит/с", "lossy", "lossy", "Compressed", "Сжатие"),
                       preset("archive", "Archive", "Архив", {"audio_codec": "flac", "audio_bitrate": 0},
                              "FLAC, nothing lost", "FLAC без потерь", "lossless", "exact", "Exact", "Без потерь"),
                       preset("studio", "Studio", "Студия", {"audio_codec": "pcm", "audio_bitrate": 0},
                              "WAV PCM", "WAV PCM", "uncompressed", "exact", "Exact", "Без потерь")]),
             field("audio_codec", "select", "codecs", "Codec", "Кодек", default="aac", modes=["audio"], options=[
                 opt("aac", "AAC", "AAC", tone="lossy"), opt("mp3", "MP3", "MP3", tone="lossy"),
                 opt("opus", "Opus", "Opus", tone="lossy"), opt("flac", "FLAC", "FLAC", tone="lossless"),
                 opt("pcm", "WAV", "WAV", tone="uncompressed")]),
             field("audio_bitrate", "int", "codecs", "Bitrate, kbit/s", "Битрейт, кбит/с",
                   "Ignored by FLAC and WAV.", "FLAC и WAV его не используют.",
                   default=256, min=0, max=512, step=32, whole=True, modes=["audio"]),
             field("volume_db", "float", "audio", "Volume, dB", "Громкость, дБ",
                   "Added to the sound's level; 0 leaves it.", "Прибавка к уровню звука; 0 - как есть.",
                   default=0, min=-30, max=30, step=0.5, modes=["audio"]),
             field("video_profile", "profile_select", "preset", "Profile", "Профиль", action="profile",
                   default="balanced", modes=["video"], presets=[
                       preset("fast", "Fast", "Быстро", {"video_crf": 26, "video_speed": "veryfast"},
                              "Quick, larger files", "Быстро, файлы крупнее", "lossy"),
                       preset("balanced", "Balanced", "Равновесие", {"video_crf": 22, "video_speed": "medium"},
                              "The usual middle", "Обычная середина", "default"),
                       preset("small", "Small", "Компактно", {"video_crf": 28, "video_speed": "slow"},
                              "Slower, smaller files", "Дольше, файлы меньше", "lossy")]),
             field("video_crf", "int", "encoding", "Quality (CRF)", "Качество (CRF)",
                   "Lower is better and larger.", "Меньше - лучше и крупнее.",
                   default=22, min=0, max=51, step=1, whole=True, modes=["video"]),
             field("video_encoder", "select", "encoding", "Encoder", "Кодер",
                   "Encoders this ffmpeg lacks stay greyed.", "Кодеры, которых нет в этом ffmpeg, серые.",
                   default="libx264", modes=["video"], options=[
                       opt("libx264", "H.264", "H.264", tone="lossy"), opt("libx265", "H.265", "H.265", tone="lossy"),
                       opt("libvpx-vp9", "VP9", "VP9", tone="lossy"), opt("libsvtav1", "AV1", "AV1", tone="lossy"),
                       opt("mpeg4", "MPEG-4", "MPEG-4", tone="lossy")]),
             field("video_speed", "select", "encoding", "Speed", "Скорость", default="medium", modes=["video"],
                   options=[opt("veryfast", "Very fast", "Очень быстро"), opt("medium", "Medium", "Средне"),
                            opt("slow", "Slow", "Медленно")]),
             field("video_height", "select", "format", "Height", "Высота", default="keep", modes=["video"], options=[
                 opt("keep", "As is", "Как есть"), opt("2160", "2160", "2160"), opt("1080", "1080", "1080"),
                 opt("720", "720", "720"), opt("480", "480", "480")]),
             field("video_audio", "radio", "audio", "Sound", "Звук", default="copy", modes=["video"], options=[
                 opt("copy", "Copy", "Копировать", tone="copy"), opt("aac", "AAC", "AAC", tone="lossy"),
                 opt("none", "None", "Без звука", tone="utility")]),
             field("name_suffix", "text", "package", "Name suffix", "Приставка к имени",
                   "Added to each result's name before its extension.",
                   "Добавляется к имени результата перед расширением.", default="", placeholder="_new",
                   advanced=True),
             field("threads", "number", "package", "Threads", "Потоки",
                   "ffmpeg's threads; 0 lets it choose.", "Потоки ffmpeg; 0 - на его выбор.",
                   default=0, min=0, max=64, step=1, whole=True, advanced=True),
         ]),
    node("trim_run", "Trim", "Обрезка",
         "Keeps, cuts out or splits pieces of the chosen file with ffmpeg.",
         "Оставляет, вырезает или делит куски выбранного файла через ffmpeg.", "encode", [
             field("trim_file_pick", "trim_file_pick", "source", "File", "Файл",
                   "The media files of the source.", "Медиафайлы источника.", default=""),
             field("player_transport", "player_transport", "source", "Player", "Плеер", default="", options=[
                 opt("open", "Open", "Открыть", "mpv plays the chosen file.", "mpv играет выбранный файл."),
                 opt("both", "IN+OUT from A-B", "IN+OUT из A-B", "The player's A-B loop into the last row.",
                     "Петля A-B плеера - в последнюю строку."),
                 opt("mark_in", "IN = position", "IN = позиция", "The player's position as IN.", "Позиция плеера - как IN."),
                 opt("mark_out", "OUT = position", "OUT = позиция", "The player's position as OUT.", "Позиция плеера - как OUT."),
                 opt("take_a", "Point = A", "Точка = A", "The loop's A as the next split point.",
                     "A петли - следующая точка деления."),
                 opt("mark_point", "Point = position", "Точка = позиция", "The player's position as the next split point.",
                     "Позиция плеера - следующая точка деления."),
                 opt("close", "Close", "Закрыть", "Closes the player.", "Закрывает плеер.")]),
             field("trim_action", "radio", "workflow", "Action", "Действие", default="keep", options=[
                 opt("keep", "Keep pieces", "Оставить куски", "Each IN-OUT piece becomes a file.",
                     "Каждый кусок IN-OUT становится файлом.", "copy"),
                 opt("cut", "Cut out", "Вырезать", "The pieces are cut out, the rest is joined.",
                     "Куски вырезаются, остальное склеивается.", "utility"),
                 opt("split", "Split", "Разрезать", "The file is split at the points.",
                     "Файл делится в точках.", "plain")]),
             field("trim_start", "text", "workflow", "IN", "IN", "Where a piece starts; empty is the start.",
                   "Где кусок начинается; пусто - с начала.", default="", placeholder="00:00:05,000", drawn_by="trim_rows"),
             field("trim_end", "text", "workflow", "OUT", "OUT", "Where a piece ends; empty is the end.",
                   "Где кусок кончается; пусто - до конца.", default="", placeholder="00:01:30,000", drawn_by="trim_rows"),
             field("trim_rows", "trim_rows", "workflow", "Pieces", "Куски", default=[],
                   add_tooltip="Another IN-OUT row", add_tooltip_ru="Ещё одна строка IN-OUT",
                   point_tooltip="A split point, hh:mm:ss,mmm", point_tooltip_ru="Точка деления, чч:мм:сс,ммм",
                   add_point_tooltip="Another split point", add_point_tooltip_ru="Ещё одна точка деления"),
             field("trim_points", "timecodes", "workflow", "Split points", "Точки деления", default=[],
                   drawn_by="trim_rows"),
             field("trim_exact", "checkbox", "options", "Exact to the frame", "Точно по кадру",
                   "Re-encodes the pieces; without it the cut falls on the nearest key frame and nothing is re-encoded.",
                   "Перекодирует куски; без этого рез ложится на ближайший ключевой кадр, и ничего не перекодируется.",
                   default=False),
         ]),
    node("color_run", "LUT", "LUT",
         "Applies a LUT to the videos of the source, with a gamma step before it, into the target.",
         "Накладывает LUT на видео источника, с шагом гаммы перед ним, в назначение.", "encode", [
             field("script_preset", "profile_select", "preset", "Footage", "Материал", action="preset",
                   default="rec709", presets=[
                       preset("rec709", "Rec.709", "Rec.709", {"pre_gamma": "none"}, "Plain video", "Обычное видео", "default"),
                       preset("camera_24", "Camera 2.4", "Камера 2.4", {"pre_gamma": "g24_22"},
                              "Footage graded for gamma 2.4", "Материал под гамму 2.4", "plain"),
                       preset("hdr", "HDR", "HDR", {"pre_gamma": "hdr"}, "HDR to SDR first", "Сначала HDR в SDR", "utility")]),
             field("lut", "lut_select", "color", "LUT", "LUT", "The LUTs folder of the program.",
                   "Папка LUTs программы.", default=""),
             field("pre_gamma", "select", "color", "Gamma before the LUT", "Gamma до LUT", default="none", options=[
                 opt("none", "None", "Нет"), opt("g22_24", "2.2 → 2.4", "2.2 → 2.4"), opt("g24_22", "2.4 → 2.2", "2.4 → 2.2"),
                 opt("g24_26", "2.4 → 2.6", "2.4 → 2.6"), opt("hdr", "HDR → SDR", "HDR → SDR")]),
             field("lut_crf", "int", "encoding", "Quality (CRF)", "Качество (CRF)", default=18, min=0, max=51,
                   step=1, whole=True, advanced=True),
         ]),
    node("components_check", "Check components", "Проверить компоненты",
         "Reads the versions of Python, ffmpeg, ffprobe, mpv and BriterelPs on this machine afresh.",
         "Заново читает версии Python, ffmpeg, ffprobe, mpv и BriterelPs на этой машине.", "service"),
    node("hardware_check", "Hardware capabilities", "Возможности оборудования",
         "Tries every encoder on a short test picture and keeps the answer for the ABOUT sheet.",
         "Пробует каждый кодер на коротком тестовом кадре и сохраняет ответ для листа ABOUT.", "service"),
    node("details_probe", "Source details", "Сведения об источнике",
         "What ffprobe knows about each media file of the source.",
         "Что ffprobe знает о каждом медиафайле источника.", "details"),
    node("report_write", "Folders report", "Отчёт о папках",
         "Writes a report of the source and the target into the report folder.",
         "Пишет отчёт об источнике и назначении в папку report.", "own"),
]

SECTIONS = [
    {"id": "storage", "title": "Storage", "title_ru": "Хранилище", "icon": "folder",
     "about": "Copy, move and list the media of the source.", "about_ru": "Копировать, переносить и описывать медиа источника.",
     "op": "storage_run", "mode_field": "", "blocks_last": ["run"],
     "modes": [{"op": "storage_run", "field": "", "value": None, "title": "Copy or move", "title_ru": "Копировать или перенести", "icon": "copy"},
               {"op": "storage_list", "field": "", "value": None, "title": "List", "title_ru": "Опись", "icon": "list"}]},
    {"id": "convert", "title": "Convert", "title_ru": "Преобразование", "icon": "film",
     "about": "One operation, three modes: remux, sound, re-encode.", "about_ru": "Одна операция, три режима: перепаковка, звук, перекодирование.",
     "op": "convert_run", "mode_field": "convert_mode", "blocks_last": ["package"],
     "modes": [{"op": "convert_run", "field": "convert_mode", "value": "remux", "title": "Remux", "title_ru": "Перепаковка", "icon": "copy"},
               {"op": "convert_run", "field": "convert_mode", "value": "audio", "title": "Sound", "title_ru": "Звук", "icon": "audio-lines"},
               {"op": "convert_run", "field": "convert_mode", "value": "video", "title": "Re-encode", "title_ru": "Перекодирование", "icon": "film"}]},
    {"id": "trim", "title": "Trim", "title_ru": "Обрезка", "icon": "film",
     "about": "Pieces of one file: keep, cut out or split, with the player.", "about_ru": "Куски одного файла: оставить, вырезать или разделить, с плеером.",
     "op": "trim_run", "mode_field": "", "blocks_last": [],
     "modes": [{"op": "trim_run", "field": "", "value": None, "title": "Trim", "title_ru": "Обрезка", "icon": "film"}]},
    {"id": "color", "title": "Colour", "title_ru": "Цвет", "icon": "file-image",
     "about": "A LUT over the videos of the source.", "about_ru": "LUT поверх видео источника.",
     "op": "color_run", "mode_field": "", "blocks_last": [],
     "modes": [{"op": "color_run", "field": "", "value": None, "title": "LUT", "title_ru": "LUT", "icon": "file-image"}]},
]

LAYOUT_LISTS = {
    "service": ["components_check", "hardware_check"],
    "details": ["details_probe"],
    "own": ["report_write"],
    "buttons": [{"op": "hardware_check", "beside": "video_encoder", "icon": "scan-search", "words": False}],
    "paste": ["single_file"],
}

BY_ID = {item["id"]: item for item in OPERATIONS}


def fields_of(op):
    """The fields of an operation, by id, in their order."""
    return {f["id"]: f for f in BY_ID[op]["fields"]} if op in BY_ID else {}


def folders(root):
    """The program's folders under its root."""
    return {"root": root, "input": os.path.join(root, "input"), "output": os.path.join(root, "output"),
            "logs": os.path.join(root, "logs"), "report": os.path.join(root, "report"),
            "config": os.path.join(root, "config")}


def describe(root, version):
    """The whole description as one JSON-ready object."""
    layout = {"sections": SECTIONS}
    layout.update(LAYOUT_LISTS)
    return {"version": version, "paths": folders(root), "layout": layout,
            "operations": {item["id"]: item for item in OPERATIONS}, "plans": []}


NUMBER_KINDS = ("number", "int", "integer", "float")


def typed(item, text):
    """A field's answer from its text, in the field's own type; bad text raises ValueError."""
    kind = item.get("kind", "")
    if kind in NUMBER_KINDS:
        try:
            number = float(str(text).strip().replace(",", "."))
        except ValueError:
            raise ValueError(f"{item['id']}: not a number: {text}") from None
        if number != number or number in (float("inf"), float("-inf")):
            raise ValueError("not a number: " + str(text))
        if "min" in item:
            number = max(number, item["min"])
        if "max" in item:
            number = min(number, item["max"])
        # A whole number is written without a fraction, as the window's number box writes it.
        whole = kind in ("int", "integer") or item.get("whole") or number.is_integer()
        return int(round(number)) if whole else number
    if kind == "checkbox":
        if text in ("true", "false"):
            return text == "true"
        raise ValueError("not true or false: " + str(text))
    if kind in ("checkboxes", "timecodes"):
        return [part for part in str(text).split("\n") if part]
    if kind == "trim_rows":
        # The rows as the window sends them: one JSON object a line (or one JSON list).
        text = str(text).strip()
        rows = json.loads(text) if text.startswith("[") else [json.loads(line) for line in text.splitlines() if line.strip()]
        if not all(isinstance(row, dict) for row in rows):
            raise ValueError("a trim row is an object {start, end}")
        return [{"start": str(row.get("start", "")), "end": str(row.get("end", ""))} for row in rows]
    return str(text)


def answers(op, sets):
    """Every field of an operation: its default, or the text given with --set in the field's type.
    Names the operation does not have come back in the second list."""
    known = fields_of(op)
    values = {fid: item.get("default") for fid, item in known.items()}
    unknown = []
    for name, text in sets.items():
        if name in known:
            values[name] = typed(known[name], text)
        else:
            unknown.append(name)
    return values, unknown
