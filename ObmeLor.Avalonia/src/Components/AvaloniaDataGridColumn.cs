/*
 * Describes DataGrid columns for Avalonia and keeps them in a list that reports its own changes.
 * AvaloniaDataGridColumns wraps a List and raises Changed after each mutation. BeginUpdate and
 * EndUpdate fold a batch of mutations into one event. Each column object holds a property name,
 * caption, width and alignment, and CreateColumn turns it into a real DataGridColumn. The generic
 * base builds the header, binding and width, and each subclass adds a cell template, often with a
 * converter that formats the value or leaves it blank. Filter tells whether an item's named
 * property contains the search text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components;

public class AvaloniaDataGridColumns : IList<IAvaloniaDataGridColumn>
{
    /// <summary>
    /// Backing list. Every mutating member below goes through DoChanged, so subscribers see each
    /// change.
    /// </summary>
    private readonly List<IAvaloniaDataGridColumn> _columns = new ();
    public IAvaloniaDataGridColumn this[int index]
    {
        get => _columns[index];
        set
        {
            _columns[index] = value;
            DoChanged();
        }
    }

    public int Count => _columns.Count;
    public bool IsReadOnly => false;

    public delegate void ChangedEventHandler(AvaloniaDataGridColumns columns);

    public event ChangedEventHandler? Changed;

    /// <summary>
    /// Suppresses calling the Changed event when children are added or removed. Call EndUpdate when done.
    /// </summary>
    public AvaloniaDataGridColumns BeginUpdate()
    {
        // A plain flag, not a counter, so nested BeginUpdate calls are not tracked and the first
        // EndUpdate resumes events.
        _observing = false;
        return this;
    }

    /// <summary>
    /// Ends the suppression of Changed events, forcing a single event if any changes occurred since BeginUpdate.
    /// </summary>
    public AvaloniaDataGridColumns EndUpdate()
    {
        _observing = true;
        // _changed is set only while events are suppressed, so an EndUpdate with no changes since
        // BeginUpdate raises nothing.
        if (_changed)
        {
            DoChanged();
        }

        return this;
    }

    private bool _changed;
    private bool _observing = true;
    
    /// <summary>
    /// While suppressed, DoChanged only marks a change as pending. Otherwise it fires Changed and
    /// clears the pending mark.
    /// </summary>
    private void DoChanged()
    {
        if (!_observing)
        {
            _changed = true;
            return;
        }
        Changed?.Invoke(this);
        _changed = false;
    }

    public AvaloniaDataGridColumns Add(IAvaloniaDataGridColumn item)
    {
        _columns.Add(item);
        DoChanged();
        return this;
    }

    /// <summary>
    /// The explicit ICollection members return void but forward to the fluent versions, so
    /// interface callers still trigger Changed.
    /// </summary>
    void ICollection<IAvaloniaDataGridColumn>.Add(IAvaloniaDataGridColumn item) => Add(item);
    
    public AvaloniaDataGridColumns Clear()
    {
        // Changed fires even when the list was already empty.
        _columns.Clear();
        DoChanged();
        return this;
    }

    void ICollection<IAvaloniaDataGridColumn>.Clear() => Clear();

    public AvaloniaDataGridColumns AddRange(IEnumerable<IAvaloniaDataGridColumn> items)
    {
        // Raises a single Changed for the whole range, even when items is empty.
        _columns.AddRange(items);
        DoChanged();
        return this;
    }

    public bool Contains(IAvaloniaDataGridColumn item)
    {
        return _columns.Contains(item);
    }

    public void CopyTo(IAvaloniaDataGridColumn[] array, int arrayIndex)
    {
        _columns.CopyTo(array, arrayIndex);
    }

    public IEnumerator<IAvaloniaDataGridColumn> GetEnumerator()
    {
        return _columns.GetEnumerator();
    }

    public int IndexOf(IAvaloniaDataGridColumn item)
    {
        return _columns.IndexOf(item);
    }

    public void Insert(int index, IAvaloniaDataGridColumn item)
    {
        _columns.Insert(index, item);
        DoChanged();
    }

    public bool Remove(IAvaloniaDataGridColumn item)
    {
        // Changed fires only when an item was actually found and removed.
        if (_columns.Remove(item))
        {
            DoChanged();
            return true;
        }

        return false;
    }

    public void RemoveAt(int index)
    {
        _columns.RemoveAt(index);
        DoChanged();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return  _columns.GetEnumerator();
    }
}

/// <summary>
/// A non-generic base, so columns for different entity and value types can share one
/// AvaloniaDataGridColumns list.
/// </summary>
public abstract class AvaloniaDataGridColumn : IAvaloniaDataGridColumn
{
    
    public abstract DataGridColumn CreateColumn();
    public abstract bool Filter(object item, string filter);

    public string ColumnName { get; set; }
    public string Caption { get; set; }
    public GridLength Width { get; set; }
    public TextAlignment Alignment { get; set; }
    /// <summary>
    /// The image column overrides this to false.
    /// </summary>
    public virtual bool Searchable => true;
    public Thickness? HeaderMargin { get; set; }

    public Action<IAvaloniaDataGridColumn, object>? Tapped { get; set; }
}

public abstract class AvaloniaDataGridColumn<TEntity, TType> : AvaloniaDataGridColumn
{
    public System.Linq.Expressions.Expression<Func<TEntity, TType>> Column
    {
        // Write-only. It stores the expression's text minus the "x => x." prefix. If the text is
        // "x => x.Total", ColumnName becomes "Total", while a lambda with another parameter name
        // keeps its prefix.
        set { ColumnName = ObmeLor.Core.CoreUtils.ExpressionToString(value).Replace("x => x.", ""); }
    }

    public TColumn CreateColumn<TColumn>()
        where TColumn : DataGridColumn, new()
    {
        var result = new TColumn();
        result.Header = ObmeLor.Core.CoreUtils.NotWhiteSpaceOr(Caption, ColumnName);
        result.HeaderTemplate = new FuncDataTemplate<object>(
            (_ , _) => {
                // The header TextBlock shows Caption. HeaderMargin wins when set; otherwise the
                // margin follows the alignment: none for Center, 12 on the right for Right, and 12
                // on the left for anything else.
                return new TextBlock()
                {
                    Text = Caption,
                    TextAlignment = Alignment,
                    Margin = HeaderMargin ?? Alignment switch
                    {
                        TextAlignment.Center => new Thickness(0,0,0,0),
                        TextAlignment.Right => new Thickness(0,0,12,0),
                        _ => new Thickness(12,0,0,0)    // Left
                    }
                };
            }, false);
        // Only bound column types get a Binding here. DataGridTemplateColumn, which every subclass
        // below uses, is not bound, so those cell templates bind ColumnName themselves.
        if (result is DataGridBoundColumn boundColumn)
        {
            boundColumn.Binding = new Binding(ColumnName, BindingMode.OneWay);
        }

        // Auto maps to Auto and Pixel keeps its value. Any other unit becomes Star, so
        // GridLength(2, Star) turns into a 2* column.
        result.Width = Width.GridUnitType switch
        {
            GridUnitType.Auto => DataGridLength.Auto,
            GridUnitType.Pixel => new DataGridLength(Width.Value, DataGridLengthUnitType.Pixel),
            _ => new DataGridLength(Width.Value, DataGridLengthUnitType.Star)
        };

        return result;
    }

    /// <summary>
    /// Items that are not TEntity make this cast throw InvalidCastException.
    /// </summary>
    public sealed override bool Filter(object item, string filter) => Filter((TEntity)item, filter);

    public virtual bool Filter(TEntity item, string filter)
    {
        if (item is null)
        {
            return false;
        }

        var val = ObmeLor.Core.CoreUtils.GetPropertyValue(item!, ColumnName);
        // A case-insensitive substring test in the current culture on the property's ToString
        // text. A null value becomes "", so it matches only an empty filter, and an empty filter
        // matches every non-null item.
        return (val?.ToString() ?? "").Contains(filter, StringComparison.CurrentCultureIgnoreCase);
    }
}

public class AvaloniaDataGridDateColumn<TEntity> : AvaloniaDataGridColumn<TEntity, DateTime>
{
    /// <summary>
    /// A custom DateTime pattern of two-digit day, abbreviated month name and two-digit year.
    /// </summary>
    public string Format { get; set; } = "dd MMM yy";
    
    public bool BlankIfZero { get; set; } = true;

    public AvaloniaDataGridDateColumn()
    {
        Width = GridLength.Auto;
        Alignment = TextAlignment.Center;
    }

    public override DataGridColumn CreateColumn()
    {
        var result = CreateColumn<DataGridTemplateColumn>();
        result.CellTemplate = new FuncDataTemplate<object>(
            (value, _) =>
            {
                var textBlock = new TextBlock()
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    TextAlignment = Alignment,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding(ColumnName, BindingMode.Default)
                {
                    Converter = new FuncValueConverter<DateTime, string>
                    ((x) => x == DateTime.MinValue && BlankIfZero ? "" : x.ToString(Format))
                });
                return textBlock;
            });
        return result;
    }
}

public class AvaloniaDataGridNumericColumn<TEntity, TType> : AvaloniaDataGridColumn<TEntity, TType>
    where TType : struct, IComparable, IComparable<TType>, IConvertible, IEquatable<TType>, IFormattable
{
    public bool BlankIfZero { get; set; }

    public string? Format { get; set; }

    public AvaloniaDataGridNumericColumn()
    {
        Width = GridLength.Auto;
        // Numeric columns keep the default alignment, unlike the date and time columns, which
        // centre.
        BlankIfZero = true;
    }

    public override DataGridColumn CreateColumn()
    {
        var result = CreateColumn<DataGridTemplateColumn>();
        result.CellTemplate = new FuncDataTemplate<object>(
            (value, scope) =>
            {
                var textBlock = new TextBlock()
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    TextAlignment = Alignment,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding(ColumnName, BindingMode.Default)
                {
                    Converter = new FuncValueConverter<TType, string>(
                        x => BlankIfZero && Equals(x, default(TType)) ? "" : string.Format("{0:" + Format + "}", x))
                });
                return textBlock;
            });
        return result;
    }
}

public class AvaloniaDataGridDoubleColumn<TEntity> : AvaloniaDataGridNumericColumn<TEntity, double>
{
    public AvaloniaDataGridDoubleColumn()
    {
        // Fixed-point with two decimals, so 2.5 shows as "2.50".
        Format = "F2";
    }
}

public class AvaloniaDataGridIntegerColumn<TEntity> : AvaloniaDataGridNumericColumn<TEntity, int>
{
    public AvaloniaDataGridIntegerColumn()
    {
        // Group separators and no decimals, so 12345 shows as "12,345" under a culture that groups
        // with commas.
        Format = "N0";
    }
}

public class AvaloniaDataGridTextColumn<TEntity> : AvaloniaDataGridColumn<TEntity, string>
{
    public override DataGridColumn CreateColumn()
    {
        var result = CreateColumn<DataGridTemplateColumn>();
        result.CellTemplate = new FuncDataTemplate<object>(
            (value, scope) =>
            {
                var textBlock = new TextBlock()
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    TextAlignment = Alignment,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // No converter, so the bound string shows as-is.
                textBlock.Bind(TextBlock.TextProperty, new Binding(ColumnName, BindingMode.Default));
                return textBlock;
            });
        return result;
    }
}

public class AvaloniaDataGridImageColumn<TEntity> : AvaloniaDataGridColumn<TEntity, IImage?>
{
    /// <summary>
    /// Image columns take no part in search, and their Filter below always returns false.
    /// </summary>
    public override bool Searchable => false;

    public Stretch Stretch { get; set; } = Stretch.Uniform;

    /// <summary>
    /// A uniform thickness used for both the cell image and the header image.
    /// </summary>
    public double Margin { get; set; }

    public IImage? Header { get; set; }
    public override DataGridColumn CreateColumn()
    {
        var result = CreateColumn<DataGridTemplateColumn>();
        result.CellTemplate = new FuncDataTemplate<object>(
            (value, scope) =>
            {
                var image = new Image()
                {
                    Margin = new Thickness(Margin),
                    Stretch = Stretch
                };
                image.Bind(Image.SourceProperty, new Binding(ColumnName, BindingMode.Default));
                return image;
            },
                false);
        // When a header image is given, it replaces the text header template that the base
        // CreateColumn set.
        if (Header is not null)
            result.HeaderTemplate = new FuncDataTemplate<object>(
                (value, scope) => new Image()
                {
                    Source = Header,
                    Stretch = Stretch,
                    Margin = new Thickness(Margin)
                }, false);
        return result;
    }

    public override bool Filter(TEntity item, string filter)
    {
        return false;
    }
}

public class AvaloniaDataGridTimeColumn<TEntity> : AvaloniaDataGridColumn<TEntity, TimeSpan>
{
    /// <summary>
    /// The colon is escaped, as TimeSpan custom formats require. "h" is the hours component only,
    /// so 1 day 2:30 shows as "2:30".
    /// </summary>
    public string Format { get; set; } = @"h\:mm";

    public bool BlankIfZero { get; set; } = true;

    public AvaloniaDataGridTimeColumn()
    {
        Width = GridLength.Auto;
        Alignment = TextAlignment.Center;
    }

    public override DataGridColumn CreateColumn()
    {
        var result = CreateColumn<DataGridTemplateColumn>();
        result.CellTemplate = new FuncDataTemplate<object>(
            (value, _) =>
            {
                var textBlock = new TextBlock()
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    TextAlignment = Alignment,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding(ColumnName, BindingMode.Default)
                {
                    Converter = new FuncValueConverter<TimeSpan, string>
                    ((x) => x == TimeSpan.Zero && BlankIfZero ? "" : x.ToString(Format))
                });
                return textBlock;
            });
        return result;
    }
}
