/*
 * Holds one start: exe, argument list, folder and line, each empty rather than null.
 */
using System.Collections.Generic;

namespace ZalbeTia.Core;

public sealed class Launch
{
    public string Exe { get; init; } = "";
    public List<string> Args { get; init; } = new();
    public string Folder { get; init; } = "";
    public string Line { get; init; } = "";
}
