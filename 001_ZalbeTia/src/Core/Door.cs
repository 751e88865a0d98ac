namespace ZalbeTia.Core;

public static class Door
{
    public static bool Ready => throw new NotImplementedException("issue 3");
    public static string Trouble => throw new NotImplementedException("issue 3");
    public static Task<(Described? Told, string Trouble)> Describe() => throw new NotImplementedException("issue 3");
    public static Launch Run(string operation, string source, string target, bool bare, IReadOnlyDictionary<string, string>? answers = null) => throw new NotImplementedException("issue 3");
    public static string RunLine(string operation, string source, string target, IReadOnlyDictionary<string, string> answers, bool bare) => throw new NotImplementedException("issue 3");
}

public sealed class DoorEvent { }
