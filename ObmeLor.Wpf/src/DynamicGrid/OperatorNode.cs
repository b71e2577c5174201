/*
 * Builds an operator picker as a horizontal row of combo boxes, each listing the same operator
 * array. Choosing Not in the last box appends a box set to IsEqualTo, and choosing anything but
 * Not in an earlier box removes every box after it, so Not boxes chain in front of the last one.
 * The last box gives the operator and the box count gives the negation; each selection change
 * raises OperatorChanged with both.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

public class OperatorNode : StackPanel
{
    public delegate void OperatorChangedHandler(FilterEditorOperator op, bool isNot);

    public event OperatorChangedHandler? OperatorChanged;

    private readonly List<ComboBox> _boxes = new List<ComboBox>();

    private FilterEditorOperator[] _operators;

    public OperatorNode(FilterEditorOperator op, bool isNot, FilterEditorOperator[] operators)
    {
        _operators = operators;

        Orientation = Orientation.Horizontal;

        VerticalAlignment = VerticalAlignment.Stretch;

        if (isNot)
        {
            AddBox(FilterEditorOperator.Not);
            AddBox(op);
        }
        else
            AddBox(op);
    }

    /// <summary>
    /// If the last box has no selection, this yields the enum's default value.
    /// </summary>
    public FilterEditorOperator SelectedOperator => _boxes.Last().SelectedItem as FilterEditorOperator? ?? default;

    /// <summary>
    /// An even count means negated: [Not, Contains] is two boxes and gives true, while [Not, Not,
    /// Contains] is three and gives false.
    /// </summary>
    public bool IsNot => _boxes.Count % 2 == 0;

    private ComboBox AddBox(FilterEditorOperator selectedItem)
    {
        var box = new ComboBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        foreach (var item in _operators)
        {
            box.Items.Add(item);
        }
        // SelectedItem is set before the handler is attached, so building a box, even from inside
        // the handler, raises no SelectionChanged.
        box.SelectedItem = selectedItem;
        box.SelectionChanged += ComboBox_SelectionChanged;
        if (_boxes.Count > 0)
        {
            box.Margin = new Thickness(5, 0, 0, 0);
        }
        _boxes.Add(box);
        Children.Add(box);
        return box;
    }

    public void Clear()
    {
        _boxes.Clear();
        Children.Clear();

        AddBox(FilterEditorOperator.IsEqualTo);
        // Raised here directly because the new box's initial selection fires no SelectionChanged.
        OperatorChanged?.Invoke(FilterEditorOperator.IsEqualTo, false);
    }

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box) return;

        var op = box.SelectedItem as FilterEditorOperator? ?? default;

        if (box == _boxes.Last())
        {
            if (op == FilterEditorOperator.Not)
                AddBox(FilterEditorOperator.IsEqualTo);
        }
        else
        {
            if (op != FilterEditorOperator.Not)
            {
                var idx = _boxes.IndexOf(box);
                // Children and _boxes hold the same boxes in the same order, so one range trims
                // both; with four boxes and idx 1, two are removed.
                Children.RemoveRange(idx + 1, _boxes.Count - (idx + 1));
                _boxes.RemoveRange(idx + 1, _boxes.Count - (idx + 1));
            }
        }

        OperatorChanged?.Invoke(SelectedOperator, IsNot);
    }
}
