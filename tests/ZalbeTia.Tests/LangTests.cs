/*
 * Language and look: the shipped English table as Lang reads it, and a SETTINGS sheet choice
 * applied and kept through the window's own code.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;
using ZalbeTia.Core;

namespace ZalbeTia.Tests;

public class LangTests
{
    // On the UI thread, like the window tests, so the language is never switched under one of them.
    [AvaloniaFact]
    public void ShippedTableTranslates()
    {
        var was = Lang.Code;
        Lang.Set("en");
        try
        {
            // Every entry comes back as its own English: no template swallows another's text.
            using var table = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config", "i18n.json")));
            foreach (var entry in table.RootElement.EnumerateObject())
            {
                var values = Regex.Matches(entry.Name, @"\{(\d+)\}").Select(m => (object)("v" + m.Groups[1].Value)).Distinct().ToArray();
                Assert.Equal(string.Format(entry.Value.GetProperty("en").GetString()!, values), Lang.F(entry.Name, values));
            }
            // A template filled at run time, a multi-line text and a miss, which stays as it is.
            Assert.Equal("folder not created: /a - denied", Lang.T("папка не создана: /a - denied"));
            Assert.Equal("Ready.\nSTOP", Lang.T("Готово.\nСТОП"));
            Assert.Equal("Такого текста нет", Lang.T("Такого текста нет"));
        }
        finally { Lang.Set(was); }
    }

    [AvaloniaFact]
    public void SettingsSheetAppliesAndKeeps()
    {
        var kept = File.Exists(Settings.FilePath) ? File.ReadAllText(Settings.FilePath) : null;
        try
        {
            var window = new MainWindow();
            var open = window.FindControl<ToggleButton>("SheetSettings")!;
            open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(window.FindControl<Border>("SheetHost")!.IsVisible);
            Assert.True(open.IsChecked);

            var body = window.FindControl<StackPanel>("SheetBody")!;
            body.GetLogicalDescendants().OfType<ToggleButton>().First(b => b.Content as string == "12.5")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(12.5, Settings.Load().LogSize);
            Assert.Equal(12.5, App.SizeOf("FontLog", 0));

            window.FindControl<Button>("SheetClose")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.False(window.FindControl<Border>("SheetHost")!.IsVisible);
            Assert.False(open.IsChecked);
        }
        finally
        {
            if (kept is null) File.Delete(Settings.FilePath); else File.WriteAllText(Settings.FilePath, kept);
        }
    }
}
