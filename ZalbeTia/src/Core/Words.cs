namespace ZalbeTia.Core;

/// <summary>
/// Picks which of a model's two texts to show: the Russian one while the
/// language is Russian and the text exists, the English one otherwise.
/// </summary>
public static class Words
{
    public static string Pick(string ru, string en) => Lang.Code == "ru" && ru.Length > 0 ? ru : en;
}
