/*
 * Describes one grid column's name, width, caption, format, alignment and editor. Its constructors
 * fill these from a property, another column, a core grid column or a data type. Each constructor
 * takes its editor through CloneEditor rather than assigning the source's instance. The
 * EditorSequence attributes order the five editable fields 1 to 5, and Editor is kept out of
 * serialization.
 */
using System.Windows;
using ObmeLor.Core;
using System;

namespace ObmeLor.DynamicGrid;

public class DynamicGridColumn : DynamicColumnBase
{

    public DynamicGridColumn()
    {
        // Starts with a NullEditor so Editor is set before any other property is filled in.
        Editor = new NullEditor();
    }

    public DynamicGridColumn(IProperty property)
    {
        ColumnName = property.Name;
        Width = property.Editor.Width;
        Alignment = property.Editor.Alignment;
        Format = property.Editor.Format;
        Editor = property.Editor.CloneEditor();
        Caption = property.Caption;
    }

    public DynamicGridColumn(DynamicGridColumn column)
    {
        ColumnName = column.ColumnName;
        Width = column.Width;
        Caption = column.Caption;
        Format = column.Format;
        Alignment = column.Alignment;
        Editor = column.Editor.CloneEditor();
    }

    public DynamicGridColumn(CoreGridColumn column)
    {
        ColumnName = column.Property.Name;
        Width = column.Width;
        Caption = column.Caption;
        Format = column.Format;
        Alignment = column.Alignment;
        Editor = column.Editor.CloneEditor();
    }

    public DynamicGridColumn(string column, System.Type dataType, BaseEditor? editor = null)
    {
        // The editor given wins; otherwise one is looked up for the data type, and NullEditor is
        // the last resort, so width, caption, format and alignment come from whichever editor was
        // chosen.
        editor ??= EditorUtils.GetEditor(dataType) ?? new NullEditor();
        ColumnName = column;
        Width = editor.Width;
        Caption = editor.Caption;
        Format = editor.Format;
        Alignment = editor.Alignment;
        Editor = editor.CloneEditor();
    }

    [DynamicColumnNameEditor(Visible = Visible.Default)]
    [EditorSequence(1)]
    public string ColumnName { get; set; }

    [EditorSequence(2)]
    [IntegerEditor(Visible = Visible.Default)]
    public int Width { get; set; }

    [EditorSequence(3)]
    [TextBoxEditor(Visible = Visible.Default)]
    public string? Caption { get; set; }

    [EditorSequence(4)]
    [TextBoxEditor(Width = 60, Visible = Visible.Default)]
    public string? Format { get; set; }

    [EnumLookupEditor(typeof(Alignment), Width = 100, Visible = Visible.Default)]
    [EditorSequence(5)]
    public Alignment Alignment { get; set; }

    [DoNotSerialize]
    public BaseEditor Editor { get; set; }

    /// <summary>
    /// Both alignment helpers derive the WPF alignment from the stored Alignment through
    /// DynamicGridUtils; the horizontal one also takes the data type into account.
    /// </summary>
    public VerticalAlignment VerticalAlignment()
    {
        return DynamicGridUtils.VerticalAlignment(Alignment);
    }

    public HorizontalAlignment HorizontalAlignment(System.Type datatype)
    {
        return DynamicGridUtils.HorizontalAlignment(Alignment, datatype);
    }

    public override string ToString()
    {
        return ColumnName;
    }

    public DynamicGridColumn Copy()
    {
        return new DynamicGridColumn(this);
    }

    public static DynamicGridColumn FromProperty(IProperty property)
    {
        return new DynamicGridColumn(property);
    }

    public static DynamicGridColumn? FromCoreGridColumn(CoreGridColumn column)
    {
        return new DynamicGridColumn(column);
    }

    /// <summary>
    /// Unlike the data-type constructor, this returns null rather than falling back to NullEditor
    /// when no editor exists for the column's type.
    /// </summary>
    public static DynamicGridColumn? FromCoreColumn(CoreColumn column)
    {
        var editor = EditorUtils.GetEditor(column.DataType);
        if (editor is null) return null;

        return new DynamicGridColumn
        {
            ColumnName = column.ColumnName,
            Width = editor.Width,
            Caption = editor.Caption,
            Format = editor.Format,
            Alignment = editor.Alignment,
            Editor = editor.CloneEditor()
        };
    }
}
