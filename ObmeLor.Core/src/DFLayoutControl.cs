/*
 * Holds the grid placement shared by layout controls: a row and column with their spans, vertical
 * and horizontal alignment, and a Sequence number required by ISequenceable. Each setter returns
 * early on an equal value and otherwise raises OnPropertyChanged with the old and new values, so
 * observers only hear about real changes. LoadProperties and SaveProperties use the same seven
 * keys, each named with nameof, so what one writes the other reads back. Description is computed
 * and marked DoNotSerialize, so it is not among those keys.
 */
using System;

namespace ObmeLor.Core;

public abstract class DFLayoutControl : DFLayoutObject, ISequenceable
{
    /// <summary>
    /// Row and Column start at 1 and both spans start at 1, so a new control covers a single cell
    /// until it is placed.
    /// </summary>
    [IntegerEditor]
    [EditorSequence(1)]
    public int Row
    {
        get => _Row;
        set
        {
            if (_Row == value)
                return;
            object? __oldValue = Row;
            _Row = value;
            object? __newValue = Row;
            OnPropertyChanged(nameof(Row), __oldValue, __newValue);
        }
    }
    private int _Row = 1;

    [IntegerEditor]
    [EditorSequence(2)]
    public int RowSpan
    {
        get => _RowSpan;
        set
        {
            if (_RowSpan == value)
                return;
            object? __oldValue = RowSpan;
            _RowSpan = value;
            object? __newValue = RowSpan;
            OnPropertyChanged(nameof(RowSpan), __oldValue, __newValue);
        }
    }
    private int _RowSpan = 1;

    [EnumLookupEditor(typeof(DFLayoutAlignment))]
    [EditorSequence(3)]
    public DFLayoutAlignment VerticalAlignment
    {
        get => _VerticalAlignment;
        set
        {
            if (_VerticalAlignment == value)
                return;
            object? __oldValue = VerticalAlignment;
            _VerticalAlignment = value;
            object? __newValue = VerticalAlignment;
            OnPropertyChanged(nameof(VerticalAlignment), __oldValue, __newValue);
        }
    }
    private DFLayoutAlignment _VerticalAlignment = DFLayoutAlignment.Stretch;

    [IntegerEditor]
    [EditorSequence(4)]
    public int Column
    {
        get => _Column;
        set
        {
            if (_Column == value)
                return;
            object? __oldValue = Column;
            _Column = value;
            object? __newValue = Column;
            OnPropertyChanged(nameof(Column), __oldValue, __newValue);
        }
    }
    private int _Column = 1;

    [IntegerEditor]
    [EditorSequence(5)]
    public int ColumnSpan
    {
        get => _ColumnSpan;
        set
        {
            if (_ColumnSpan == value)
                return;
            object? __oldValue = ColumnSpan;
            _ColumnSpan = value;
            object? __newValue = ColumnSpan;
            OnPropertyChanged(nameof(ColumnSpan), __oldValue, __newValue);
        }
    }
    private int _ColumnSpan = 1;

    [EnumLookupEditor(typeof(DFLayoutAlignment))]
    [EditorSequence(6)]
    public DFLayoutAlignment HorizontalAlignment
    {
        get => _HorizontalAlignment;
        set
        {
            if (_HorizontalAlignment == value)
                return;
            object? __oldValue = HorizontalAlignment;
            _HorizontalAlignment = value;
            object? __newValue = HorizontalAlignment;
            OnPropertyChanged(nameof(HorizontalAlignment), __oldValue, __newValue);
        }
    }
    private DFLayoutAlignment _HorizontalAlignment = DFLayoutAlignment.Stretch;

    /// <summary>
    /// Read-only and recomputed through GetDescription on every read, so the editor shows it but
    /// cannot change it, and saving skips it.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    [DoNotSerialize]
    public string Description => GetDescription();

    /// <summary>
    /// Has no editor; when no value is stored, LoadProperties fills it from the clock, as shown
    /// below.
    /// </summary>
    [NullEditor]
    public long Sequence
    {
        get => _Sequence;
        set
        {
            if (_Sequence == value)
                return;
            object? __oldValue = Sequence;
            _Sequence = value;
            object? __newValue = Sequence;
            OnPropertyChanged(nameof(Sequence), __oldValue, __newValue);
        }
    }
    private long _Sequence;

    /// <summary>
    /// Returns the runtime type name, so a subclass that does not override this shows its own class
    /// name rather than this base name.
    /// </summary>
    protected virtual string GetDescription()
    {
        return GetType().Name;
    }

    protected override void LoadProperties()
    {
        Row = this.GetProperty(nameof(Row), 1);
        RowSpan = this.GetProperty(nameof(RowSpan), 1);
        // The fallback here is Middle, while a new instance starts at Stretch, so a control loaded
        // without stored alignments ends up with Middle rather than the value it was created with.
        VerticalAlignment = this.GetProperty(nameof(VerticalAlignment), DFLayoutAlignment.Middle);
        Column = this.GetProperty(nameof(Column), 1);
        ColumnSpan = this.GetProperty(nameof(ColumnSpan), 1);
        HorizontalAlignment = this.GetProperty(nameof(HorizontalAlignment), DFLayoutAlignment.Middle);
        // With no stored Sequence, the fallback is DateTime.Now.Ticks, which counts 100-nanosecond
        // intervals, so a control loaded later gets a larger number than one loaded earlier;
        // SaveProperties then writes that value so the next load reads it back.
        Sequence = this.GetProperty<long>(nameof(Sequence), DateTime.Now.Ticks);
    }

    protected override void SaveProperties()
    {
        SetProperty(nameof(Row), Row);
        SetProperty(nameof(RowSpan), RowSpan);
        SetProperty(nameof(VerticalAlignment), VerticalAlignment);
        SetProperty(nameof(Column), Column);
        SetProperty(nameof(ColumnSpan), ColumnSpan);
        SetProperty(nameof(HorizontalAlignment), HorizontalAlignment);
        SetProperty(nameof(Sequence), Sequence);
    }
}
