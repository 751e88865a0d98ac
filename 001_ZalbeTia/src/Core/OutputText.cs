namespace ZalbeTia.Core;

public static class OutputText
{
    public static void Read(Stream stream, Action<string> line) => throw new NotImplementedException("issue 3");
}
