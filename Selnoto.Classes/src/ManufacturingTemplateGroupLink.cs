/*
 * A reference to a ManufacturingTemplateGroup, held by ManufacturingTemplate.Group and
 * ManufacturingTemplateGroupProducts.TemplateGroup. The ID is chosen through a lookup of
 * ManufacturingTemplateGroup. Code, Description and Watermark sit beside it under
 * IManufacturingTemplateGroup, the interface the group entity also implements.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingTemplateGroupLink : EntityLink<ManufacturingTemplateGroup>, IManufacturingTemplateGroup
{
    private Guid _ID;
    private string? _Code;
    private string? _Description;
    private string? _Watermark;

    /// <summary>
    /// Overrides the EntityLink ID; assigning the Guid it already holds returns early without a
    /// notice.
    /// </summary>
    [LookupEditor(typeof(ManufacturingTemplateGroup))]
    public override Guid ID
    { 
        get { return GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID)); }
        set { if (_ID == value) return; var o = ID; SetValue(typeof(Guid), ref _ID, nameof(ID), value); var n = ID; OnPropertyChanged(nameof(ID), o, n); }
    }

    /// <summary>
    /// Code keeps Visible.Default with editing hidden, unlike Description and Watermark below,
    /// which set both Visible and Editable to Hidden.
    /// </summary>
    [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    [EditorSequence(1)]
    public string? Code
    { 
        get { return GetValue<string?>(typeof(string), ref _Code, nameof(Code)); }
        set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var o = Code; SetValue(typeof(string), ref _Code, nameof(Code), value); var n = Code; OnPropertyChanged(nameof(Code), o, n); }
    }

    [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    [EditorSequence(2)]
    public string? Description
    { 
        get { return GetValue<string?>(typeof(string), ref _Description, nameof(Description)); }
        set { if (String.Equals(_Description, value, StringComparison.Ordinal)) return; var o = Description; SetValue(typeof(string), ref _Description, nameof(Description), value); var n = Description; OnPropertyChanged(nameof(Description), o, n); }
    }

    [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    [EditorSequence(3)]
    public string? Watermark
    { 
        get { return GetValue<string?>(typeof(string), ref _Watermark, nameof(Watermark)); }
        // Ordinal comparison treats null and empty text as distinct values, so switching between
        // them raises a notice.
        set { if (String.Equals(_Watermark, value, StringComparison.Ordinal)) return; var o = Watermark; SetValue(typeof(string), ref _Watermark, nameof(Watermark), value); var n = Watermark; OnPropertyChanged(nameof(Watermark), o, n); }
    }
}
