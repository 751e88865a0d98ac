/*
 * A field's value as the text the window and the console command pass around: what a value is
 * compared by (an option's key, a mode's page id) and what a run's --set carries.
 */
using System.Text.Json;

namespace ZalbeTia.Core;

public static class FieldKinds
{
    /// A string is itself; a number its JSON text (1.50 stays 1.50); true/false; a list its items'
    /// texts one a line; null and nothing are empty; an object its JSON text.
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Array => string.Join("\n", value.EnumerateArray().Select(Text)),
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText(),
    };
}
