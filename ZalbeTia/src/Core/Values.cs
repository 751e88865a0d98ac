/*
 * One page's answers, held by the program's form server. Open sends the page (its key, operation,
 * mode field and value) with the answers stored for it and takes the state that comes back: the
 * values, the blocks of fields, the catalogues of choices, the presets, the pinned entries and the
 * gamma preview. Every later request answers with the whole new state; taking it raises Changed
 * for each value that moved and Reshaped when the blocks, a catalogue or the pins changed shape,
 * so the form is drawn again. After a change, Kept hands every answer over for the window to
 * store, so the page opens with them after a restart.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalbeTia.Core;

public sealed class Values
{
    readonly FormServer _server;
    Dictionary<string, JsonElement> _values = [];
    Dictionary<string, IReadOnlyList<Choice>> _choices = [];
    Dictionary<string, string> _presets = [];
    Dictionary<string, HashSet<string>> _pinned = [];
    /// The blocks, catalogues, pins and whether a gamma preview is drawn, as the server wrote
    /// them: when this text changes, the form is no longer the right shape.
    string _shape = "";

    public Values(FormServer server, Page page)
    {
        _server = server;
        Page = page;
    }

    /// The blocks, a catalogue or the pins changed: the form must be built again.
    public event Action? Reshaped;

    /// One value changed; the argument is its field id.
    public event Action<string>? Changed;

    /// Every answer after a change, as the server holds them, for Settings.Forms.
    public event Action<JsonObject>? Kept;

    public Page Page { get; }

    public IReadOnlyList<Block> Blocks { get; private set; } = [];

    /// What the gamma before the LUT does to 18% grey, when the page has such a preview.
    public JsonElement? Gamma { get; private set; }

    /// Open the page on the server with the answers stored for it (none: the program's own).
    public bool Open(JsonObject? stored) => Take(Send(new JsonObject
    {
        ["do"] = "open",
        ["page"] = Page.Key,
        ["operation"] = Page.Node.Id,
        ["mode_field"] = Page.ModeField,
        ["mode_value"] = Page.ModeValue.ValueKind == JsonValueKind.Undefined ? null : JsonNode.Parse(Page.ModeValue.GetRawText()),
        ["stored"] = stored?.DeepClone() ?? new JsonObject(),
    }));

    /// Ask again with the answers held: the server reads its catalogues anew (after new folders).
    public void Refresh() => Open(Stored());

    public string Get(Field field) => Get(field.Id);

    public string Get(string id) => _values.TryGetValue(id, out var value) ? FieldKinds.Text(value) : "";

    /// The value as text; the server turns it into the field's type.
    public void Set(Field field, string value) =>
        Take(Send(new JsonObject { ["do"] = "set", ["page"] = Page.Key, ["field"] = field.Id, ["value"] = value }));

    public JsonElement? Raw(string id) => _values.TryGetValue(id, out var value) ? value : null;

    /// A question about the page that changes nothing (take, probe): the answer as it comes.
    public JsonElement? Ask(string what) =>
        Send(new JsonObject { ["do"] = "ask", ["page"] = Page.Key, ["what"] = what });

    /// Any other request on the page (reset, lut_pin, lut_add): the state it answers is taken and
    /// the whole answer returned for what it carries besides.
    public JsonElement? Request(string what, JsonObject body)
    {
        body["do"] = what;
        body["page"] = Page.Key;
        var answer = Send(body);
        Take(answer);
        return answer;
    }

    /// An action on a field's rows (a trim point, a new row).
    public void Click(string action, string field, JsonArray? args) =>
        Take(Send(new JsonObject { ["do"] = "click", ["page"] = Page.Key, ["action"] = action, ["field"] = field,
            ["args"] = args ?? [] }));

    public IReadOnlyList<Choice> ChoicesOf(Field field) => _choices.GetValueOrDefault(field.Id) ?? [];

    public bool IsOn(Field field) => Get(field) == "true";

    public string PresetOf(Field field) => _presets.GetValueOrDefault(field.Id) ?? "";

    /// The ticked keys of a checkbox list.
    public IEnumerable<string> Picked(Field field) => Get(field).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    public bool IsPinned(Field field, string path) => _pinned.TryGetValue(field.Id, out var pins) && pins.Contains(path);

    /// Every value as text, for a run's --set pairs.
    public IReadOnlyDictionary<string, string> Answers() =>
        _values.ToDictionary(pair => pair.Key, pair => FieldKinds.Text(pair.Value));

    JsonObject Stored() => new(_values.Select(pair =>
        KeyValuePair.Create(pair.Key, JsonNode.Parse(pair.Value.GetRawText()))));

    JsonElement? Send(JsonObject request)
    {
        var restarted = false;
        Action restart = () => restarted = true;
        _server.Restarted += restart;
        try
        {
            var answer = _server.Ask(request);
            // A restarted server has forgotten this page: open it again with the answers held,
            // ask once more, and have the form drawn anew.
            if (restarted && (string?)request["do"] != "open" && Open(Stored()))
            {
                answer = _server.Ask(request);
                Reshaped?.Invoke();
            }
            return answer;
        }
        finally
        {
            _server.Restarted -= restart;
        }
    }

    /// Take a state answer; false when the server refused or gave none.
    bool Take(JsonElement? answer)
    {
        if (answer is not { } state || !state.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            return false;
        if (!state.TryGetProperty("values", out var given) || given.ValueKind != JsonValueKind.Object)
            return true;
        static JsonElement Of(JsonElement item, string name) =>
            item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var part) ? part : default;
        static IEnumerable<JsonElement> Items(JsonElement list) =>
            list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];
        static string Text(JsonElement item, string name) => FieldKinds.Text(Of(item, name));
        IEnumerable<JsonProperty> Members(string name) =>
            Of(state, name) is { ValueKind: JsonValueKind.Object } map ? map.EnumerateObject() : [];

        var values = given.EnumerateObject().ToDictionary(pair => pair.Name, pair => pair.Value);
        var presets = Members("presets").ToDictionary(pair => pair.Name, pair => FieldKinds.Text(pair.Value));
        var changed = values.Keys.Union(_values.Keys)
            .Where(id => !(values.TryGetValue(id, out var now) && _values.TryGetValue(id, out var was) && JsonElement.DeepEquals(now, was)))
            .Union(presets.Keys.Union(_presets.Keys).Where(id => presets.GetValueOrDefault(id) != _presets.GetValueOrDefault(id)))
            .ToList();
        var first = _values.Count == 0;
        _values = values;
        _presets = presets;
        Blocks = Items(Of(state, "blocks")).Select(block => new Block(Text(block, "name"), Text(block, "advanced") == "true",
            Items(Of(block, "fields")).Select(FieldKinds.Text).ToList())).ToList();
        _choices = Members("choices").ToDictionary(pair => pair.Name, pair => (IReadOnlyList<Choice>)Items(pair.Value)
            .Select(item => new Choice(Text(item, "key"), Text(item, "off") == "true", Text(item, "label"),
                Of(item, "value"))).ToList());
        _pinned = Members("pinned").ToDictionary(pair => pair.Name,
            pair => Items(pair.Value).Select(FieldKinds.Text).ToHashSet(StringComparer.OrdinalIgnoreCase));
        Gamma = Of(state, "gamma") is { ValueKind: JsonValueKind.Object } gamma ? gamma : null;
        var shape = Of(state, "blocks").ToString() + Of(state, "choices") + Of(state, "pinned") + Gamma.HasValue;
        var reshaped = shape != _shape;
        _shape = shape;

        foreach (var id in changed)
            Changed?.Invoke(id);
        if (changed.Count > 0 && !first)
            Kept?.Invoke(Stored());
        if (reshaped)
            Reshaped?.Invoke();
        return true;
    }
}
