using System.Collections.Generic;
using System.Text.Json;

namespace ZalbeTia.Core;

/// <summary> One value a form offers: its key, whether it is switched off, its label and its value. </summary>
public sealed record Choice(string Key, bool Off, string Label, JsonElement Value);

/// <summary> A named group of form fields, marked when it is advanced. </summary>
public sealed record Block(string Name, bool Advanced, IReadOnlyList<string> Fields);
