/*
 * Reads what a process prints as lines, each in the code page it was written in. Windows programs
 * print UTF-8, the ANSI page (windows-1251 or -1252) or the console's OEM page (CP866), sometimes
 * within one run, and a few (wmic) UTF-16: so the stream is taken as raw bytes, UTF-16 is told once
 * from its start (its mark, or the zero bytes of its ASCII), and every other line is decoded by
 * its own bytes: UTF-8 when it reads as UTF-8, else the page among 1251, 866 and 1252 in which it
 * reads as the most plausible text. Lines end at CR, LF or CR LF.
 */
using System.Text;

namespace ZalbeTia.Core;

public static class OutputText
{
    static readonly Encoding Utf8 = new UTF8Encoding(false, false);

    static readonly Encoding[] Pages = Load();

    static Encoding[] Load()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return [Encoding.GetEncoding(1251), Encoding.GetEncoding(866), Encoding.GetEncoding(1252)];
    }

    /// Reads the stream to its end, giving each line as soon as it is complete. A last line
    /// without its end is given at the end; a final line end adds no empty line.
    public static void Read(Stream stream, Action<string> line)
    {
        byte[] chunk = new byte[8192];
        List<byte> held = [];
        bool? wide = null;  // UTF-16, once known
        bool carriage = false;
        int start = 0, scan = 0;
        Encoding? last = null;

        void Give(int end)
        {
            byte[] bytes = held.GetRange(start, end - start).ToArray();
            line(wide == true ? Encoding.Unicode.GetString(bytes) : Decode(bytes, ref last));
        }

        for (int got; (got = stream.Read(chunk, 0, chunk.Length)) > 0 || wide != null || held.Count > 0;)
        {
            bool end = got == 0;
            held.AddRange(chunk.AsSpan(0, got));

            if (wide == null)
            {
                if (!Known(held, end, out bool utf16, out int mark))
                    continue;
                wide = utf16;
                start = scan = mark;
            }

            int unit = wide == true ? 2 : 1;
            for (; scan + unit <= held.Count; scan += unit)
            {
                int sign = unit == 2 ? held[scan] | held[scan + 1] << 8 : held[scan];
                if (sign is not ('\r' or '\n'))
                {
                    carriage = false;
                    continue;
                }
                if (!(sign == '\n' && carriage))
                    Give(scan);
                carriage = sign == '\r';
                start = scan + unit;
            }

            if (end)
            {
                if (scan > start)
                    Give(scan);
                return;
            }

            // what is given goes; a line being written stays
            held.RemoveRange(0, start);
            scan -= start;
            start = 0;
        }
    }

    /// Whether the start of the stream tells UTF-16 yet, and how long its mark is. Told once the
    /// byte after the first line end is there (UTF-16's line end is CR 0 or LF 0, so a first line
    /// of Cyrillic alone shows its zero byte only there), or at the end.
    static bool Known(List<byte> held, bool end, out bool utf16, out int mark)
    {
        utf16 = false;
        mark = 0;
        int cut = held.FindIndex(sign => sign is (byte)'\r' or (byte)'\n');
        if (!end && (cut < 0 || cut + 1 >= held.Count))
            return false;

        if (held.Count >= 2 && held[0] == 0xFF && held[1] == 0xFE)
        {
            utf16 = true;
            mark = 2;
        }
        else if (held.Count >= 3 && held[0] == 0xEF && held[1] == 0xBB && held[2] == 0xBF)
            mark = 3;
        else
            // UTF-8 and the one-byte pages never hold a zero byte; UTF-16's ASCII does, in its high half
            utf16 = Enumerable.Range(0, held.Count / 2).Any(pair => held[pair * 2 + 1] == 0);
        return true;
    }

    /// One line's bytes as text. A line that is not UTF-8 (or is UTF-8 with a stray wrong byte
    /// among many right ones) takes the page it reads best in; a tie goes to the page of the last
    /// such line, then to 1251.
    static string Decode(byte[] bytes, ref Encoding? last)
    {
        var (right, wrong) = Utf8Sequences(bytes);
        if (wrong == 0 || right >= 4 * wrong)
            return Utf8.GetString(bytes);

        Encoding? best = null;
        string bestText = "";
        int bestScore = int.MinValue;
        Encoding? before = last;
        foreach (Encoding page in Pages.OrderBy(page => page == before ? 0 : 1))
        {
            string text = page.GetString(bytes);
            int score = Plausible(text);
            if (score > bestScore)
            {
                (best, bestText, bestScore) = (page, text, score);
            }
        }
        last = best;
        return bestText;
    }

    /// How many multibyte UTF-8 sequences read right, and how many bytes do not read.
    static (int Right, int Wrong) Utf8Sequences(byte[] bytes)
    {
        int right = 0, wrong = 0;
        for (int at = 0; at < bytes.Length;)
        {
            byte lead = bytes[at];
            int follow = lead < 0x80 ? 0 : lead is >= 0xC2 and <= 0xDF ? 1 : lead is >= 0xE0 and <= 0xEF ? 2 : lead is >= 0xF0 and <= 0xF4 ? 3 : -1;
            int count = 0;
            while (follow > 0 && count < follow && at + 1 + count < bytes.Length && (bytes[at + 1 + count] & 0xC0) == 0x80)
                count++;
            if (follow == 0)
                at++;
            else if (follow > 0 && count == follow)
            {
                right++;
                at += follow + 1;
            }
            else
            {
                wrong++;
                at++;
            }
        }
        return (right, wrong);
    }

    /// Letters that make up most of Russian text.
    const string Common = "оеаинтсрвлкмдпуОЕАИНТСРВЛКМДПУ";

    /// How much a decoding reads like text: Russian letters count for it (the common ones more,
    /// a letter thrice in a row against it), accented Latin letters count for it when a word is
    /// mostly plain Latin, and against it when they make up most of the word; a word mixing
    /// Cyrillic and Latin, a Cyrillic letter Russian has not, a box-drawing sign against a letter,
    /// rare signs and control characters count against it.
    static int Plausible(string text)
    {
        int score = 0;
        for (int at = 0; at < text.Length;)
        {
            char sign = text[at];
            if (!char.IsLetter(sign))
            {
                bool besideLetter = (at > 0 && char.IsLetter(text[at - 1])) || (at + 1 < text.Length && char.IsLetter(text[at + 1]));
                score += sign switch
                {
                    < ' ' and not '\t' or >= '\u007f' and <= '\u009f' or '\uFFFD' => -5,
                    >= '\u2500' and <= '\u259f' => besideLetter ? -3 : 0,
                    < '\u007f' or '—' or '–' or '«' or '»' or '„' or '“' or '”' or '‘' or '’' or '…' or '№' or '°' or '·' or '\u00a0' => 0,
                    _ => -1,
                };
                at++;
                continue;
            }

            int from = at;
            while (at < text.Length && char.IsLetter(text[at]))
                at++;
            string word = text[from..at];
            int cyrillic = word.Count(letter => letter is >= '\u0400' and <= '\u04ff');
            int accented = word.Count(letter => letter > '\u007f' && letter < '\u0400');
            if (cyrillic > 0 && cyrillic < word.Length)
                score -= 2 * word.Length;
            else if (cyrillic > 0)
                for (int index = 0; index < word.Length; index++)
                {
                    char letter = word[index];
                    bool russian = letter is >= 'А' and <= 'я' or 'Ё' or 'ё';
                    bool thrice = index >= 2 && word[index - 1] == letter && word[index - 2] == letter;
                    score += !russian ? -2 : thrice ? -3 : Common.Contains(letter) ? 2 : 1;
                }
            else if (accented > 0 && word.Length >= 2)
                score += accented * 2 > word.Length ? -2 * accented : accented;
        }
        return score;
    }
}
