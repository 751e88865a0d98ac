using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalbeTia.Core;

/// <summary>
/// The GUI's whole working set. It holds no knowledge about any particular
/// tool: every page, every field and every command line comes from the
/// description the engine door emits.
/// </summary>
public sealed class Described
{
    public string Version { get; set; } = "";

    public ProjectPaths Paths { get; set; } = new();

    public Layout Layout { get; set; } = new();

    public Dictionary<string, Node> Operations { get; set; } = new();

    public List<string> Plans { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        // Numbers may arrive written as strings.
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Reads the door's document, gives every operation its id and builds the
    /// pages of each section from its modes. A mode naming an operation the
    /// door did not describe makes the document invalid.
    /// </summary>
    public static Described Parse(string json)
    {
        var described = JsonSerializer.Deserialize<Described>(json, Json) ?? throw new JsonException("the door gave no description");
        foreach (var (id, operation) in described.Operations)
            if (operation.Id.Length == 0) operation.Id = id;

        foreach (var section in described.Layout.Sections)
        {
            section.Pages = [];
            foreach (var mode in section.Modes)
            {
                if (!described.Operations.TryGetValue(mode.Op, out var operation))
                    throw new JsonException("the layout names an operation the door did not describe: " + mode.Op);
                var id = mode.Field.Length > 0 ? FieldKinds.Text(mode.Value) : mode.Op;
                section.Pages.Add(new Page
                {
                    Id = id,
                    Title = mode.Title,
                    TitleRu = mode.TitleRu,
                    Icon = mode.Icon,
                    Section = section,
                    Node = operation,
                    ModeField = mode.Field,
                    ModeValue = mode.Value,
                });
            }
        }
        return described;
    }

    public Node? Find(string id) => Operations.GetValueOrDefault(id);
}

public sealed class ProjectPaths
{
    public string Root { get; set; } = "";
    public string Input { get; set; } = "";
    public string Output { get; set; } = "";
    public string Logs { get; set; } = "";
    public string Report { get; set; } = "";
    public string Config { get; set; } = "";
}

public sealed class Layout
{
    public List<Section> Sections { get; set; } = new();
    public List<string> Service { get; set; } = new();
    public List<string> Details { get; set; } = new();
    public List<string> Own { get; set; } = new();
    public List<FieldButton> Buttons { get; set; } = new();
    public List<string> Paste { get; set; } = new();
}

public sealed class FieldButton
{
    public string Op { get; set; } = "";
    public string Beside { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool Words { get; set; } = true;
}

public sealed class Section
{
    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string Line => Words.Pick(AboutRu, About);

    public string Op { get; set; } = "";
    public string ModeField { get; set; } = "";
    [JsonIgnore] public List<Page> Pages { get; set; } = new();

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";
    public List<Mode> Modes { get; set; } = new();
    public List<string> BlocksLast { get; set; } = new();
}

/// <summary>
/// One pick of a section's mode: the operation it runs and, when the mode is
/// chosen by a field, that field and its value.
/// </summary>
public sealed class Mode
{
    public string Op { get; set; } = "";
    public string Field { get; set; } = "";
    public JsonElement Value { get; set; }
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
}

public sealed class Page
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public Section? Section { get; set; }
    public Node Node { get; set; } = new();
    public string ModeField { get; set; } = "";
    public JsonElement ModeValue { get; set; }

    public string Name => Words.Pick(TitleRu, Title);
    public string Key => Section?.Id + "/" + Id;
}

public sealed class Node
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionRu { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Runs { get; set; }
    public List<Field> Fields { get; set; } = new();

    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);

    [JsonIgnore] public string About => Words.Pick(DescriptionRu, Description);
    [JsonIgnore] public bool Dangerous => Kind == "dangerous";

    public Field? Field(string id) => Fields.FirstOrDefault(field => field.Id == id);
}

public sealed class Field
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Action { get; set; } = "";
    [JsonPropertyName("section")] public string Block { get; set; } = "";
    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";
    public string Hint { get; set; } = "";
    public string HintRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public List<Option> Options { get; set; } = new();
    public List<Preset> Presets { get; set; } = new();

    public JsonElement Default { get; set; }
    public bool Advanced { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public bool Whole { get; set; }

    /// <summary>
    /// Any presentation member the schema does not name; the reader asks for
    /// it by key.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> More { get; set; } = new();

    public string Extra(string key)
        => More.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    public Option? OptionOf(string key) => Options.FirstOrDefault(option => option.Key == key);

    [JsonIgnore]
    public bool IsPresets => Action is "preset" or "profile";

    /// <summary>Надпись поля на текущем языке.</summary>
    [JsonIgnore]
    public string Name => Words.Pick(LabelRu, Label);

    /// <summary>Подсказка поля на текущем языке.</summary>
    [JsonIgnore]
    public string Note => Words.Pick(HintRu, Hint);

    /// <summary>
    /// Всплывающий текст поля: подсказка и описание вместе, подсказка
    /// первой; одинаковые не повторяются.
    /// </summary>
    [JsonIgnore]
    public string Tip
    {
        get
        {
            var tooltip = Words.Pick(TooltipRu, Tooltip);
            return Note.Length > 0 && tooltip.Length > 0 && tooltip != Note ? Note + "\n\n" + tooltip
                 : tooltip.Length > 0 ? tooltip : Note;
        }
    }
}

/// <summary>
/// One answer a selector offers: its value, its label, its tooltip or
/// description, and its tone.
/// </summary>
public sealed class Option
{
    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionRu { get; set; } = "";
    public string Tone { get; set; } = "";
    public string ToneRu { get; set; } = "";
    public JsonElement Value { get; set; }

    [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip) is { Length: > 0 } text ? text : Words.Pick(DescriptionRu, Description);
    [JsonIgnore] public string Key => FieldKinds.Text(Value);
    [JsonIgnore] public string ToneInUse => Words.Pick(ToneRu, Tone);
}

/// <summary>
/// A named answer-set: a button that fills several fields at once with
/// values the engine's profile chose.
/// </summary>
public sealed class Preset
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Group { get; set; } = "";
    public string GroupLabel { get; set; } = "";
    public string GroupLabelRu { get; set; } = "";

    [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip) is { Length: > 0 } text ? text : Words.Pick(DescriptionRu, Description);
    [JsonIgnore] public string GroupName => Words.Pick(GroupLabelRu, GroupLabel);
}
