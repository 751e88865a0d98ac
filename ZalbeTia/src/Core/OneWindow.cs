/*
 * One window per user. The first start takes an exclusive lock on a file in the temp folder named
 * after the program and the user, and holds it open for the life of the process; a second start
 * finds the file locked and steps aside. The system lets the lock go when the process ends, however
 * it ends, so a crash never leaves a stale claim behind.
 */
namespace ZalbeTia.Core;

public static class OneWindow
{
    /// <summary>The held lock files, kept open (and so locked) until the process ends.</summary>
    static readonly List<FileStream> Held = new();

    /// <summary>True when this process is now the one window under that name for this user.</summary>
    public static bool Claim(string name)
    {
        var file = Path.Combine(Path.GetTempPath(), $"{name}-{Environment.UserName}.lock");
        try
        {
            Held.Add(new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
