using System.Diagnostics;

namespace ZalbeTia.Core;

public static class ChildJob
{
    public static void HoldApart(Process process) { }
}
