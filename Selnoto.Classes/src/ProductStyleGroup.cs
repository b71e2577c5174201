/*
 * Defines a grouping for product styles with a unique, editable code and a name. View, edit and
 * delete permissions reuse the ProductStyle permissions, and delete needs only the edit
 * permission. Setters skip values that are equal by ordinal comparison before storing and
 * notifying.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(CanView = typeof(CanView<ProductStyle>),
    CanEdit = typeof(CanEdit<ProductStyle>),
    CanDelete = typeof(CanEdit<ProductStyle>))]
public class ProductStyleGroup : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>, IMergeable
{

    [EditorSequence(1)]
    [UniqueCodeEditor(Editable = Editable.Enabled)]
    public string Code
    {
        get => GetValue<string>(ref this._code);
        set
        {
            if (string.Equals(this._code, value, StringComparison.Ordinal))
                return;
            dynamic before = Code;
            SetValue(ref this._code, value);
            dynamic after = Code;
            OnPropertyChanged(nameof(Code), before, after);
        }
    }
    /// <summary>
    /// No initializer, so Code starts as null on a new group.
    /// </summary>
    private string _code;

    [EditorSequence(2)]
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
