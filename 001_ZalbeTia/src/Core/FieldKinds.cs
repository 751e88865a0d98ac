using System.Text.Json;

namespace ZalbeTia.Core;

public static class FieldKinds
{
    public static string Text(JsonElement value) => throw new NotImplementedException("issue 3");
}
