namespace ZalbeTia.Core;

public sealed class Runner
{
    public event Action<string>? Output;
    public event Action<int>? Finished;
    public bool Running => false;
    public void Start(Launch launch) => throw new NotImplementedException("issue 3");
    public void Stop() => throw new NotImplementedException("issue 3");
    public void Kill() => throw new NotImplementedException("issue 3");
    public static string ErrorLine(string line) => throw new NotImplementedException("issue 3");
}
