using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalbeTia.Core;

public sealed class FormServer : IDisposable
{
    public event Action? Restarted;
    public string Trouble { get; private set; } = "";
    public JsonElement? Ask(JsonObject request) => throw new NotImplementedException("issue 4");
    public void Dispose() { }
}
