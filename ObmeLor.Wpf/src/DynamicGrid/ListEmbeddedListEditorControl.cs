using System;
using System.Collections;
using System.Windows;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Edits a list column (an EmbeddedListEditor) in an embedded grid of its items: the grid
/// registered for the editor's DataType, or a plain DynamicItemsListGrid of it.
/// </summary>
public class ListEmbeddedListEditorControl : DynamicEditorControl<IList, EmbeddedListEditor>
{
    private IDynamicItemsListGrid? Grid;

    private Action<IDynamicGrid>? _customiseGrid;

    /// <summary>
    /// Runs on the embedded grid before it loads its columns; set after the grid exists, it runs
    /// at once and the grid is loaded again.
    /// </summary>
    public Action<IDynamicGrid>? CustomiseGrid
    {
        get => _customiseGrid;
        set
        {
            _customiseGrid = value;
            if (Grid is null)
                return;
            value?.Invoke(Grid);
            Grid.Refresh(true, true);
        }
    }

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        Grid = (IDynamicItemsListGrid)DynamicGridUtils.CreateDynamicGrid(typeof(DynamicItemsListGrid<>), EditorDefinition.DataType);
        Grid.Reconfigure(options =>
        {
            options.AddRows = EditorDefinition.AddRows;
            if (EditorDefinition.DirectEdit)
                options.DirectEdit = true;
        });
        Grid.Reconfigure();
        _customiseGrid?.Invoke(Grid);
        ((BaseDynamicGrid)Grid).OnChanged += (_, _) => CheckChanged();
        return (FrameworkElement)Grid;
    }

    public override int DesiredHeight() => int.MaxValue;

    public override int DesiredWidth() => int.MaxValue;

    protected override IList RetrieveValue() => Grid!.Items;

    protected override void UpdateValue(IList value)
    {
        Grid!.Items = value;
        Grid.Refresh(true, true);
    }

    public override void SetFocus() => ((UIElement)Grid!).Focus();

    public override void SetColor(Color color)
    {
    }
}
