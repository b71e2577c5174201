/*
 * A persistent template group with a unique code, a description and watermark text, secured by the
 * same ManufacturingFactory permission types as ManufacturingTemplate. It shares
 * IManufacturingTemplateGroup with ManufacturingTemplateGroupLink, which carries the same three
 * strings. It is joined to products through ManufacturingTemplateGroupProducts.
 */
using System;

namespace Selnoto.Classes;

using ObmeLor.Core;

[EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
public class ManufacturingTemplateGroup : Entity, IRemotable, IPersistent, IManufacturingTemplateGroup, ILicense<ManufacturingLicense>
{
    /// <summary>
    /// Backing fields start null, and each getter passes its field by reference to GetValue
    /// together with the type and property name.
    /// </summary>
    private string? _Code;
    private string? _Description;
    private string? _Watermark;

    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    [EditorSequence(1)]
    public string? Code
    { 
        get { return GetValue<string?>(typeof(string), ref _Code, nameof(Code)); }
        // Ordinal comparison means replacing "a1" with "A1" counts as a change and raises a
        // notice.
        set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var o = Code; SetValue(typeof(string), ref _Code, nameof(Code), value); var n = Code; OnPropertyChanged(nameof(Code), o, n); }
    }

    [TextBoxEditor(Visible = Visible.Default)]
    [EditorSequence(2)]
    public string? Description
    { 
        get { return GetValue<string?>(typeof(string), ref _Description, nameof(Description)); }
        set { if (String.Equals(_Description, value, StringComparison.Ordinal)) return; var o = Description; SetValue(typeof(string), ref _Description, nameof(Description), value); var n = Description; OnPropertyChanged(nameof(Description), o, n); }
    }

    /// <summary>
    /// Watermark is an ordinary text field in sequence 3, after Code and Description.
    /// </summary>
    [TextBoxEditor(Visible = Visible.Default)]
    [EditorSequence(3)]
    public string? Watermark
    { 
        get { return GetValue<string?>(typeof(string), ref _Watermark, nameof(Watermark)); }
        set { if (String.Equals(_Watermark, value, StringComparison.Ordinal)) return; var o = Watermark; SetValue(typeof(string), ref _Watermark, nameof(Watermark), value); var n = Watermark; OnPropertyChanged(nameof(Watermark), o, n); }
    }
}
