"""Stands in for the program's console command (media_cli.cmd): its commands.

  describe                     the description of the program as one JSON document
  run --operation OP [--source S --target T] [--set NAME=VALUE]...
                               does the operation's work and prints its journal
  form-server                  keeps the pages' answers: one JSON request a line on stdin
  components [--fresh]         the components on this machine as JSON

Python 3 standard library only; ffmpeg and ffprobe where an operation needs them. UTF-8 in and out.
"""
import json
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))

import base  # noqa: E402
import schema  # noqa: E402


def utf8():
    """UTF-8 on every stream, line by line, whatever the locale says."""
    for stream in (sys.stdout, sys.stderr):
        stream.reconfigure(encoding="utf-8", errors="replace", line_buffering=True)
    sys.stdin.reconfigure(encoding="utf-8", errors="replace")


def describe():
    for folder in schema.folders(base.ROOT).values():
        base.ensure(folder)
    print(json.dumps(schema.describe(base.ROOT, base.version()), ensure_ascii=False, indent=1))
    return 0


def run(args):
    op, source, target, sets = "", None, None, {}
    at = 0
    while at < len(args):
        word = args[at]
        value = args[at + 1] if at + 1 < len(args) else None
        if word in ("--operation", "--source", "--target", "--set") and value is None:
            print(f"{word} needs a value", file=sys.stderr)
            return 2
        if word == "--operation":
            op = value
        elif word == "--source":
            source = value
        elif word == "--target":
            target = value
        elif word == "--set":
            name, sign, text = value.partition("=")
            if not sign:
                print(f"--set wants NAME=VALUE, got: {value}", file=sys.stderr)
                return 2
            sets[name] = text
        else:
            print(f"unknown word: {word}", file=sys.stderr)
            return 2
        at += 2 if word.startswith("--") else 1
    import runs
    return runs.run(op, source, target, sets)


def main(argv):
    utf8()
    if not argv or argv[0] in ("-h", "--help", "help"):
        print(__doc__.strip())
        return 0 if argv else 2
    command, rest = argv[0], argv[1:]
    if command == "describe":
        return describe()
    if command == "run":
        return run(rest)
    if command == "form-server":
        import forms
        return forms.serve()
    if command == "components":
        import machine
        print(json.dumps(machine.components("--fresh" in rest), ensure_ascii=False, indent=1))
        return 0
    print(f"unknown command: {command} (describe, run, form-server, components)", file=sys.stderr)
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
