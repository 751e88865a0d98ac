namespace ZalbeTia.Core;

public sealed class Ansi
{
    public IReadOnlyList<(string Text, Hue Tone)> Read(string line, out string text) => throw new NotImplementedException("issue 3");
    public void Reset() { }
}

public enum LogTone { Plain, Muted, Head, Good, Warn, Bad }
