using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;

namespace ZalbeTia.Core;

public static class Ui
{
    /// <summary>Point a property at a theme resource key, reading the key live.</summary>
    public static T Ink<T>(this T control, AvaloniaProperty property, string key) where T : Control
    { control.Bind(property, control.GetResourceObservable(key)); return control; }
}
