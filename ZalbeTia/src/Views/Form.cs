/*
 * Builds the Avalonia editor form for a node from its block and field declarations, and keeps
 * every drawn control in step with a shared Values store. Build walks the blocks and hands each
 * field to a drawer chosen by its kind. Drawers register repaint callbacks per field id in _cells,
 * the Values Changed event replays them, and Reshaped hands control to the owner's rebuild.
 * Controls write back through Values.Set, Click and Request, and read backend answers such as take
 * and probe through Values.Ask. The trim drawers add timecode boxes, interval rows and split
 * points tied to the shared player, and the LUT list adds and pins files through the backend.
 * Forget runs before a redraw and Detach when the form is dropped, so old draws and handlers stop
 * hearing changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalbeTia.Core;
using Path = System.IO.Path;

namespace ZalbeTia.Views;

/// The editor form: draws a node's fields from the widget declarations, one
/// drawer per widget kind. Widget kinds no drawer exists for are listed in
/// Unknown.
public sealed class Form
{
    /// Kinds some drawer draws; any other widget kind shows up in Unknown.
    private static readonly HashSet<string> Drawn =
    [
        "radio", "select", "checkbox", "checkboxes", "number", "int", "integer",
        "float", "text", "file", "remux_format", "profile_buttons", "profile_select",
        "lut_select",
    ];

    /// <summary>
    /// The store every drawer reads from and writes to; its Changed event drives per-field repaints
    /// and its Reshaped event drives the owner's rebuild.
    /// </summary>
    private readonly Values _values;
    private readonly Action _rebuild;
    /// <summary>
    /// Both event handlers are kept in fields so Detach can remove the very delegates the
    /// constructor subscribed; a fresh lambda would not unsubscribe anything.
    /// </summary>
    private readonly Action<string> _heard;
    private readonly Action _reshaped;

    public Form(Values values, Action rebuild)
    {
        _values = values;
        _rebuild = rebuild;
        // A reshape is not repainted cell by cell: it is handed to the rebuild action the owner
        // supplied.
        _values.Reshaped += _reshaped = () => _rebuild();
        _values.Changed += _heard = id =>
        {
            // A change to an id nobody drew is ignored. The list is copied before the loop because
            // a repaint may register another draw under the same id, and adding to a List while
            // enumerating it would throw.
            if (!_cells.TryGetValue(id, out var cell)) return;
            foreach (var repaint in cell.ToArray())
                repaint();
        };
    }

    /// Widget kinds without a drawer, as "id: kind".
    public HashSet<string> Unknown { get; } = [];

    public bool Lazy { get; set; } = true;

    /// Runs the node of a button drawn beside a field (see Beside).
    public Action<Node>? RunBeside { get; set; }

    /// <summary>
    /// Field id to the node whose button sits right of that field, the icon name for the button
    /// (empty means the play icon) and whether the node's name is shown in words beside the icon.
    /// </summary>
    public Dictionary<string, (Node Node, string Icon, bool Words)> Beside { get; set; } = [];

    /// Field ids that get a paste button to their right.
    public HashSet<string> Paste { get; set; } = [];

    /// Every field draw ever added, by field id, so one key can repaint all of
    /// its cells (today: a field in more than one block).
    private readonly Dictionary<string, List<Action>> _cells = [];

    /// <summary>
    /// Bumped on every Forget, so it counts the build passes since the form was made.
    /// </summary>
    private int _build;
    /// <summary>
    /// Panel width in pixels from which TwoColumns lays its two halves side by side; narrower
    /// panels stack them.
    /// </summary>
    private const double TwoColumnsFrom = 760;

    public Action? Grown { get; set; }

    /// Let the form go and unsubscribe from the values.
    public void Detach()
    {
        _values.Changed -= _heard;
        _values.Reshaped -= _reshaped;
    }

    /// Drop every draw of one form. Called before it is redrawn, so a key that
    /// is pressed again repaints one live column, not also the previous pass.
    public void Forget()
    {
        // Clearing the whole map drops every repaint closure, so controls from the previous pass
        // stop being touched when a value changes.
        _cells.Clear();
        _build++;
    }

    /// <summary>
    /// Registers a repaint under the field's id and runs it once at once, so a new control starts
    /// out showing the stored value; WatchId registers without that first run.
    /// </summary>
    private void Watch(Field field, Action repaint)
    {
        if (!_cells.TryGetValue(field.Id, out var cell))
            _cells[field.Id] = cell = [];
        cell.Add(repaint);
        repaint();
    }

    /// To upper case in the UI language, so a group heading reads like one with
    /// Turkish and Lithuanian letters too.
    private static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    /// Where the gamma before the LUT moves 18% grey: the source swatch, an
    /// arrow and the target swatch, with a status line beside them.
    private Control GammaPreview()
    {
        // Each swatch is a bordered rectangle whose border colour follows the BorderSoft theme
        // resource; its fill is set later from the gamma answer.
        static Border Swatch() => Ui.Ink<Border>(new Border { Width = 84, Height = 36,
            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) },
            Border.BorderBrushProperty, "BorderSoft");
        var before = Swatch();
        var after = Swatch();
        var arrow = new TextBlock { Classes = { "note" }, Text = "→",
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
        var title = new TextBlock { Classes = { "fieldname" }, Text = Lang.T("18% серый") };
        var status = new TextBlock { Classes = { "note" } };
        var words = new StackPanel { Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Children = { title, status } };
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 8),
            Children = { before, arrow, after, words } };
        AutomationProperties.SetAutomationId(row, "gamma_preview");
        // A Russian UI formats the percentage with a decimal comma, any other UI with a point:
        // 18.4 reads "18,4%" or "18.4%".
        var culture = Lang.Code == "ru" ? new CultureInfo("ru-RU") : CultureInfo.InvariantCulture;
        void Show()
        {
            // With no gamma answer the whole row is hidden rather than removed, so a later repaint
            // can show it again.
            if (_values.Gamma is not { } gamma)
            {
                row.IsVisible = false;
                return;
            }
            row.IsVisible = true;
            // Reads a string property of the gamma answer; a missing property or one of another
            // JSON type reads as empty.
            string Text(string name) =>
                gamma.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "" : "";
            var mode = Text("mode");
            var error = mode == "error";
            // In error mode the swatches and arrow are hidden and the status line carries the
            // backend's error text, repeated in the tooltip.
            before.IsVisible = after.IsVisible = arrow.IsVisible = !error;
            if (error)
            {
                status.Text = Text("error");
                ToolTip.SetTip(row, Text("error"));
                return;
            }
            before.Background = Brush.Parse(Text("source"));
            after.Background = Brush.Parse(Text("target"));
            // The percentage falls back to 18 when the answer has no numeric percent, matching the
            // 18% grey the title names.
            var percent = (gamma.TryGetProperty("percent", out var share) && share.ValueKind == JsonValueKind.Number
                ? share.GetDouble() : 18d).ToString("0.0", culture) + "%";
            // HDR mode shows a fixed label; otherwise the tone word picks lighter, darker or, for
            // any other value, neutral, each followed by the percentage.
            status.Text = mode == "hdr" ? "HDR/Hable · tonemap" : Text("tone") switch
            {
                "lighter" => Lang.T("светлее") + " · " + percent,
                "darker" => Lang.T("темнее") + " · " + percent,
                _ => Lang.T("нейтрально") + " · " + percent,
            };
            ToolTip.SetTip(row, Lang.T(mode == "hdr"
                ? "18% серый - технический ориентир этапа HDR-to-SDR, а не полная симуляция изображения."
                : "Показывает, куда Gamma до LUT переносит 18% серый. Сам LUT может дополнительно изменить итоговое изображение."));
        }
        // The preview repaints when either of these fields changes; WatchId does not run Show
        // itself, hence the explicit call below.
        foreach (var id in new[] { "pre_gamma", "script_preset" })
            WatchId(id, Show);
        Show();
        return row;
    }

    /// Build one node's form: its blocks of fields, the advanced ones last
    /// under a rule of their own.
    public Control Build(Node node)
    {
        // A shared size scope makes every FieldName column on the page the same width, so labels
        // in different blocks line up.
        var page = new StackPanel { Spacing = 6 };
        Grid.SetIsSharedSizeScope(page, true);
        var advanced = false;
        // Block names the current section wants at the end; with no section the list is empty and
        // every block keeps its order.
        var last = _values.Page.Section?.BlocksLast ?? [];
        // Ordinary blocks first in their own order, then the blocks named in BlocksLast, each
        // copied with Advanced set so the rule below goes in front of them.
        foreach (var block in _values.Blocks.Where(block => !last.Contains(block.Name))
            .Concat(_values.Blocks.Where(block => last.Contains(block.Name))
                .Select(block => block with { Advanced = true })))
        {
            // Block field ids the node doesn't resolve are dropped by OfType, and a block with
            // none left adds nothing to the page.
            var drawn = block.Fields.Select(node.Field).OfType<Field>().ToList();
            if (drawn.Count == 0) continue;
            // The Advanced rule goes in once, before the first advanced block that draws anything.
            if (block.Advanced && !advanced)
            {
                page.Children.Add(Rule(Lang.T("Дополнительно")));
                advanced = true;
            }
            var body = new StackPanel();
            var name = GroupName(block.Name);
            var headed = false;
            // Pending runs: pile is the open row of checkbox flags, lists collects checkbox
            // catalogues, lines collects fields for the two-column table; each is flushed when a
            // field of another sort arrives.
            WrapPanel? pile = null;
            var lists = new List<Field>();
            var lines = new List<Field>();
            // Flushes collected checkbox catalogues into one Groups control and empties the list.
            void Lists() { if (lists.Count > 0) body.Children.Add(Groups(lists)); lists.Clear(); }
            void Lines()
            {
                if (lines.Count == 0) return;
                // Only the first table of a named block may take over the block heading, because
                // heads is true only while the body is still empty.
                body.Children.Add(TwoColumns(lines, name.Length > 0 && body.Children.Count == 0, out var took));
                headed |= took;
                lines.Clear();
            }
            // Fields are routed in declaration order; every branch that starts a new sort of row
            // first flushes the pending runs so the visual order follows the declarations.
            foreach (var field in drawn)
            {
                // Trim controls and the LUT list take the full width.
                if (TrimKinds.Contains(field.Kind) || field.Kind == "lut_select")
                {
                    pile = null;
                    Lists();
                    Lines();
                    body.Children.Add(field.Kind == "lut_select" ? LutList(field) : TrimControl(field));
                    continue;
                }
                // Trim kinds are not in Drawn; they were caught above. Any other kind with no
                // drawer is recorded and skipped.
                if (!Drawn.Contains(field.Kind))
                {
                    Unknown.Add($"{field.Id}: {field.Kind}");
                    continue;
                }
                // Checkbox catalogues close a flag row and the table run, but consecutive
                // catalogues gather so Groups can pair them.
                if (field.Kind == "checkboxes") // several checkboxes side by side in lists
                {
                    pile = null;
                    Lines();
                    lists.Add(field);
                    continue;
                }
                Lists();
                // Presets interrupt every run and draw as their own full-width grid.
                if (field.IsPresets) // several rows: own full-width block
                {
                    pile = null;
                    Lines();
                    body.Children.Add(Presets(field));
                    continue;
                }
                // Consecutive checkbox flags share one WrapPanel; any other field sets pile back
                // to null, so a later flag opens a new row.
                if (field.Kind == "checkbox") // in flag rows, not column by column
                {
                    Lines();
                    if (pile == null)
                        body.Children.Add(pile = new WrapPanel { Orientation = Orientation.Horizontal });
                    pile.Children.Add(Flag(field));
                    continue;
                }
                pile = null;
                lines.Add(field);
            }
            // Flush whatever run the last field left open.
            Lists();
            Lines();
            // The gamma preview is a row of its own and has no fields.
            if (block.Name == "color" && !block.Advanced && _values.Gamma.HasValue)
                body.Children.Add(GammaPreview());
            // A block whose fields were all unknown kinds ends with an empty body and adds
            // nothing.
            if (body.Children.Count == 0) continue;
            // The block heading goes on top unless TwoColumns already used the first choices' own
            // names as headings.
            if (name.Length > 0 && !headed)
                body.Children.Insert(0, new TextBlock { Classes = { "grp" }, Text = Upper(name) });
            // A block whose fields are all checkbox lists needs no frame of its
            // own when it has no name: the lists carry their own title.
            var only = drawn.All(field => field.Kind == "checkboxes");
            // A nameless block made only of catalogues goes on the page bare; every other block is
            // framed and gets its coloured stripe.
            page.Children.Add(only && name.Length == 0 ? body : new Border { Classes = { "grp" }, Child = Striped(body, block.Name) });
        }
        return page;
    }

    /// <summary>
    /// A section rule: the upper-cased caption in an Auto column and a one-pixel line filling the
    /// rest of the row.
    /// </summary>
    private static Control Rule(string name)
    {
        var rule = Ui.Ink<Border>(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 1, 0, 0) }, Border.BackgroundProperty, "SepInk");
        var label = new TextBlock { Classes = { "grp" }, Text = Upper(name),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 6, 0, 0) };
        Grid.SetColumn(rule, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { label, rule } };
    }

    /// Two neighbouring columns when the panel is wide enough: by the panel's
    /// width (SizeChanged), above the breakpoint the right column goes to the
    /// top with a rule between, below it under the left one. Returns whether
    /// the block's heading went with the columns' first choices.
    private Control TwoColumns(List<Field> fields, bool heads, out bool took)
    {
        // A field can stand as a heading when it is a choice kind and has a name of its own.
        static bool Heads(Field field) =>
            field.Kind is "radio" or "select" or "remux_format" && field.Name.Length > 0;
        // The left column takes the larger half: 5 fields split at 3 (left 0..2, right 3..4), 4 at
        // 2, and a single field at 1 with no right column.
        var split = fields.Count < 2 ? fields.Count : (fields.Count + 1) / 2;
        var pair = split < fields.Count;
        // The headings replace the block's only if every column opens with a heading-capable
        // field: fields[0] and, when there are two columns, fields[split].
        took = heads && Heads(fields[0]) && (!pair || Heads(fields[split]));
        // A field with a heading is the choice and what it looks like: the
        // heading sits above the choice on its own row, not beside it.
        var cells = new List<Control>();
        for (var at = 0; at < fields.Count; at++)
        {
            var field = fields[at];
            // Fields other than the two column openers, or every field when no heading is taken,
            // become ordinary labelled cells.
            if (!took || (at != 0 && at != split))
            {
                cells.Add(Cell(field));
                continue;
            }
            var head = new TextBlock { Classes = { "grp" }, Text = Upper(field.Name) };
            if (field.Tip.Length > 0)
                ToolTip.SetTip(head, field.Tip);
            var choice = Choice(field);
            // When a named field follows in the same column, the choice moves into a Grid whose
            // first column shares the FieldName width, so it lines up with the controls of the
            // labelled cells below.
            if ((at == 0 ? fields.Skip(1).Take(split - 1) : fields.Skip(split + 1)).Any(other => other.Name.Length > 0))
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                row.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
                Grid.SetColumn(choice, 1);
                row.Children.Add(choice);
                choice = row;
            }
            choice.Margin = new Thickness(0, 0, 0, 2);
            cells.Add(new StackPanel { Children = { head, choice } });
        }
        var left = new StackPanel();
        // One cell needs no table and no breakpoint handling.
        if (cells.Count < 2)
        {
            foreach (var cell in cells) left.Children.Add(cell);
            return left;
        }
        var right = new StackPanel();
        for (var at = 0; at < cells.Count; at++)
            (at < split ? left : right).Children.Add(cells[at]);
        var rule = Ui.Ink<Border>(new Border { Width = 1, Margin = new Thickness(0, 1, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Center },
            Border.BackgroundProperty, "SepInk");
        Grid.SetColumn(rule, 1);
        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("*,21,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { left, rule, right } };
        // Null until the first Fit, so the first call always sets the layout whatever the width.
        bool? wide = null;
        void Fit(double width)
        {
            // Wide: right column in grid column 2 of row 0, rule visible. Narrow, e.g. 700 px:
            // right column moves to row 1, column 0, and both halves span all three columns.
            var on = width >= TwoColumnsFrom;
            if (wide == on) return;
            wide = on;
            rule.IsVisible = on;
            Grid.SetColumn(right, on ? 2 : 0);
            Grid.SetRow(right, on ? 0 : 1);
            Grid.SetColumnSpan(left, on ? 1 : 3);
            Grid.SetColumnSpan(right, on ? 1 : 3);
        }
        // Starts in the wide layout; the first SizeChanged corrects it once the real width is
        // known.
        Fit(TwoColumnsFrom);
        table.SizeChanged += (_, e) => Fit(e.NewSize.Width);
        return table;
    }

    /// <summary>
    /// Places a grid's children row by row into equal-width columns.
    /// </summary>
    private static void Lay(Grid grid, int columns)
    {
        columns = Math.Max(1, columns);
        // Row count is the ceiling of children over columns, at least one: 7 children in 3 columns
        // need 3 rows, and the fifth child (index 4) lands in column 1, row 1.
        var rows = Math.Max(1, (grid.Children.Count + columns - 1) / columns);
        // Definitions are rebuilt only when the count changes; child positions are reassigned on
        // every call.
        if (grid.ColumnDefinitions.Count != columns)
        {
            grid.ColumnDefinitions.Clear();
            for (var i = 0; i < columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }
        if (grid.RowDefinitions.Count != rows)
        {
            grid.RowDefinitions.Clear();
            for (var i = 0; i < rows; i++)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        // Children fill left to right: index at goes to column at % columns and row at / columns.
        for (var at = 0; at < grid.Children.Count; at++)
        {
            Grid.SetColumn(grid.Children[at], at % columns);
            Grid.SetRow(grid.Children[at], at / columns);
        }
    }

    /// A field's heading: the json's name when it has one, otherwise the block's
    /// name.
    public static string NameOf(Field field) =>
        field.Name.Length > 0 ? field.Name : GroupName(field.Block);

    /// A block name for the reader, where the json carries none: the common
    /// blocks have their own headings, any other gets its id with underscores
    /// turned into spaces.
    public static string GroupName(string block) => block switch
    {
        "" => "",
        "source" => Lang.T("Источник"), "preset" => Lang.T("Профиль"), "decode" => Lang.T("Декодирование"),
        "codecs" => Lang.T("Кодеки / цели"), "format" => Lang.T("Формат"), "workflow" => Lang.T("Режим"),
        "encoding" => Lang.T("Кодирование"), "backend" => Lang.T("Бэкенд кодирования"), "options" => Lang.T("Опции"),
        "package" => Lang.T("Упаковка"), "audio" => Lang.T("Аудио"), "color" => Lang.T("Цвет"),
        "fps" => "FPS", "run" => Lang.T("Запуск"), "parameters" => Lang.T("Параметры"),
        _ => char.ToUpperInvariant(block[0]) + block[1..].Replace('_', ' '),
    };

    /// <summary>
    /// One table cell: the field's control, any side buttons, and its name in the shared FieldName
    /// column when it has one.
    /// </summary>
    private Control Cell(Field field)
    {
        // Kinds without an arm here, such as text, become a plain text box.
        Control control = field.Kind switch
        {
            "radio" or "select" or "remux_format" or "lut_select" => Choice(field),
            "float" or "number" or "int" or "integer" => NumberBox(field),
            "file" => FileBox(field),
            _ => TextBox(field),
        };
        // The text box to paste into is the control itself or, for composite controls such as the
        // file box, the first text box inside it, found before any wrapping.
        var box = control as TextBox
               ?? control.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault();
        // The node button wraps first and the paste button wraps around that, so the paste button
        // ends up rightmost.
        if (Beside.TryGetValue(field.Id, out var beside))
            control = WithButton(control, beside.Node, beside.Icon, beside.Words);
        // A paste button needs a text box to fill.
        if (Paste.Contains(field.Id) && box != null)
            control = WithPaste(control, field, box);
        // A nameless field returns its control without a label column.
        if (field.Name.Length == 0) return control;
        // The name in the shared FieldName column, the control right of it.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 2) };
        // The label column joins the FieldName size group, so every labelled cell in the scope
        // starts its control at the same x.
        grid.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
        var label = new TextBlock { Classes = { "fieldname" }, Text = field.Name,
            Margin = new Thickness(1, 0, 14, 4), VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 210, TextWrapping = TextWrapping.Wrap };
        if (field.Tip.Length > 0)
            ToolTip.SetTip(label, field.Tip);
        grid.Children.Add(label);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// The control with its node's button at its right, top-aligned: an icon
    /// by default, or icon and the node's name for a node shown in words.
    private Control WithButton(Control control, Node node, string icon, bool words)
    {
        // An empty icon name falls back to the play icon.
        var sign = Icons.Sign(icon.Length > 0 ? icon : "play");
        var button = words
            ? new Button { Classes = { "small" }, Content = new StackPanel { Orientation = Orientation.Horizontal,
                Spacing = 6, Children = { sign, new TextBlock { Text = Upper(node.Name) } } } }
            : new Button { Classes = { "tool" }, Content = sign };
        button.Margin = new Thickness(words ? 6 : 4, 0, 0, 4);
        button.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAutomationId(button, "beside_" + node.Id);
        // A word button, or a node with no About, shows About if there is one, else the name; an
        // icon-only button with About shows the name and About on two lines.
        ToolTip.SetTip(button, words || node.About.Length == 0
            ? node.About.Length > 0 ? node.About : node.Name
            : node.Name + "\n" + node.About);
        // A click with no RunBeside handler set does nothing.
        button.Click += (_, _) => RunBeside?.Invoke(node);
        return WithRight(control, button);
    }

    /// The control with a paste button at its right: the clipboard's first
    /// non-empty line goes into the field.
    private Control WithPaste(Control control, Field field, TextBox box)
    {
        var button = new Button { Classes = { "small" }, Margin = new Thickness(6, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Top,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { Icons.Sign("clipboard-paste"), new TextBlock { Text = Lang.T("ВСТАВИТЬ") } } } };
        AutomationProperties.SetAutomationId(button, "paste_" + field.Id);
        ToolTip.SetTip(button, Lang.T("Вставить из буфера обмена: ссылку или путь. Из нескольких строк берётся первая."));
        // A failed clipboard read and empty clipboard text are both reported as refusals, and the
        // field stays as it was.
        button.Click += async (_, _) =>
        {
            string? text = null;
            try
            {
                // Without a top level or clipboard, text stays null and the click ends in the
                // no-text message.
                if (TopLevel.GetTopLevel(button)?.Clipboard is { } clipboard)
                    text = await clipboard.TryGetTextAsync();
            }
            catch (Exception failure)
            {
                Say(Lang.F("Буфер обмена не прочитан: {0}", failure.Message), refused: true);
                return;
            }
            // Pasted strips blank lines, surrounding spaces and quotes; an empty result counts as
            // no text.
            var pasted = Pasted(text ?? "");
            if (pasted.Length == 0)
            {
                Say(Lang.T("В буфере обмена нет текста."), refused: true);
                return;
            }
            // The box then shows what the store holds after the set, rather than the raw pasted
            // text.
            _values.Set(field, pasted);
            box.Text = _values.Get(field);
        };
        return WithRight(control, button);
    }

    /// The first non-empty line, trimmed, without the quotes a copied path
    /// comes in.
    internal static string Pasted(string text)
    {
        // Example: "\r\n  \"clip one.mp4\"  \nsecond" splits into lines, the first non-empty
        // trimmed line is "\"clip one.mp4\"", and the quotes come off to give "clip one.mp4".
        var line = text.Replace("\r", "").Split('\n').Select(part => part.Trim())
            .FirstOrDefault(part => part.Length > 0) ?? "";
        // A line shorter than two characters, or one not both opened and closed by a quote, is
        // returned unchanged.
        if (line.Length < 2 || line[0] != '"' || line[^1] != '"') return line;
        return line[1..^1].Trim();
    }

    /// <summary>
    /// Puts a button in an Auto column right of a control that takes the remaining width.
    /// </summary>
    private static Control WithRight(Control control, Button button)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(control);
        row.Children.Add(button);
        Grid.SetColumn(button, 1);
        return row;
    }

    /// <summary>
    /// Receives a message text and whether it reports a refusal.
    /// </summary>
    public Action<string, bool>? Tell { get; set; }

    /// The backend's answer to "take": the source the trim page works on.
    private JsonElement? _take;

    /// <summary>
    /// Asks the backend for "take" once and keeps the answer; fresh forces a new ask when the
    /// chosen file may have changed.
    /// </summary>
    private JsonElement? Take(bool fresh = false) =>
        _take is null || fresh ? _take = _values.Ask("take") : _take;

    /// <summary>
    /// A string property of the take answer; no answer, no such property or another JSON type all
    /// give an empty string.
    /// </summary>
    private string TakeText(string name) => Take() is { } take
        && take.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// A numeric property of the take answer as a double, or null when the answer, the property or
    /// a number is missing.
    /// </summary>
    private double? TakeNumber(string name) => Take() is { } take
        && take.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble() : null;

    /// What one trim widget kind draws: the file bar, the rows of IN and OUT
    /// pairs, or the player buttons.
    private Control TrimControl(Field field) => field.Kind switch
    {
        "trim_file_pick" or "file_badge" => TakeBar(field),
        "trim_rows" => TrimRows(field),
        _ => PlayerRow(field),
    };

    /// <summary>
    /// Messages go nowhere when no Tell handler is set.
    /// </summary>
    private void Say(string text, bool refused = false) => Tell?.Invoke(text, refused);

    /// A file name cut down the middle: long names run wider than the badge,
    /// and the two ends are the parts that tell them apart. The full name is
    /// still in the badge's tooltip.
    private static string ShortName(string name, int limit = 44)
    {
        // With the default limit of 44, head is 21 characters and the tail 44 - 1 - 21 = 22, so a
        // 60-character name keeps its first 21 and last 22 characters around the ellipsis, 44 in
        // all.
        if (name.Length <= limit) return name;
        const string mark = "…";
        var head = (limit - 1) / 2;
        return name[..head] + mark + name[^(limit - 1 - head)..];
    }

    /// The source file the trim page works on: back and next through the
    /// files, a badge with the name and the count, and a probe button.
    private Control TakeBar(Field field)
    {
        // The bar is rebuilt as a whole on every repaint of the field, inside this one host, so
        // its place in the form stays the same.
        var host = new ContentControl();
        Watch(field, () =>
        {
            var names = _values.ChoicesOf(field)
                .Select(choice => choice.Key).Where(name => name.Length > 0).ToList();
            var held = _values.Get(field);
            // The take answer is refreshed here so the kind icon and later probe or player actions
            // follow the file that is now chosen.
            Take(fresh: true);
            if (names.Count == 0)
            {
                host.Content = Labelled(field, new TextBlock { Classes = { "note" },
                    Text = Lang.T("В Источнике нет ни видео, ни звука"),
                    VerticalAlignment = VerticalAlignment.Center });
                return;
            }
            // A held name that is not in the list (IndexOf gives -1) shows the first file.
            var index = Math.Max(0, names.IndexOf(held));
            var audio = TakeText("kind") == "audio";
            // Back and next are disabled with a single file; with several they wrap around.
            var back = new Button { Classes = { "tool" }, Content = Icons.Sign("chevron-left"),
                IsEnabled = names.Count > 1 };
            var next = new Button { Classes = { "tool" }, Content = Icons.Sign("chevron-right"),
                IsEnabled = names.Count > 1 };
            var probe = new Button { Classes = { "tool" }, Content = Icons.Sign("scan-search") };
            ToolTip.SetTip(back, Lang.T("Предыдущий файл"));
            ToolTip.SetTip(next, Lang.T("Следующий файл"));
            ToolTip.SetTip(probe, Lang.T("Что ffprobe знает об этом файле"));
            AutomationProperties.SetAutomationId(back, "trim_file_back");
            AutomationProperties.SetAutomationId(next, "trim_file_next");
            AutomationProperties.SetAutomationId(probe, "trim_file_probe");
            // Wrap-around arithmetic: from index 0 of 3 files, back gives (0 - 1 + 3) % 3 = 2, the
            // last file. The click only sets the value; the repaint that follows rebuilds the bar.
            back.Click += (_, _) => _values.Set(field, names[(index - 1 + names.Count) % names.Count]);
            next.Click += (_, _) => _values.Set(field, names[(index + 1) % names.Count]);
            // The probe runs against the backend's current take, not this repaint's names.
            probe.Click += async (_, _) => await ShowProbe(probe);
            // The name is shortened in the middle to 44 characters, trimmed further if the badge
            // is still too narrow, and kept whole in the tooltip.
            var label = new TextBlock { Classes = { "takename" }, Text = ShortName(names[index], 44),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(label, names[index]);
            var counter = new TextBlock { Classes = { "note" }, Text = $"{index + 1}/{names.Count}",
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var kind = Icons.Sign(audio ? "audio-lines" : "film");
            kind.Margin = new Thickness(0, 0, 8, 0);
            kind.VerticalAlignment = VerticalAlignment.Center;
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { kind, label, counter } };
            Grid.SetColumn(label, 1);
            Grid.SetColumn(counter, 2);
            var card = new Border { Classes = { "takebadge" }, Child = content,
                Margin = new Thickness(4, 0), Padding = new Thickness(10, 3), MinHeight = 28 };
            AutomationProperties.SetAutomationId(card, "trim_file_badge");
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Children = { back, card, next, probe } };
            Grid.SetColumn(card, 1);
            Grid.SetColumn(next, 2);
            Grid.SetColumn(probe, 3);
            probe.Margin = new Thickness(4, 0, 0, 0);
            host.Content = Labelled(field, row);
        });
        return host;
    }

    /// <summary>
    /// Like Cell's label row, without a width cap or wrapping and with a larger bottom margin; a
    /// nameless field returns the control as is.
    /// </summary>
    private static Control Labelled(Field field, Control control)
    {
        if (field.Name.Length == 0) return control;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
        var label = new TextBlock { Classes = { "fieldname" }, Text = field.Name,
            Margin = new Thickness(1, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        if (field.Tip.Length > 0)
            ToolTip.SetTip(label, field.Tip);
        grid.Children.Add(label);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// What the backend's probe knows about the file, laid out as a
    /// label-value table with the values lined up.
    private async Task ShowProbe(Control from)
    {
        // The dialog needs an owning Window; under any other top level nothing happens.
        if (TopLevel.GetTopLevel(from) is not Window window) return;
        var probed = _values.Ask("probe");
        // A missing answer, a missing ok, or an ok that is not JSON true all count as failure; the
        // backend's error text is shown when there is one, else a generic message.
        if (probed is not { } report || !report.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            var failure = probed is { } fail && fail.TryGetProperty("error", out var error)
                ? error.GetString() ?? "" : "";
            Say(failure.Length > 0 ? failure : Lang.T("ffprobe ничего не сказал"), refused: true);
            return;
        }
        var rows = report.GetProperty("rows").EnumerateArray()
            .Select(row =>
            {
                // The Russian label is used under a Russian UI when the row has one; otherwise the
                // plain field name.
                var label = Lang.Code == "ru" && row.TryGetProperty("field_ru", out var ru)
                    ? ru.GetString() ?? "" : row.GetProperty("field").GetString() ?? "";
                return (label, value: row.GetProperty("value").GetString() ?? "");
            }).ToList();
        // Each label is padded to the longest label plus two spaces: with labels of 5 and 8
        // characters every label takes 10 characters before its value.
        var width = rows.Select(row => row.label.Length).DefaultIfEmpty(0).Max() + 2;
        var text = string.Join("\n", rows.Select(row => row.label.PadRight(width) + row.value));
        await AskDialog.Ok(window, $"{Lang.T("Сведения о файле")}: {report.GetProperty("file").GetString()}",
            text);
    }

    /// Seconds from a timecode as the window writes it: hh:mm:ss(.ms), every
    /// part a plain number; empty text is zero.
    public static double? Seconds(string text)
    {
        // All whitespace is removed first, so "01: 02" reads like "01:02"; empty or blank text is
        // zero seconds, not a failure.
        var cleaned = Regex.Replace(text ?? "", @"\s", "");
        if (cleaned.Length == 0) return 0;
        var parts = cleaned.Split(':');
        // More than three parts, or any part that is not digits with an optional fraction after a
        // point or comma, gives null.
        if (parts.Length > 3 || !parts.All(part => Token.IsMatch(part))) return null;
        // Each part multiplies the running total by 60: "01:02:03,5" is ((0·60 + 1)·60 + 2)·60 +
        // 3.5 = 3723.5, "90" is 90 and "1:30" is 90.
        return parts.Aggregate(0.0, (total, part) =>
            total * 60 + double.Parse(part.Replace(',', '.'), CultureInfo.InvariantCulture));
    }

    /// Seconds as hh:mm:ss,mmm.
    public static string Timecode(double seconds)
    {
        // Negative input clamps to zero and the value is rounded to whole milliseconds: 3723.5
        // gives 3 723 500 ms, written "01:02:03,500". Hours above 99 simply print more digits.
        var total = (long)Math.Round(Math.Max(0, seconds) * 1000);
        return $"{total / 3_600_000:00}:{total / 60_000 % 60:00}:{total / 1000 % 60:00},{total % 1000:000}";
    }

    /// Which part of the timecode the text cursor stands in: 0 hours, 1
    /// minutes, 2 seconds, 3 the last three digits - milliseconds, or frames
    /// once the source's framerate is known. No cursor at all falls back to
    /// seconds.
    private static int Section(string text, int? caret)
    {
        // Only the full hh:mm:ss,mmm form is split into sections; any other text, or no caret,
        // steps seconds.
        if (caret is not { } at || !Canonical.IsMatch(text)) return 2;
        var first = text.IndexOf(':');
        var second = text.IndexOf(':', first + 1);
        // In "01:02:03,500" the colons sit at 2 and 5: caret 0..2 is hours, 3..5 minutes, 6..8
        // seconds, and 9 or more the millisecond (or frame) part.
        return at <= first ? 0 : at <= second ? 1 : at <= second + 3 ? 2 : 3;
    }

    /// <summary>
    /// An unset trim action counts as keep.
    /// </summary>
    private string Action() => _values.Get("trim_action") is { Length: > 0 } action ? action : "keep";

    /// The intervals to make: the carried pair first, then the rows the
    /// pipeline pushes in trim_rows.
    private List<(string, string)> Rows()
    {
        static string Text(JsonElement row, string name) =>
            row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? "" : "";
        // The first interval is always the carried trim_start/trim_end pair, so the list is never
        // empty and rows[^1] is always valid.
        var rows = new List<(string, string)> { (_values.Get("trim_start"), _values.Get("trim_end")) };
        // Pushed rows count only when trim_rows is a JSON array; non-object entries are skipped,
        // and a missing or non-string start or end reads as empty.
        if (_values.Raw("trim_rows") is { ValueKind: JsonValueKind.Array } pushed)
            foreach (var entry in pushed.EnumerateArray())
                if (entry.ValueKind == JsonValueKind.Object)
                    rows.Add((Text(entry, "start"), Text(entry, "end")));
        return rows;
    }

    /// The split points the pipeline pushes in trim_points; one empty point
    /// when there are none.
    private List<string> Points()
    {
        // Scalars as their JSON type writes them: a number reads through
        // GetString() as empty even though nothing is missing.
        var points = _values.Raw("trim_points") is { ValueKind: JsonValueKind.Array } pushed
            ? pushed.EnumerateArray().Select(point =>
                point.ValueKind != JsonValueKind.String ? point.ToString() : point.GetString() ?? "").ToList()
            : [];
        // An empty or missing list becomes one empty point, so the split line always has one box
        // and points[^1] is always valid.
        return points.Count > 0 ? points : [""];
    }

    /// <summary>
    /// Whether the plus may add another row or point.
    /// </summary>
    private bool CanAdd()
    {
        if (Action() == "split")
        {
            var points = Points();
            // Split: the last point must be filled in and fewer than 30 points may exist.
            return points[^1].Trim().Length > 0 && points.Count < SplitMaxPoints;
        }
        var rows = Rows();
        var (start, end) = rows[^1];
        // Cut needs both ends of the last row; keep needs at least one, e.g. a row with only IN
        // set may be followed by another. At most 20 rows in either mode.
        return ((Action() == "cut" ? start.Trim().Length > 0 && end.Trim().Length > 0
                                   : start.Trim().Length > 0 || end.Trim().Length > 0)
                && rows.Count < TrimMaxVariants);
    }

    /// One piece's length: from IN (or the start) to OUT (or the source's end).
    private string PieceLength(string start, string end)
    {
        // Blank ends read as missing; a filled end that does not parse reads as null too and is
        // caught just below.
        var from = start.Trim().Length > 0 ? Seconds(start) : null;
        var to = end.Trim().Length > 0 ? Seconds(end) : null;
        if ((start.Trim().Length > 0 && from == null) || (end.Trim().Length > 0 && to == null)
            || (from == null && to == null))
            return "—"; // IN must be exact too: the pipeline drops a bad point
        // A cut needs both ends; keep lets a missing end run to the source's length and a missing
        // start begin at zero.
        if (Action() == "cut" && (from == null || to == null)) return "—";
        // The source length comes from the take answer's seconds; without it a missing OUT leaves
        // no length.
        to ??= TakeNumber("seconds");
        var cut = from ?? 0;
        // Example: keep with IN "00:01:00,000", empty OUT and a 300-second source gives 300 - 60 =
        // 240, shown as "00:04:00,000"; an OUT at or before IN gives "—".
        return to == null || to <= cut ? "—" : Timecode(to.Value - cut);
    }

    /// The trim rows: per interval an IN and an OUT box and the piece's
    /// length, with a plus at the end of the last row. In split mode one box
    /// per point instead, the plus at the end of the line.
    private Control TrimRows(Field field)
    {
        // All rows or points live in one host; a change of shape rebuilds it, any other change
        // only syncs the existing controls.
        var host = new StackPanel { Spacing = 4 };
        // The row signature: "split:3" for three points, or the action and row count such as
        // "keep:2".
        var shape = ""; // rebuild only when the row count changes
        // Each timecode box with a function that reads its current stored value, used when syncing
        // without a rebuild.
        var boxes = new List<(TextBox box, Func<string> held)>();
        var lengths = new List<(TextBlock block, int index)>();
        Button? add = null;
        void Repaint()
        {
            var action = Action();
            var rows = Rows();
            var points = Points();
            // A different action or count rebuilds; the empty starting signature makes the first
            // Repaint always build.
            var next = action == "split" ? $"split:{points.Count}" : $"{action}:{rows.Count}";
            if (next != shape)
            {
                shape = next;
                Build(action, rows, points);
            }
            else
            {
                // A focused box keeps what is being typed; unfocused boxes take the stored text
                // when it differs.
                foreach (var (box, held) in boxes)
                    if (!box.IsFocused && box.Text != held())
                        box.Text = held();
                // Lengths are recomputed from the fresh rows at the same indices, since the row
                // count is unchanged.
                foreach (var (block, index) in lengths)
                    block.Text = PieceLength(rows[index].Item1, rows[index].Item2);
                if (add != null) add.IsEnabled = CanAdd();
            }
        }
        // Any of these fields can change the rows, points or mode; WatchId does not repaint at
        // once, hence the explicit Repaint below.
        foreach (var id in new[] { "trim_action", "trim_start", "trim_end", "trim_rows", "trim_points" })
            WatchId(id, Repaint);
        Repaint();
        return host;

        void Build(string action, List<(string, string)> rows, List<string> points)
        {
            // A rebuild starts from nothing: the sync lists are cleared together with the controls
            // they point at.
            host.Children.Clear();
            boxes.Clear();
            lengths.Clear();
            if (action == "split")
            {
                // Plain points in order: one input each, and a plus at the end.
                var line = new WrapPanel { Orientation = Orientation.Horizontal };
                for (var at = 0; at < points.Count; at++)
                {
                    // The loop variable is copied so each box's closures keep their own index.
                    var index = at;
                    var number = new TextBlock { Classes = { "fieldname" },
                        Text = Lang.F("Точка {0}", index + 1) };
                    number.VerticalAlignment = VerticalAlignment.Center;
                    number.Margin = new Thickness(0, 0, 8, 4);
                    // Only the first point shows an example timecode as placeholder; a commit
                    // sends split_point with [index, text] to the trim_rows handler.
                    var box = TimeBox($"trim_point_{index}", index == 0 ? "00:01:28,400" : "",
                        Words(field, "point_tooltip"),
                        text => _values.Click("split_point", "trim_rows", new JsonArray(index, text)),
                        () => Points().ElementAtOrDefault(index) ?? "");
                    box.Width = 190;
                    box.Margin = new Thickness(0, 0, 14, 4);
                    // The held function re-reads the points on each call, so a sync after later
                    // changes sees current values.
                    boxes.Add((box, () => Points().ElementAtOrDefault(index) ?? ""));
                    line.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                        Children = { number, box } });
                }
                add = AddButton(Words(field, "add_point_tooltip"));
                add.Margin = new Thickness(0, 0, 0, 4);
                line.Children.Add(add);
                host.Children.Add(Labelled(field, line));
                add.IsEnabled = CanAdd();
                return;
            }
            // The node's own trim_start and trim_end fields supply header names, the first row's
            // placeholders and the tips.
            var start = _values.Page.Node.Field("trim_start");
            var end = _values.Page.Node.Field("trim_end");
            // Row numbers appear only once there is more than one row.
            var extras = rows.Count > 1;
            // Columns: 0 row number, 1 IN, 2 gap, 3 OUT, 4 gap, 5 piece length, 6 the plus; row 0
            // holds the headers.
            var table = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,12,*,12,Auto,Auto") };
            table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            void At(Control control, int row, int column)
            {
                Grid.SetRow(control, row);
                Grid.SetColumn(control, column);
                table.Children.Add(control);
            }
            static TextBlock Cell(string text) => new () { Classes = { "note" }, Text = text, Margin = new Thickness(1, 0, 0, 2) };
            At(Cell(start?.Name ?? "IN"), 0, 1);
            At(Cell(end?.Name ?? "OUT"), 0, 3);
            var lengthCell = Cell(Lang.T("Кусок"));
            // The action tells which of the two is meant, since a kept piece
            // is the complement of a cut.
            ToolTip.SetTip(lengthCell, Lang.T(action == "cut"
                ? "Длительность куска, который будет вырезан"
                : "Длительность куска, который останется"));
            At(lengthCell, 0, 5);
            for (var at = 0; at < rows.Count; at++)
            {
                var index = at;
                table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                if (extras)
                {
                    var number = new TextBlock { Classes = { "note" },
                        Text = (index + 1).ToString(CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 4) };
                    At(number, index + 1, 0);
                }
                foreach (var (which, column, definition) in new[] { ("start", 1, start), ("end", 3, end) })
                {
                    // Reads the row fresh each time; an index past the end gives a default tuple
                    // whose null text becomes empty.
                    string Held() => (which == "start" ? Rows().ElementAtOrDefault(index).Item1
                                                       : Rows().ElementAtOrDefault(index).Item2) ?? "";
                    // A commit sends point with [index, "start" or "end", text], so the handler
                    // knows which box of which row changed.
                    var box = TimeBox($"trim_{which}_{index}",
                        index == 0 ? definition?.Placeholder ?? "" : "", definition?.Tip ?? "",
                        text => _values.Click("point", "trim_rows", new JsonArray(index, which, text)),
                        Held);
                    box.Margin = new Thickness(0, 0, 0, 4);
                    boxes.Add((box, Held));
                    At(box, index + 1, column);
                }
                var length = new TextBlock { Classes = { "note" },
                    Text = PieceLength(rows[index].Item1, rows[index].Item2), VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 96, Margin = new Thickness(0, 0, 10, 4) };
                ToolTip.SetTip(length, Lang.T(action == "cut"
                    ? "Длительность куска, который будет вырезан"
                    : "Длительность куска, который останется"));
                lengths.Add((length, index));
                At(length, index + 1, 5);
                // The plus sits on the last row only.
                if (index == rows.Count - 1)
                {
                    add = AddButton(Words(field, "add_tooltip"));
                    add.Margin = new Thickness(0, 0, 0, 4);
                    add.VerticalAlignment = VerticalAlignment.Center;
                    At(add, index + 1, 6);
                }
            }
            host.Children.Add(Labelled(field, table));
            if (add != null) add.IsEnabled = CanAdd();
        }
    }

    /// <summary>
    /// The Russian variant of an extra text under a Russian UI, falling back to the plain key, then
    /// to empty.
    /// </summary>
    private static string Words(Field field, string key)
    {
        var text = field.Extra(Lang.Code == "ru" ? key + "_ru" : key);
        return text is { Length: > 0 } ? text : field.Extra(key) ?? "";
    }

    /// <summary>
    /// Registers a repaint under a raw id without running it, for controls watching ids that need
    /// not be fields of this form.
    /// </summary>
    private void WatchId(string id, Action repaint)
    {
        if (!_cells.TryGetValue(id, out var cell))
            _cells[id] = cell = [];
        cell.Add(repaint);
    }

    private Button AddButton(string tip)
    {
        // Every plus shares one automation id; the plus from the current build is the only one on
        // screen.
        var add = new Button { Classes = { "tool" }, Content = Icons.Sign("plus") };
        AutomationProperties.SetAutomationId(add, "trim_add");
        ToolTip.SetTip(add, tip);
        // The tooltip still shows while the plus is disabled.
        ToolTip.SetShowOnDisabled(add, true);
        add.Click += async (_, _) =>
        {
            // The limits are checked again at click time, since the enabled state was set at the
            // last repaint.
            if (!CanAdd()) return;
            _values.Click("add_row", "trim_rows", null);
            // A new row opens at the player's position: take the loop off
            // first, or the fresh A/B pair would play the old range.
            if (Player.Shared.Running) await Player.Shared.ClearLoop();
        };
        return add;
    }

    /// A timecode box: digits typed at the end are masked into hh:mm:ss,mmm,
    /// Enter, focus loss and the spin buttons commit, and the spin buttons
    /// step the part of the timecode the cursor stands in.
    private TextBox TimeBox(string id, string placeholder, string tip, Action<string> commit, Func<string> held)
    {
        // The box starts with the held text; commit and held are supplied by the caller, so the
        // same box serves rows and split points.
        var box = new TextBox { Classes = { "masks" }, Text = held(), PlaceholderText = placeholder,
            MinHeight = 26, Padding = new Thickness(8, 2), VerticalContentAlignment = VerticalAlignment.Center };
        PixelGrid.Field(box);
        AutomationProperties.SetAutomationId(box, id);
        if (tip.Length > 0)
            ToolTip.SetTip(box, tip);
        // True while the text was produced by the digit mask, so a commit completes it to a full
        // timecode.
        var masked = false;
        void Commit()
        {
            var text = (box.Text ?? "").Trim();
            // A masked partial entry is padded with zeros to nine digits: "01:3" has digits 013,
            // padded to 013000000, which becomes "01:30:00,000".
            if (masked && MaskDigits(text) is { Length: > 0 } digits)
                text = Masked(digits.PadRight(9, '0'));
            masked = false;
            if (text != (box.Text ?? "").Trim())
                box.Text = text;
            // Nothing is sent when the text equals the stored value, so leaving the box without an
            // edit does not write.
            if (text != held())
                commit(text);
        }
        // Both key handlers are added for the tunnel phase, so they run before the text box's own
        // handling of the key and can mark it handled.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
                return;
            }
            // Backspace right after a separator takes the digit before it too.
            if (e.Key == Key.Back && box.SelectionStart == box.SelectionEnd
                && box.CaretIndex == (box.Text ?? "").Length
                && MaskDigits(box.Text ?? "") is { Length: > 0 } digits
                && ((box.Text ?? "").EndsWith(':') || (box.Text ?? "").EndsWith(',')))
            {
                // "01:30:" has digits 0130; dropping the last gives 013, redrawn without a
                // trailing separator as "01:3".
                box.Text = Masked(digits[..^1], open: false);
                box.CaretIndex = box.Text.Length;
                masked = true;
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // The mask applies only when a single character is typed at the end of the text or over a
        // full selection; edits in the middle fall through to normal typing.
        box.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            var typed = e.Text ?? "";
            var text = box.Text ?? "";
            var all = text.Length > 0 && Math.Abs(box.SelectionEnd - box.SelectionStart) == text.Length;
            var atEnd = box.SelectionStart == box.SelectionEnd && box.CaretIndex == text.Length;
            if (typed.Length != 1 || !(all || atEnd)) return;
            // A full selection starts the mask afresh; text that is no partial timecode (null
            // digits) is left to normal typing.
            var digits = all ? "" : MaskDigits(text);
            if (digits == null) return;
            if (char.IsDigit(typed[0]))
            {
                // Nine digits fill hh:mm:ss,mmm, so a tenth is swallowed.
                if (digits.Length >= 9)
                {
                    e.Handled = true;
                    return;
                }
                box.Text = Masked(digits + typed);
            }
            else if (typed is not (":" or "," or ".") || digits.Length == 0)
                return;
            // Separators typed by hand are swallowed after a digit, because Masked inserts them
            // itself; a separator in an empty box, or any other character, was passed on above.
            box.CaretIndex = (box.Text ?? "").Length;
            masked = true;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Leaving the box commits, just as Enter does.
        box.LostFocus += (_, _) => Commit();
        var spin = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
        // Two repeat buttons, up adding and down subtracting.
        foreach (var (direction, sign) in new[] { (1, "chevron-up"), (-1, "chevron-down") })
        {
            var icon = Icons.Sign(sign);
            icon.Width = icon.Height = 8;
            // Not focusable, so pressing a spin button leaves the caret where it was in the box;
            // held down, it repeats after 420 ms every 110 ms.
            var button = new RepeatButton { Classes = { "spin" }, Content = icon, Focusable = false,
                Delay = 420, Interval = 110, Padding = new Thickness(4, 0), MinHeight = 0, Height = 11,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            AutomationProperties.SetAutomationId(button, id + "_" + (direction > 0 ? "up" : "down"));
            ToolTip.SetTip(button, Lang.T("Шаг по секции, где стоит курсор: часы, минуты, секунды или кадр (у звука — миллисекунда). Без курсора — секунды. Удержание ускоряет: каждый повтор на единицу больше."));
            // Per-press state: which section to step, the current step size and whether the box
            // had focus.
            var part = 2;
            var units = 1;
            var focused = false;
            // The repeat button handles the press itself, so handledEventsToo is needed to see it;
            // the section is read at press time from the caret, or seconds without focus.
            button.AddHandler(InputElement.PointerPressedEvent, (_, _) =>
            {
                focused = box.IsFocused;
                part = Section(box.Text ?? "", focused ? box.CaretIndex : null);
                units = 1;
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            // Each repeat steps one unit more than the last: 1, then 2, then 3 units, so a held
            // button speeds up.
            button.Click += (_, _) =>
            {
                Step(box, direction * units, part, focused);
                units++;
            };
            // Releasing the button commits the stepped text, so a long hold sends one value at the
            // end instead of one per repeat.
            button.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Commit(),
                RoutingStrategies.Bubble, handledEventsToo: true);
            spin.Children.Add(button);
        }
        box.InnerRightContent = spin;
        return box;
    }

    /// The digits of a timecode being typed, or null when the text is not one.
    private static string? MaskDigits(string text) =>
        MaskShape.IsMatch(text) ? new string(text.Where(char.IsDigit).ToArray()) : null;

    /// Digits laid out as hh:mm:ss,mmm; open leaves the separator after the
    /// last digit.
    private static string Masked(string digits, bool open = true)
    {
        // Separators follow the 2nd, 4th and 6th digit: "0130" gives "01:30:" with open, or
        // "01:30" with open false, which breaks before the trailing separator.
        var text = new StringBuilder();
        for (var at = 0; at < digits.Length; at++)
        {
            text.Append(digits[at]);
            if (at == digits.Length - 1 && !open) break;
            if (at is 1 or 3)
                text.Append(':');
            else if (at == 5)
                text.Append(',');
        }
        return text.ToString();
    }

    /// Step one part of a timecode box by count units; the last part steps
    /// whole frames once the frame length is known.
    private void Step(TextBox box, int count, int part, bool focused)
    {
        // Text that does not parse as a timecode is left as is.
        if (Seconds(box.Text ?? "") is not { } seconds) return;
        var frame = TakeNumber("frame") ?? 0;
        // With a frame length the last section snaps to the frame grid first: frame 0.04 and 1.01
        // s gives round(25.25) = 25, plus one frame is 26 · 0.04 = 1.04 s. Without it, the
        // section's unit from Units is added count times.
        var text = Timecode(part == 3 && frame > 0
            ? (Math.Round(seconds / frame) + count) * frame
            : seconds + count * Units[part]);
        box.Text = text;
        if (!focused) return;
        var colon = text.IndexOf(':');
        // The caret goes back to the end of the stepped section: in "01:02:03,500" the first colon
        // is at 2, giving 2, 5, 8 or 12, so further presses keep stepping the same part.
        box.CaretIndex = new[] { colon, colon + 3, colon + 6, text.Length }[part];
    }

    /// The player buttons: one per enabled choice, in one row.
    private Control PlayerRow(Field field)
    {
        // One equal-width row; disabled choices get no button at all.
        var row = new UniformGrid { Rows = 1 };
        foreach (var choice in _values.ChoicesOf(field).Where(choice => !choice.Off))
        {
            var option = field.OptionOf(choice.Key);
            var button = new Button { Classes = { "switch" }, Content = option?.Name ?? choice.Key,
                Margin = new Thickness(0, 0, 4, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            AutomationProperties.SetAutomationId(button, "player_" + choice.Key);
            if (option?.Tip is { Length: > 0 })
                ToolTip.SetTip(button, option.Tip);
            // The choice key is the action PlayerDo performs.
            var action = choice.Key;
            button.Click += async (_, _) => await PlayerDo(action);
            row.Children.Add(button);
        }
        return Labelled(field, row);
    }

    /// <summary>
    /// Open and close work whether or not the player is running; every other action needs a running
    /// player that shows the file the page has chosen. Any exception ends in one refusal message.
    /// </summary>
    private async Task PlayerDo(string action)
    {
        var player = Player.Shared;
        try
        {
            switch (action)
            {
                case "open":
                {
                    if (!player.Installed)
                    {
                        Say(Lang.T("Плеер не установлен: install\\Install-Portable-mpv.cmd"), refused: true);
                        return;
                    }
                    // The take is refreshed so the player opens the file that is chosen now.
                    Take(fresh: true);
                    var path = TakeText("path");
                    if (path.Length == 0)
                    {
                        Say(Lang.T("Сначала выберите файл выше"), refused: true);
                        return;
                    }
                    await player.Open(path);
                    // Waits for the player to load, with a six-second TimeSpan, before reporting
                    // the file as opened.
                    await player.Loaded(TimeSpan.FromSeconds(6));
                    Say(Lang.T("Открыто в плеере") + ": " + Path.GetFileName(path));
                    return;
                }
                case "close":
                    player.Close();
                    Say(Lang.T("Плеер закрыт"));
                    return;
            }
            // The marking actions below need points from a player that is open.
            if (!player.Running)
            {
                Say(Lang.T("Плеер не открыт"), refused: true);
                return;
            }
            // Points from a file other than the chosen one are refused here.
            if (!await ShowsChosen(player)) return;
            switch (action)
            {
                case "both":
                {
                    // Both loop points go into the last row as IN and OUT.
                    var (start, end) = await player.Loop();
                    WritePoints(start, end);
                    break;
                }
                case "take_a":
                    // The loop's A point becomes the next split point.
                    WriteSplit((await player.Loop()).Item1);
                    break;
                case "mark_point":
                    WriteSplit(await player.Position());
                    break;
                case "mark_in" or "mark_out":
                {
                    // Without a playback position nothing is marked.
                    if (await player.Position() is not { } position)
                    {
                        Say(Lang.T("В плеере нет точек A/B: поставьте их клавишей l"), refused: true);
                        return;
                    }
                    // The position becomes the player's loop A for IN or B for OUT, and the same
                    // side of the last row.
                    await player.SetLoop(action == "mark_in", position);
                    if (action == "mark_in")
                        WritePoints(position, null);
                    else
                        WritePoints(null, position);
                    break;
                }
            }
        }
        catch (Exception failure)
        {
            Say(Lang.T("Плеер не запустился") + ": " + failure.Message, refused: true);
        }
    }

    /// Whether the player shows the file the page has chosen: points from
    /// another file are not taken over.
    private async Task<bool> ShowsChosen(Player player)
    {
        // An empty answer means the player reports no file.
        var shown = await player.Shown();
        if (shown.Length == 0)
        {
            Say(Lang.T("В плеере нет точек A/B: поставьте их клавишей l"), refused: true);
            return false;
        }
        Take(fresh: true);
        var chosen = TakeText("path");
        // Paths are compared fully resolved and case-insensitively; an empty chosen path never
        // matches.
        if (chosen.Length == 0 || !string.Equals(FullPath(shown), FullPath(chosen), StringComparison.OrdinalIgnoreCase))
        {
            Say(Lang.F("В плеере открыт другой файл: {0}. Нажмите «Открыть в плеере», чтобы показать выбранный — точки чужого файла сюда не переносятся.",
                Path.GetFileName(shown)), refused: true);
            return false;
        }
        return true;

        static string FullPath(string path)
        {
            // A path GetFullPath cannot resolve is compared as given.
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }
    }

    /// The player's IN and OUT into the last row.
    private void WritePoints(double? start, double? end)
    {
        // With neither point there is nothing to write.
        if (start == null && end == null)
        {
            Say(Lang.T("В плеере нет точек A/B: поставьте их клавишей l"), refused: true);
            return;
        }
        // Points always go into the last row; index 0 is the carried trim_start/trim_end pair.
        var row = Rows().Count - 1;
        var said = new List<string>();
        // The row number is said only for rows past the first, e.g. "2: IN 00:01:00,000".
        var prefix = row > 0 ? $"{row + 1}: " : "";
        if (start is { } from)
        {
            _values.Click("point", "trim_rows", new JsonArray(row, "start", Timecode(from)));
            said.Add(prefix + "IN " + Timecode(from));
        }
        if (end is { } to)
        {
            _values.Click("point", "trim_rows", new JsonArray(row, "end", Timecode(to)));
            said.Add(prefix + "OUT " + Timecode(to));
        }
        // Both sides together read like "IN 00:01:00,000   OUT 00:02:00,000".
        Say(string.Join("   ", said));
    }

    /// The player's position into the last split point, only after the
    /// earlier points.
    private void WriteSplit(double? position)
    {
        // No position means no point to write.
        if (position is not { } at)
        {
            Say(Lang.T("В плеере нет точек A/B: поставьте их клавишей l"), refused: true);
            return;
        }
        var points = Points();
        // Every point but the last; points that do not parse are left out of the comparison.
        var earlier = points.Take(points.Count - 1).Select(Seconds).OfType<double>().ToList();
        // A split only moves forward: with points ["00:01:00,000", ""] and the player at 50 s, 50
        // is not past 60, so the point is refused.
        if (earlier.Count > 0 && at <= earlier.Max())
        {
            Say(Lang.F("Плеер стоит на {0} — это не дальше точки {1}. Сплит берётся только вперёд: прокрутите дальше.",
                Timecode(at), Timecode(earlier.Max())), refused: true);
            return;
        }
        // The position fills the last point, index Count - 1, the one that is still open.
        _values.Click("split_point", "trim_rows", new JsonArray(points.Count - 1, Timecode(at)));
        Say(Lang.F("Точка {0}", points.Count) + ": " + Timecode(at));
    }

    /// <summary>
    /// Upper bounds CanAdd enforces: split points and trim rows.
    /// </summary>
    private const int SplitMaxPoints = 30;
    private const int TrimMaxVariants = 20;

    /// A tick box and its caption side by side.
    private static Control Faced(string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        panel.Children.Add(TickBox());
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// The tick box: a bordered box with the check path in it.
    private static Border TickBox()
    {
        // The check shape from the shared Tick geometry, drawn inside the bordered box.
        var check = new Avalonia.Controls.Shapes.Path { Classes = { "tick" }, Data = Tick };
        return new Border { Classes = { "tickbox" }, Child = check };
    }

    /// A flag that sits at its own size in a row of flags beside its
    /// neighbours, the tooltip on the flag.
    private ToggleButton Flag(Field field)
    {
        var flag = new ToggleButton { Classes = { "switch" }, Content = Faced(field.Name),
            Margin = new Thickness(0, 0, 6, 6) };
        AutomationProperties.SetAutomationId(flag, "field_" + field.Id);
        if (field.Tip.Length > 0)
            ToolTip.SetTip(flag, field.Tip);
        // The flag writes "true" or "false" as text from its own state after the click.
        flag.Click += (_, _) => _values.Set(field, flag.IsChecked == true ? "true" : "false");
        // The stored value, read through IsOn, sets the tick on the first run and after any later
        // change.
        Watch(field, () => flag.IsChecked = _values.IsOn(field));
        return flag;
    }

    /// A field's choices as key, disabled, caption and option: the values'
    /// catalogue when it has one, otherwise the field's own options.
    private IReadOnlyList<(string, bool, string, Option?)> ChoicesOf(Field field)
    {
        // A catalogue from the store wins; otherwise the field's declared options are used, all of
        // them enabled.
        var catalogue = _values.ChoicesOf(field);
        if (catalogue.Count == 0)
            return field.Options.Select(option => (option.Key, false, option.Name, (Option?)option)).ToList();
        return catalogue.Select(choice =>
        {
            var option = field.OptionOf(choice.Key);
            // The caption prefers the declared option's name, then the catalogue label, then the
            // raw key.
            return (choice.Key, choice.Off, option?.Name ?? (choice.Label.Length > 0 ? choice.Label : choice.Key), option);
        }).ToList();
    }

    /// Choices: one switch per option in catalogue order. The disabled entries
    /// a catalogue brings join the same row.
    private Control Choice(Field field)
    {
        // One switch per choice in an EvenWrap line; disabled entries stay in the line but cannot
        // be pressed.
        var line = new EvenWrap();
        var buttons = new List<(ToggleButton, string)>();
        foreach (var (key, off, caption, option) in ChoicesOf(field))
        {
            var button = new ToggleButton { Classes = { "switch" }, Content = caption,
                Margin = new Thickness(0, 0, 4, 4),
                IsEnabled = !off,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            if (option is not null)
                ChoiceTones.Wear(button, option.ToneInUse);
            AutomationProperties.SetAutomationId(button, $"field_{field.Id}_{key}");
            if (option?.Tip is { Length: > 0 }) ToolTip.SetTip(button, option.Tip);
            else if (field.Tip.Length > 0) ToolTip.SetTip(button, field.Tip);
            if (off) ToolTip.SetShowOnDisabled(button, true);
            // A toggle flips itself on click; resetting IsChecked from the stored value keeps the
            // button matching what the store holds.
            button.Click += (_, _) => { _values.Set(field, key); button.IsChecked = _values.Get(field) == key; };
            buttons.Add((button, key));
            line.Children.Add(button);
        }
        // Checks the button whose key equals the stored value and clears the rest; when no key
        // matches, none is checked.
        Watch(field, () =>
        {
            var selected = _values.Get(field);
            foreach (var (button, id) in buttons) button.IsChecked = id == selected;
        });
        return line;
    }

    private Control Presets(Field field)
    {
        var host = new StackPanel { Margin = new Thickness(0, 0, 0, 2) };
        var buttons = new List<(ToggleButton Button, string Id)>();
        var groups = new List<(string Id, string Name, List<Preset> Presets)>();
        // Presets are grouped by group id in first-seen order; a group's name comes from the first
        // of its presets that carries one.
        foreach (var preset in field.Presets)
        {
            var at = groups.FindIndex(group => group.Id == preset.Group);
            if (at < 0) groups.Add((preset.Group, preset.GroupName, []));
            else if (groups[at].Name.Length == 0 && preset.GroupName.Length > 0)
                groups[at] = (groups[at].Id, preset.GroupName, groups[at].Presets);
            // A group just added is the last entry, hence ^1.
            groups[at < 0 ? ^1 : at].Presets.Add(preset);
        }
        var most = groups.Select(group => group.Presets.Count).DefaultIfEmpty(1).Max();
        // Up to six presets in the largest group make one row; more are split into two rows: 9
        // gives 5 columns. With no groups the count is 1.
        var columns = most <= 6 ? most : (most + 1) / 2;
        // Group names are shown, each in the shared FieldName column, only if at least one group
        // has a name.
        var grouped = groups.Any(group => group.Name.Length > 0);
        foreach (var group in groups)
        {
            var (id, name, presets) = group;
            // Every group uses the same column count, so buttons line up from group to group.
            var grid = new UniformGrid { Columns = columns };
            if (grouped)
            {
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                line.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
                line.Children.Add(new TextBlock { Classes = { "fieldname" }, Text = name,
                    Margin = new Thickness(1, 5, 14, 4), VerticalAlignment = VerticalAlignment.Top });
                Grid.SetColumn(grid, 1);
                line.Children.Add(grid);
                host.Children.Add(line);
            }
            else
            {
                host.Children.Add(grid);
            }
            foreach (var preset in presets)
                grid.Children.Add(PresetButton(field, preset, buttons));
        }
        // Selection is read through PresetOf, not the raw value, and checks the matching preset
        // button across all groups.
        Watch(field, () =>
        {
            var selected = _values.PresetOf(field);
            foreach (var (button, id) in buttons) button.IsChecked = id == selected;
        });
        return host;
    }

    private ToggleButton PresetButton(Field field, Preset preset, List<(ToggleButton, string)> buttons)
    {
        var id = preset.Id;
        // A NaN height lets the button grow when a long upper-cased name wraps onto more lines.
        var button = new ToggleButton { Classes = { "switch", "preset" },
            Margin = new Thickness(0, 0, 4, 4),
            Content = new TextBlock { Text = Upper(preset.Name), TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = double.NaN, Padding = new Thickness(8, 3) };
        ChoiceTones.Wear(button, preset.Tone);
        AutomationProperties.SetAutomationId(button, $"preset_{field.Id}_{id}");
        // The tooltip always starts with the preset's name, followed by its tip on the next line
        // when there is one.
        var tip = preset.Tip.Length > 0 ? preset.Name + "\n" + preset.Tip : preset.Name;
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) =>
        {
            _values.Set(field, id);
            button.IsChecked = _values.PresetOf(field) == id;
        };
        buttons.Add((button, id));
        return button;
    }

    /// Checkbox catalogues, two side by side unless either has more than 12
    /// entries or a caption longer than 30 characters.
    private Control Groups(List<Field> fields)
    {
        // Wide with more than 12 choices or a caption longer than SplitMaxPoints, 30 characters;
        // ChoicesOf runs again on each call.
        bool Wide(int at) =>
            ChoicesOf(fields[at]).Count > 12
            || ChoicesOf(fields[at]).Select(choice => choice.Item3.Length).DefaultIfEmpty(0).Max() > SplitMaxPoints;
        var host = new StackPanel();
        var steps = new List<(int At, int Count)>();
        for (var at = 0; at < fields.Count;)
        {
            // Pairs are taken greedily: narrow A, wide B, narrow C and narrow D give A alone (its
            // neighbour is wide), B alone, then C beside D.
            var count = Wide(at) || at + 1 >= fields.Count || Wide(at + 1) ? 1 : 2;
            steps.Add((at, count));
            at += count;
        }
        foreach (var (at, count) in steps)
        {
            var pair = new Grid();
            for (var index = 0; index < count; index++)
            {
                pair.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                var group = Ticks(fields[at + index]);
                Grid.SetColumn(group, index);
                pair.Children.Add(group);
            }
            host.Children.Add(pair);
        }
        return host;
    }

    /// A catalogue of checkboxes as its own block: the field name on a head
    /// line with the picked-of-total count, then one tile per entry with a
    /// tick in it. The tiles are built once (a rebuilt box loses its keyboard
    /// focus); the watchers only sync the ticks and the count, and the columns
    /// follow the block's width.
    private Control Ticks(Field field)
    {
        // The choices are read once; tiles are made for this catalogue only, and a new catalogue
        // needs a rebuild.
        var choices = ChoicesOf(field);
        var host = new StackPanel();
        var title = new TextBlock { Classes = { "blockname" }, Text = NameOf(field), TextWrapping = TextWrapping.Wrap };
        if (field.Tip.Length > 0)
            ToolTip.SetTip(title, field.Tip);
        var head = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 2, Margin = new Thickness(0, 0, 0, 6), MinHeight = 20, Children = { title } };
        host.Children.Add(head);
        var plate = new Border { Classes = { "block", "ticks" }, Child = host };
        if (choices.Count == 0)
        {
            host.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("список пуст") });
            return plate;
        }
        var longest = choices.Select(choice => choice.Item3.Length).Max();
        // The column step wide enough for the longest caption at the card font.
        var size = App.SizeOf("FontCard", 11.5);
        // Column step in pixels: tick box and padding plus 6.4 px per caption character, scaled by
        // the card font against 11.5. Longest caption 20 at size 11.5 needs 20 + 128 + 26 = 174.
        var need = 20d + longest * 6.4 * size / 11.5 + 26;
        var grid = new Grid();
        host.Children.Add(grid);
        int columns = 0;
        void Fit(double width)
        {
            if (width <= 0) return;
            // Between one and four columns: a 600 px plate with a 174 px step gives (600 - 16) /
            // 174 = 3 columns; a zero or negative width changes nothing.
            var wanted = Math.Clamp((int)((width - 16) / need), 1, 4);
            // Never more columns than entries.
            wanted = Math.Min(wanted, choices.Count);
            // The grid is relaid only when the column count actually changes.
            if (wanted == columns) return;
            columns = wanted;
            Lay(grid, columns);
        }
        plate.SizeChanged += (_, e) => Fit(e.NewSize.Width);
        var ticks = new List<(ToggleButton, string)>();
        foreach (var (key, off, caption, option) in choices)
        {
            // Each tile takes its colours from the option's tone, or the plain tone when none is
            // set.
            var look = Tones.Of(option?.ToneInUse is { Length: > 0 } tone ? tone : "plain");
            var box = TickBox();
            box.BorderBrush = look.BoxRim;
            box.Background = look.Box;
            var label = new TextBlock { Text = caption, Foreground = look.Ink, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
            Grid.SetColumn(label, 1);
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { box, label } };
            var tick = new ToggleButton { Classes = { "ptick" }, Content = content, IsEnabled = !off };
            AutomationProperties.SetAutomationId(tick, $"field_{field.Id}_{key}");
            var tip = option?.Tip is { Length: > 0 } ? option.Tip : field.Tip;
            if (tip.Length > 0) ToolTip.SetTip(tick, tip);
            if (off) ToolTip.SetShowOnDisabled(tick, true);
            ticks.Add((tick, key));
            var card = new Border { Classes = { "ptile" }, Child = tick, BorderBrush = look.Rim, Background = look.Wash };
            // A ticked tile comes forward; hover lightens it.
            void Card()
            {
                var ticked = tick.IsChecked == true;
                var pointed = card.IsPointerOver;
                // Ticked wins over hover: a ticked tile keeps its on colours under the pointer.
                card.BorderBrush = ticked ? look.RimOn : pointed ? look.RimOver : look.Rim;
                card.Background = ticked ? look.WashOn : pointed ? look.WashOver : look.Wash;
                box.BorderBrush = ticked ? look.FillRim : look.BoxRim;
                box.Background = ticked ? look.Fill : look.Box;
            }
            tick.IsCheckedChanged += (_, _) => Card();
            card.PointerEntered += (_, _) => Card();
            card.PointerExited += (_, _) => Card();
            grid.Children.Add(card);
        }
        // One column until the first SizeChanged gives a real width.
        Lay(grid, 1);
        void Store()
        {
            // The value is every ticked key in tile order, one per line; an empty string means
            // nothing is ticked.
            _values.Set(field, string.Join('\n', ticks.Where(item => item.Item1.IsChecked == true).Select(item => item.Item2)));
        }
        foreach (var (tick, _) in ticks)
            tick.Click += (_, _) => Store();
        Watch(field, () =>
        {
            // Ticks follow the stored picks, so a change from elsewhere shows here.
            var picked = _values.Picked(field);
            foreach (var (tick, key) in ticks) tick.IsChecked = picked.Contains(key);
        });
        var count = new TextBlock { Classes = { "count" } };
        // Only picked keys that have a tile count towards "n of total"; stored keys outside the
        // catalogue are ignored.
        Watch(field, () => count.Text = Lang.F("{0} из {1}", _values.Picked(field).Count(key => ticks.Any(item => item.Item2 == key)), ticks.Count));
        head.Children.Add(count);
        // The all and none buttons appear only for catalogues with more than three entries.
        if (ticks.Count > 3)
        {
            head.Children.Add(BulkButton("ВСЕ", "Отметить все.", true));
            head.Children.Add(BulkButton("СНЯТЬ", "Снять все отметки.", false));
        }
        return plate;

        Button BulkButton(string word, string tip, bool on)
        {
            var button = new Button { Classes = { "small" }, Content = Lang.T(word),
                VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(button, Lang.T(tip));
            // "All" stores every enabled key, skipping disabled entries; "none" stores an empty
            // value.
            button.Click += (_, _) => _values.Set(field, on
                ? string.Join('\n', ticks.Where(item => item.Item1.IsEnabled).Select(item => item.Item2)) : "");
            return button;
        }
    }

    /// A single-line text field: commits on focus loss and on Enter, and
    /// follows the value while it has no focus.
    private TextBox TextBox(Field field)
    {
        // Writes only when the text differs from the stored value, on focus loss or Enter.
        var box = new TextBox { PlaceholderText = field.Placeholder, Classes = { "masks" }, MinHeight = 24,
            Padding = new Thickness(8, 2), VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4) };
        void Commit()
        {
            if ((box.Text ?? "") != _values.Get(field))
                _values.Set(field, box.Text ?? "");
        }
        PixelGrid.Field(box);
        AutomationProperties.SetAutomationId(box, $"field_{field.Id}");
        if (field.Tip.Length > 0)
            ToolTip.SetTip(box, field.Tip);
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        // A focused box is never overwritten, so typing is not replaced by the stored value
        // mid-edit.
        Watch(field, () => { if (!box.IsFocused && (box.Text ?? "") != _values.Get(field)) box.Text = _values.Get(field); });
        return box;
    }

    /// A path box with a button that fills it from the file picker.
    private Control FileBox(Field field)
    {
        // The picker writes the store and the box directly; the text box itself still commits
        // typed paths on its own.
        var box = TextBox(field);
        var pick = new Button { Classes = { "tool" }, Content = Icons.Sign("file"),
            Margin = new Thickness(4, 0, 0, 4), VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(pick, Lang.T("Выбрать файл."));
        AutomationProperties.SetAutomationId(pick, $"pick_{field.Id}");
        pick.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(pick) is not { } window) return;
            // One file; the dialog title is the field's name.
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = field.Name, AllowMultiple = false,
            });
            // Files without a local path are ignored, as is a cancelled dialog.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            {
                _values.Set(field, path);
                box.Text = _values.Get(field);
            }
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(box);
        Grid.SetColumn(pick, 1);
        row.Children.Add(pick);
        return row;
    }

    /// A stripe beside a whole block (head, fields and lists together), its
    /// colour from the block's class (g-codecs and the rest).
    private static Control Striped(Control body, string block)
    {
        // The stripe's colour class is "g-" plus the block id, with nameless blocks using
        // "g-parameters".
        var stripe = new Border { Classes = { "stripe", "g-" + (block.Length > 0 ? block : "parameters") } };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(stripe);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        return row;
    }

    /// A plain numeric (or int) box; text that is no number is put back. The
    /// arrow keys step the value (min/max/step from the form json when given,
    /// else 1).
    private TextBox NumberBox(Field field)
    {
        // Assigned below; the local functions read it only when called, after it is set.
        TextBox box = null!;
        var step = 1d;
        void Commit()
        {
            // A comma counts as decimal point. Unparsable text is not stored, and the box returns
            // to the stored value.
            if (double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                _values.Set(field, Clamped(parsed));
            box.Text = _values.Get(field);
        }
        string Clamped(double number)
        {
            if (field.Min is { } low && number < low) number = low;
            if (field.Max is { } high && number > high) number = high;
            // Clamped to the declared minimum and maximum, then written with at most six decimals
            // in invariant culture: 2.50000001 becomes "2.5".
            return number.ToString("0.######", CultureInfo.InvariantCulture);
        }
        void Step(int direction)
        {
            // A stored value that is not a number steps from zero.
            if (!double.TryParse(_values.Get(field), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                number = 0;
            // Rounding to six places drops binary fractions: 0.1 + 0.2 is stored as "0.3".
            _values.Set(field, Clamped(Math.Round(number + direction * step, 6)));
        }

        box = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Classes = { "masks" }, Height = 24, MinHeight = 24,
            Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4) };
        AutomationProperties.SetAutomationId(box, $"field_{field.Id}");
        if (field.Tip.Length > 0)
            ToolTip.SetTip(box, field.Tip);
        PixelGrid.Field(box);
        // A missing, zero or negative step falls back to 1.
        step = field.Step is { } given && given > 0 ? given : 1;
        box.LostFocus += (_, _) => Commit();
        // Up and Down commit first, so the step starts from what was typed rather than from the
        // older stored value.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
            else if (e.Key == Key.Up) { Commit(); Step(1); e.Handled = true; }
            else if (e.Key == Key.Down) { Commit(); Step(-1); e.Handled = true; }
        };
        Watch(field, () => { if (!box.IsFocused || (box.Text ?? "") != _values.Get(field)) box.Text = _values.Get(field); });
        return box;
    }

    /// The LUT list: one row per LUT with a pin button and a switch that picks
    /// it, then buttons to add files or a folder and to open the LUTs folder.
    private Control LutList(Field field)
    {
        // The list is built once per build: rows and the count reflect the catalogue at that time,
        // and only the ticks follow later changes.
        var list = new StackPanel { Spacing = 2 };
        var luts = _values.ChoicesOf(field);
        // The LUT chosen at build time; path comparisons ignore case.
        var take = _values.Get(field);
        foreach (var choice in luts)
        {
            var path = choice.Key;
            var pinned = _values.IsPinned(field, path);
            var pin = new Button { Classes = { "tool" }, Content = Icons.Sign("pin"), Margin = new Thickness(0, 0, 4, 0) };
            pin.Classes.Set("on", pinned);
            ToolTip.SetTip(pin, Lang.T(pinned ? "Снять закрепление." : "Закрепить: стоит первым в списке."));
            AutomationProperties.SetAutomationId(pin, $"lut_pin_{Path.GetFileName(path)}");
            // The pin asks the backend to flip this LUT's pinned state.
            pin.Click += (_, _) => _values.Request("lut_pin", new JsonObject
                { ["value"] = path, ["pinned"] = !pinned });
            // The caption is the catalogue label, or the file name when there is none; the full
            // path sits in the tooltip.
            var toggle = new ToggleButton { Classes = { "switch" }, Content = new TextBlock
                { Text = choice.Label.Length > 0 ? choice.Label : Path.GetFileName(path), TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                IsChecked = string.Equals(path, take, StringComparison.OrdinalIgnoreCase) };
            ToolTip.SetTip(toggle, path);
            AutomationProperties.SetAutomationId(toggle, $"lut_{Path.GetFileName(path)}");
            toggle.Click += (_, _) =>
            {
                _values.Set(field, path);
                toggle.IsChecked = string.Equals(_values.Get(field), path, StringComparison.OrdinalIgnoreCase);
            };
            // A pick of another LUT unticks this one.
            Watch(field, () => toggle.IsChecked = string.Equals(_values.Get(field), path, StringComparison.OrdinalIgnoreCase));
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            row.Children.Add(pin);
            row.Children.Add(toggle);
            Grid.SetColumn(toggle, 1);
            list.Children.Add(row);
        }
        if (luts.Count == 0)
            list.Children.Add(new TextBlock { Classes = { "note" },
                Text = Lang.T("В папке LUTs нет ни одного LUT: добавьте файлы или папку."),
                Margin = new Thickness(2, 4) });
        var files = Tool("file", "lut_add_files", "Добавить файлы LUT (.cube, .3dl, .lut): они копируются в папку LUTs программы.");
        var folder = Tool("folder", "lut_add_folder", "Добавить папку с LUT: она копируется в LUTs со своими подпапками.");
        var open = Tool("folder-open", "lut_open", "Открыть папку LUTs.");
        files.Click += async (_, _) => await AddLuts(field, files, folder: false);
        folder.Click += async (_, _) => await AddLuts(field, folder, folder: true);
        open.Click += (_, _) =>
        {
            // The LUTs folder is created if absent, then shown with explorer.exe; a start failure
            // is reported, and the returned process handle is disposed at once.
            var dir = Path.Combine(Paths.Root, "LUTs");
            Directory.CreateDirectory(dir);
            try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { dir }, UseShellExecute = false })?.Dispose(); }
            catch (Exception failure) { Say(failure.Message, refused: true); }
        };
        Button Tool(string sign, string id, string tip)
        {
            var button = new Button { Classes = { "tool" }, Content = Icons.Sign(sign) };
            AutomationProperties.SetAutomationId(button, id);
            ToolTip.SetTip(button, Lang.T(tip));
            return button;
        }
        // The count shows how many LUTs the catalogue listed when the list was built.
        var count = new TextBlock { Classes = { "note" }, Text = Lang.F("LUT в списке: {0}", luts.Count),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(0, 6, 0, 2),
            Children = { files, folder, open, count } };
        // The list scrolls vertically past 260 px instead of stretching the form.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 260,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        return Labelled(field, new StackPanel { Children = { scroll, actions } });
    }

    /// Files or folders into the LUTs folder through the backend: one
    /// request (lut_add), the two only differ in the platform dialog.
    private async Task AddLuts(Field field, Control from, bool folder)
    {
        // Both pickers need a top level; the request always names the field.
        if (TopLevel.GetTopLevel(from) is not { } window) return;
        var request = new JsonObject { ["field"] = field.Id };
        if (folder)
        {
            var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = Lang.T("Папка с LUT"), AllowMultiple = false });
            if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
            request["folder"] = path;
        }
        else
        {
            var picked = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = Lang.T("Файлы LUT"), AllowMultiple = true,
              FileTypeFilter = [new FilePickerFileType("LUT") { Patterns = ["*.cube", "*.3dl", "*.lut"] }] });
            // Only files with a local path are sent; choosing nothing or cancelling sends no
            // request.
            var paths = picked.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
            if (paths.Count == 0) return;
            // Each path becomes a JSON string in the files array.
            request["files"] = new JsonArray(paths.Select(path => (JsonNode)JsonValue.Create(path)!).ToArray());
        }
        var reply = _values.Request("lut_add", request);
        // The backend reports how many LUTs it added; a missing or non-numeric count reads as
        // zero, which is reported as a refusal.
        var added = reply is { } note && note.TryGetProperty("added", out var count)
            && count.ValueKind == JsonValueKind.Number ? count.GetInt32() : 0;
        Say(added > 0 ? Lang.F("Добавлено LUT: {0}", added)
                      : Lang.T("LUT не добавлены: среди выбранного нет файлов .cube, .3dl или .lut."),
            refused: added == 0);
    }

    /// <summary>
    /// The tick's check mark as path geometry.
    /// </summary>
    private static readonly Geometry Tick = Geometry.Parse("M 1.5,5 L 4,7.5 L 8.5,2.5");

    /// <summary>
    /// Kinds drawn full width by TrimControl; they are not in Drawn, so Build checks them first.
    /// </summary>
    private static readonly HashSet<string> TrimKinds =
        ["trim_file_pick", "file_badge", "trim_rows", "mpv_transport", "player_transport"];

    /// <summary>
    /// One timecode part: digits, optionally with a fraction after a point or comma, such as "03"
    /// or "03,5".
    /// </summary>
    private static readonly Regex Token = new(@"^\d+(?:[.,]\d+)?$");

    /// <summary>
    /// The full timecode form Section can split: two or more hour digits, then mm, ss and a
    /// three-digit fraction.
    /// </summary>
    private static readonly Regex Canonical = new(@"^\d{2,}:\d{2}:\d{2}[.,]\d{3}$");

    /// Seconds per step of each timecode part: hours, minutes, seconds, milliseconds.
    private static readonly double[] Units = [3600, 60, 1, 0.001];

    /// <summary>
    /// Every stage of a timecode being typed: "", "1", "12", "12:3", "12:34:5" and "12:34:56,7" all
    /// match, and so does a trailing separator such as "12:".
    /// </summary>
    private static readonly Regex MaskShape =
        new(@"^(\d{0,2}|\d{2}:\d{0,2}|\d{2}:\d{2}:\d{0,2}|\d{2}:\d{2}:\d{2}[,.]\d{0,3})$");
}
