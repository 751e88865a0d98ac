namespace ZalbeTia.Core;

public static class OneWindow
{
    public static bool Claim(string name) => true;
}
