namespace ZalbeTia.Core;

public sealed class PathHistory
{
    public static Action<string>? Said;
    public PathHistory(string path) { }
    public bool IsPinned(bool source, string path) => throw new NotImplementedException("issue 6");
    public void EnsureInitial(string defaultSource, string defaultTarget) => throw new NotImplementedException("issue 6");
    public void Remember(bool source, string path) => throw new NotImplementedException("issue 6");
    public int ClearKeepPins() => throw new NotImplementedException("issue 6");
}
