/*
 * Reference to a ProductStyleGroup that holds its ID plus Code and Name for display. The ID is
 * chosen through a lookup editor over ProductStyleGroup records. The Code and Name editors are
 * disabled, so users pick a group rather than typing its details.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

using System;

public class ProductStyleGroupLink : EntityLink<ProductStyleGroup>
{
    [LookupEditor(typeof(ProductStyleGroup))]
    public override Guid ID
    {
        get => GetValue<Guid>(ref this._id);
        set
        {
            // Reassigning the same Guid returns early, so no change notification fires.
            if (this._id == value)
                return;
            dynamic before = ID;
            SetValue(ref this._id, value);
            dynamic after = ID;
            OnPropertyChanged(nameof(ID), before, after);
        }
    }
    private Guid _id;

    /// <summary>
    /// UniqueCodeEditor with editing disabled: the code is shown but cannot be typed here.
    /// </summary>
    [EditorSequence(1)]
    [UniqueCodeEditor(Editable = Editable.Disabled)]
    public string Code
    {
        get => GetValue<string>(ref this._code);
        set
        {
            // Ordinal comparison, so a case-only change still counts as a change.
            if (string.Equals(this._code, value, StringComparison.Ordinal))
                return;
            dynamic before = Code;
            SetValue(ref this._code, value);
            dynamic after = Code;
            OnPropertyChanged(nameof(Code), before, after);
        }
    }
    private string _code;

    [EditorSequence(2)]
    [TextBoxEditor(Editable = Editable.Disabled)]
    public string Name
    {
        get => GetValue<string>(ref this._name);
        set
        {
            if (string.Equals(this._name, value, StringComparison.Ordinal))
                return;
            dynamic before = Name;
            SetValue(ref this._name, value);
            dynamic after = Name;
            OnPropertyChanged(nameof(Name), before, after);
        }
    }
    private string _name;
}
