namespace ZalbeTia.Core;

public sealed class CommandHistory { }
