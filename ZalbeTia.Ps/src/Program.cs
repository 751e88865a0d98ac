/*
 * Starts the PowerShell host with the command-line arguments; its result becomes the process exit
 * code.
 */
using Microsoft.PowerShell;

namespace ZalbeTia.Ps;

internal static class Program
{
    private static int Main(string[] args)
    {
        return UnmanagedPSEntry.Start(args, args.Length);
    }
}
