/*
 * Turns a DynamicGridColumn definition into either a Syncfusion data grid column or a tree grid
 * column. Both creation paths follow the same steps. They construct the column with a
 * PropertyChanged update trigger and set its mapping through the overridable UpdateBinding. Then,
 * only if the definition's editor is a TEditor, they run the subclass Configure followed by shared
 * sizing, header and alignment settings. Alignment comes from the definition and falls back to a
 * choice based on the editor type. Explicit interface members expose the typed results through the
 * non-generic interface.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace ObmeLor.DynamicGrid;

public abstract class DynamicGridEditorColumn<TEditor, TGridColumn, TTreeColumn> : IDynamicGridEditorColumn
    where TEditor : class
    where TGridColumn : GridColumn, new()
    where TTreeColumn : TreeGridColumn, new()
{
    public event DynamicColumnEntityChangedEvent? EntityChanged;

    /// <summary>
    /// Raises EntityChanged with the column name and the changed values; with no subscribers
    /// nothing happens.
    /// </summary>
    public void DoEntityChanged(string columnname, Dictionary<string, object?> changes)
    {
        EntityChanged?.Invoke(this, new(columnname, changes));
    }

    /// <summary>
    /// Dots are not kept in the flat grid mapping. For example, "Customer.Name" maps as
    /// "Customer_Name".
    /// </summary>
    public string MappingName => Definition.ColumnName.Replace('.', '_');

    /// <summary>
    /// The tree grid uses the bracketed, indexer-style path instead, for example "[Customer.Name]".
    /// </summary>
    public string TreeMappingName => $"[{Definition.ColumnName}]";
    protected abstract void Configure(TGridColumn column, TEditor editor);

    public TGridColumn CreateGridColumn()
    {
        var column = new TGridColumn()
        {
            UpdateTrigger = UpdateSourceTrigger.PropertyChanged
        };
        UpdateBinding(column);
        // When the definition's editor is not a TEditor, the column keeps only its mapping and
        // update trigger: no Configure, header or alignment.
        if (Editor != null)
            DoConfigure(column, Editor);

        return column;
    }

    GridColumn IDynamicGridEditorColumn.CreateGridColumn()
    {
        return CreateGridColumn();
    }
    protected DynamicGridEditorColumn(DynamicGridColumn definition)
    {
        Definition = definition;
    }
    
    public DynamicGridColumn Definition { get; set; }
    /// <summary>
    /// Null means the column shows no summary; subclasses override this to return one.
    /// </summary>
    public virtual IDynamicGridSummary? Summary() => null;

    /// <summary>
    /// Null when the definition's editor is missing or is of another type.
    /// </summary>
    public TEditor? Editor => Definition.Editor as TEditor;
    
    protected abstract void Configure(TTreeColumn column, TEditor editor);
    public TTreeColumn CreateTreeGridColumn()
    {
        var column = new TTreeColumn
        {
            UpdateTrigger = UpdateSourceTrigger.PropertyChanged
        };
        UpdateBinding(column);
        if (Editor != null)
            DoConfigure(column, Editor);

        return column;
    }

    TreeGridColumn IDynamicGridEditorColumn.CreateTreeGridColumn()
    {
        return CreateTreeGridColumn();
    }

    protected virtual void UpdateBinding(TGridColumn column)
    {
        column.MappingName = MappingName;
    }
    protected virtual void UpdateBinding(TTreeColumn column)
    {
        column.MappingName = TreeMappingName;
    }

    public virtual void UpdateUIComponent(IDynamicGridGridUIComponent component) { }

    /// <summary>
    /// Any Left variant maps to Left and any Center variant to Center. Every other defined value
    /// maps to Right. When undefined, a NumericEditor gives Right and all other editors give Left.
    /// </summary>
    protected TextAlignment GetTextAlignment(TEditor editor)
    {
        if (Definition.Alignment != Alignment.Undefined)
        {
            if (Definition.Alignment is Alignment.TopLeft or Alignment.MiddleLeft or Alignment.BottomLeft)
            {
                return TextAlignment.Left;
            }
            if (Definition.Alignment is Alignment.TopCenter or Alignment.MiddleCenter or Alignment.BottomCenter)
            {
                return TextAlignment.Center;
            }
            return TextAlignment.Right;
        }
        
        return editor is NumericEditor ? TextAlignment.Right : TextAlignment.Left;
        
    }
    protected HorizontalAlignment GetHorizontalAlignment(TEditor editor)
    {
        if (Definition.Alignment != Alignment.Undefined)
        {
            if (Definition.Alignment is Alignment.TopLeft or Alignment.MiddleLeft or Alignment.BottomLeft)
            {
                return HorizontalAlignment.Left;
            }
            if (Definition.Alignment is Alignment.TopCenter or Alignment.MiddleCenter or Alignment.BottomCenter)
            {
                return HorizontalAlignment.Center;
            }
            return HorizontalAlignment.Right;
        }
        
        return editor is NumericEditor ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        
    }

    /// <summary>
    /// Maps by row: Top variants to Top, Middle variants to Center, and the rest to Bottom. An
    /// undefined alignment gives Center.
    /// </summary>
    protected VerticalAlignment GetVerticalAlignment(TEditor editor)
    {
        if (Definition.Alignment != Alignment.Undefined)
        {
            if (Definition.Alignment is Alignment.TopLeft or Alignment.TopCenter or Alignment.TopRight)
            {
                return VerticalAlignment.Top;
            }
            if (Definition.Alignment is Alignment.MiddleLeft or Alignment.MiddleCenter or Alignment.MiddleRight)
            {
                return VerticalAlignment.Center;
            }
            return VerticalAlignment.Bottom;
        }
        return VerticalAlignment.Center;
    }
    
    /// <summary>
    /// Configure runs first, so the header text and alignment set afterwards replace anything the
    /// subclass set for them.
    /// </summary>
    private void DoConfigure(TGridColumn column, TEditor editor)
    {
        Configure(column, editor);
        column.Width = column.Width;
        // Turning off the column sizer keeps automatic sizing from changing the column's width.
        column.ColumnSizer = GridLengthUnitType.None;
        // A blank caption falls back to the raw column name.
        column.HeaderText = (string.IsNullOrWhiteSpace(Definition.Caption) ? Definition.ColumnName : Definition.Caption);

        column.TextAlignment = GetTextAlignment(editor);
        column.HorizontalHeaderContentAlignment = GetHorizontalAlignment(editor);
    }
    private void DoConfigure(TTreeColumn column, TEditor editor)
    {
        Configure(column, editor);
        column.Width = column.Width;
        column.ColumnSizer = TreeColumnSizer.None;
        column.HeaderText = (string.IsNullOrWhiteSpace(Definition.Caption) ? Definition.ColumnName : Definition.Caption);
        
        column.TextAlignment = GetTextAlignment(editor);
        column.HorizontalHeaderContentAlignment = GetHorizontalAlignment(editor);
    }

    /// <summary>
    /// Starts empty; the list instance itself cannot be replaced, only its contents changed.
    /// </summary>
    public List<string> ExtraColumns { get; } = new();

    /// <summary>
    /// Defaults are variable width, fixed height, filterable and editable; subclasses override
    /// these individually, as the memo column does for height.
    /// </summary>
    public virtual bool VariableWidth => true;

    public virtual bool VariableHeight => false;

    public virtual bool Filtered => true;

    public virtual bool Editable => true;

}
