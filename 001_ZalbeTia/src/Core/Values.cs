using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalbeTia.Core;

public sealed class Values
{
    public Values(FormServer server, Page page) { Page = page; }
    public event Action? Reshaped;
    public event Action<string>? Changed;
    public Page Page { get; }
    public IReadOnlyList<Block> Blocks { get; } = [];
    public JsonElement? Gamma { get; }
    public bool Open(JsonObject? stored) => throw new NotImplementedException("issue 4");
    public void Refresh() => throw new NotImplementedException("issue 4");
    public string Get(Field field) => throw new NotImplementedException("issue 4");
    public string Get(string id) => throw new NotImplementedException("issue 4");
    public void Set(Field field, string value) => throw new NotImplementedException("issue 4");
    public JsonElement? Raw(string id) => throw new NotImplementedException("issue 4");
    public JsonElement? Ask(string what) => throw new NotImplementedException("issue 4");
    public JsonElement? Request(string what, JsonObject body) => throw new NotImplementedException("issue 4");
    public void Click(string action, string field, JsonArray? args) => throw new NotImplementedException("issue 4");
    public IReadOnlyList<Choice> ChoicesOf(Field field) => throw new NotImplementedException("issue 4");
    public bool IsOn(Field field) => throw new NotImplementedException("issue 4");
    public string PresetOf(Field field) => throw new NotImplementedException("issue 4");
    public IEnumerable<string> Picked(Field field) => throw new NotImplementedException("issue 4");
    public bool IsPinned(Field field, string path) => throw new NotImplementedException("issue 4");
}
