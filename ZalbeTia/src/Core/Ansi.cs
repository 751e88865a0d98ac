/*
 * Reads the colour codes (ANSI SGR, ESC[...m) a console line carries into pieces of text, each with
 * its Hue: the named colours become the theme's own tones (yellow a warning, cyan a head, red bad,
 * green good, blue the speed's tone, grey muted), 256 and 24-bit colours become the xterm colour
 * nearest them, bold, underline and faint are flags. Other escape sequences are dropped. A colour
 * left open at the end of a line goes on into the next, until a reset code or Reset().
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace ZalbeTia.Core;

public sealed class Ansi
{
    /// CSI sequences (colours and cursor moves alike) and OSC ones (window titles, links).
    static readonly Regex Escape = new(@"\x1b\[([0-9;:?]*)[ -/]*([@-~])|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)?|\x1b[@-_]?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// The tone of 30-37 and 90-97 (and of the 256 palette's first 16): black reads as muted,
    /// magenta has no tone of the theme and keeps a colour of its own.
    static readonly string[] Named = ["LogMuted", "LogBad", "LogGood", "LogWarn", "LiveSpeed", "", "LogHead", "LogPlain"];

    static readonly Color Magenta = Color.Parse("#d946ef");

    /// A dimmed colour of its own is drawn at this alpha.
    internal const byte FaintAlpha = 184;

    string? _key;
    Color? _own;
    bool _bold, _underline, _faint;

    /// The line's pieces, each with its tone, and the line as plain text.
    public IReadOnlyList<(string Text, Hue Tone)> Read(string line, out string text)
    {
        List<(string Text, Hue Tone)> pieces = [];
        StringBuilder plain = new();
        int at = 0;

        void Add(string piece)
        {
            if (piece.Length == 0)
                return;
            plain.Append(piece);
            Hue tone = Tone();
            if (pieces.Count > 0 && pieces[^1].Tone == tone)
                pieces[^1] = (pieces[^1].Text + piece, tone);
            else
                pieces.Add((piece, tone));
        }

        foreach (Match code in Escape.Matches(line))
        {
            Add(line[at..code.Index]);
            at = code.Index + code.Length;
            if (code.Groups[2].Value == "m")
                Apply(code.Groups[1].Value);
        }
        Add(line[at..]);

        text = plain.ToString();
        return pieces;
    }

    /// Forgets a colour left open: the next run starts plain.
    public void Reset()
    {
        _key = null;
        _own = null;
        _bold = _underline = _faint = false;
    }

    /// The tone now: a named colour keeps its key and says it is faint; a colour of its own is
    /// drawn fainter instead; faint with no colour is the muted tone.
    Hue Tone()
    {
        if (_own is { } own)
            return new Hue("", _faint ? Color.FromArgb(FaintAlpha, own.R, own.G, own.B) : own, _bold, _underline);
        if (_key is null)
            return new Hue(_faint ? "LogMuted" : "LogPlain", null, _bold, _underline);
        return new Hue(_key, null, _bold, _underline, _faint);
    }

    void Apply(string parameters)
    {
        int[] codes = parameters.Split(';', ':').Select(part => int.TryParse(part, out int code) ? code : 0).ToArray();

        for (int index = 0; index < codes.Length; index++)
        {
            int code = codes[index];
            switch (code)
            {
                case 0: Reset(); break;
                case 1: _bold = true; break;
                case 2: _faint = true; break;
                case 4: _underline = true; break;
                case 22: _bold = _faint = false; break;
                case 24: _underline = false; break;
                case 39: Colour(null, null); break;
                case >= 30 and <= 37: Standard(code - 30); break;
                case >= 90 and <= 97: Standard(code - 90); break;
                case 38 or 48:
                    int? number = null;
                    if (index + 2 < codes.Length && codes[index + 1] == 5)
                    {
                        number = codes[index + 2];
                        index += 2;
                    }
                    else if (index + 4 < codes.Length && codes[index + 1] == 2)
                    {
                        number = Nearest(codes[index + 2], codes[index + 3], codes[index + 4]);
                        index += 4;
                    }
                    // a background is not drawn: only its numbers are skipped
                    if (code == 38 && number is >= 0 and < 16)
                        Standard(number.Value % 8);
                    else if (code == 38 && number is { } chosen && Palette(chosen) is { } colour)
                        Colour(null, colour);
                    break;
            }
        }
    }

    void Standard(int colour)
    {
        if (Named[colour].Length > 0)
            Colour(Named[colour], null);
        else
            Colour(null, Magenta);
    }

    void Colour(string? key, Color? own)
    {
        _key = key;
        _own = own;
    }

    static readonly int[] Levels = [0, 95, 135, 175, 215, 255];

    /// An xterm-256 colour: 16-231 the 6x6x6 cube, 232-255 the greys; the first 16 are reached
    /// through Standard, their bright halves read as the same tones.
    static Color? Palette(int number)
    {
        if (number is < 16 or > 255)
            return null;
        if (number >= 232)
        {
            byte grey = (byte)(8 + 10 * (number - 232));
            return Color.FromRgb(grey, grey, grey);
        }
        number -= 16;
        return Color.FromRgb((byte)Levels[number / 36], (byte)Levels[number / 6 % 6], (byte)Levels[number % 6]);
    }

    /// The xterm-256 colour nearest a 24-bit one (cube and greys, by distance).
    static int Nearest(int red, int green, int blue)
    {
        int best = 16, far = int.MaxValue;
        for (int number = 16; number < 256; number++)
        {
            Color candidate = Palette(number)!.Value;
            int distance = (candidate.R - red) * (candidate.R - red) + (candidate.G - green) * (candidate.G - green) + (candidate.B - blue) * (candidate.B - blue);
            if (distance < far)
            {
                far = distance;
                best = number;
            }
        }
        return best;
    }
}

public enum LogTone { Plain, Muted, Head, Good, Warn, Bad }
