/*
 * Edits a newline-separated list of station names, shown as one labelled text box per station.
 * SetCount decides how many boxes exist and Rebuild recreates them, while _names holds the text
 * and can be longer than the count, so names survive when the count shrinks and grows again. Each
 * keystroke writes into _names and calls CheckChanged, and RetrieveValue joins the first _count
 * names back into one string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor;

public class StationNamesEditorControl : DynamicEditorControl<string, StationNamesEditor>
{
    private readonly List<string> _names = new();
    private readonly List<TextBox> _boxes = new();

    private StackPanel _panel = null!;
    private int _count;
    private bool _initialised;

    public override void Configure()
    {
        // Everything we need is set up in CreateEditor / SetCount.
    }

    protected override FrameworkElement CreateEditor()
    {
        _panel = new StackPanel();
        return new ScrollViewer
        {
            Content = _panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    public void SetCount(int count)
    {
        // Negative counts become zero, and a repeat of the current count returns early. The first
        // call builds the boxes without calling CheckChanged.
        count = System.Math.Max(count, 0);
        if (_initialised && count == _count)
            return;

        var wasInitialised = _initialised;
        _count = count;
        _initialised = true;

        Rebuild();

        if (wasInitialised)
            CheckChanged();
    }

    private void Rebuild()
    {
        // Pads _names so that every box index has an entry.
        while (_names.Count < _count)
            _names.Add("");

        _panel.Children.Clear();
        _boxes.Clear();

        for (var i = 0; i < _count; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            row.AddColumn(GridUnitType.Auto);
            row.AddColumn(GridUnitType.Star);

            var label = new Label
            {
                Content = $"Station {i + 1}:",
                Width = 80,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // Copying i gives each handler its own index, because the loop variable would
            // otherwise be shared by all of them.
            var index = i; // capture
            var box = new TextBox
            {
                Text = _names[i],
                Height = 25,
                Background = new SolidColorBrush(Colors.LightYellow),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            box.TextChanged += (_, _) =>
            {
                _names[index] = box.Text;
                CheckChanged();
            };

            row.AddChild(label, 0, 0);
            row.AddChild(box, 0, 1);
            _panel.Children.Add(row);
            _boxes.Add(box);
        }
    }

    /// <summary>
    /// Each name is trimmed and trailing newlines are dropped, e.g. names "A", " B ", "" with a
    /// count of 3 give "A\nB".
    /// </summary>
    protected override string RetrieveValue() => 
        string.Join("\n", _names.Take(_count).Select(x => x.Trim())).TrimEnd('\n');

    protected override void UpdateValue(string value)
    {
        _names.Clear();
        // Both \r\n and \n split lines, and a null or empty value gives one empty name. The box
        // count is not changed here.
        _names.AddRange((value ?? "").Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None));
        Rebuild();
    }

    public override int DesiredHeight() => 81;

    public override int DesiredWidth() => int.MaxValue;

    public override void SetColor(Color color)
    {
        foreach (var box in _boxes)
            box.Background = new SolidColorBrush(color);
    }

    public override void SetFocus()
    {
        _boxes.FirstOrDefault()?.Focus();
    }
}
