/*
 * Holds a reference to a DimensionUnit of type T together with copies of its code, description,
 * measurement flags, Formula, Format and Conversion. Because it implements IDimensionUnit, code
 * that works against that interface can read a unit's expressions from the link. Its properties
 * follow the same pattern as DimensionUnit: an equal value is ignored, otherwise it is stored and
 * OnPropertyChanged reports the old and new values. T must be a DimensionUnit with a parameterless
 * constructor.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public abstract class DimensionUnitLink<T>: EntityLink<T>, IDimensionUnit where T : DimensionUnit, new()
{
    /// <summary>
    /// Overridden to carry RequiredColumn; DimensionUnitUtils locates links of this type through
    /// schema properties whose names end in .ID.
    /// </summary>
    [RequiredColumn]
    public override Guid ID
    {
        get => GetValue<Guid>(); 
        set
        {
            if (ID == value)
                return;

            var old = ID;
            SetValue<Guid>(value);
            var @new = ID;
            OnPropertyChanged(nameof(ID), old, @new);
        }
    }

    /// <summary>
    /// According to its editor attributes, the code is never shown and is editable only when the
    /// record is created.
    /// </summary>
    [EditorSequence(1), CodeEditor(Visible = Visible.Never, Editable = Editable.OnCreate)]
    public string Code
    {
        get => GetValue<string>(); 
        set
        {
            if (string.Equals(Code,value, StringComparison.Ordinal))
                return;

            var old = Code;
            SetValue<string>(value);
            var @new = Code;
            OnPropertyChanged(nameof(Code), old, @new);
        }
    }


    /// <summary>
    /// Shown only while editing and, like Code, editable only on create.
    /// </summary>
    [EditorSequence(2), TextBoxEditor(Visible = Visible.WhenEditing, Editable = Editable.OnCreate)]
    public string Description
    {
        get => GetValue<string>(); 
        set
        {
            if (string.Equals(Description,value, StringComparison.Ordinal))
                return;

            var old = Description;
            SetValue<string>(value);
            var @new = Description;
            OnPropertyChanged(nameof(Description), old, @new);
        }
    }

    /// <summary>
    /// The copied flags and expressions are all RequiredColumn with NullEditor, and unlike in
    /// DimensionUnit they are not virtual, Conversion excepted.
    /// </summary>
    [NullEditor, RequiredColumn]
    public bool HasQuantity
    {
        get => GetValue<bool>();
        set
        {
            if (HasQuantity == value)
                return;

            var old = HasQuantity;
            SetValue<bool>(value);
            var @new = HasQuantity;
            OnPropertyChanged(nameof(HasQuantity), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public bool HasLength
    {
        get => GetValue<bool>();
        set
        {
            if (HasLength == value)
                return;

            var old = HasLength;
            SetValue<bool>(value);
            var @new = HasLength;
            OnPropertyChanged(nameof(HasLength), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public bool HasWidth
    {
        get => GetValue<bool>();
        set
        {
            if (HasWidth == value)
                return;

            var old = HasWidth;
            SetValue<bool>(value);
            var @new = HasWidth;
            OnPropertyChanged(nameof(HasWidth), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public bool HasHeight
    {
        get => GetValue<bool>();
        set
        {
            if (HasHeight == value)
                return;

            var old = HasHeight;
            SetValue<bool>(value);
            var @new = HasHeight;
            OnPropertyChanged(nameof(HasHeight), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public bool HasWeight
    {
        get => GetValue<bool>();
        set
        {
            if (HasWeight == value)
                return;

            var old = HasWeight;
            SetValue<bool>(value);
            var @new = HasWeight;
            OnPropertyChanged(nameof(HasWeight), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public string Formula {
        get => GetValue<string>(); 
        set
        {
            if (string.Equals(Formula,value, StringComparison.Ordinal))
                return;

            var old = Formula;
            SetValue<string>(value);
            var @new = Formula;
            OnPropertyChanged(nameof(Formula), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public string Format
    {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Format,value, StringComparison.Ordinal))
                return;

            var old = Format;
            SetValue<string>(value);
            var @new = Format;
            OnPropertyChanged(nameof(Format), old, @new);
        }
    }

    [NullEditor, RequiredColumn]
    public virtual string Conversion
    {
        get => GetValue<string>();
        set
        {
            if (string.Equals(Conversion,value, StringComparison.Ordinal))
                return;

            var old = Conversion;
            SetValue<string>(value);
            var @new = Conversion;
            OnPropertyChanged(nameof(Conversion), old, @new);
        }
    }
    
    /// <summary>
    /// Same rule as DimensionUnit.HasDimensions, applied to the copied flags: true when any of the
    /// five is set.
    /// </summary>
    public bool HasDimensions()
    {
        return HasHeight || HasWidth || HasLength || HasWeight || HasQuantity;
    }
}
