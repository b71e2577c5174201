/*
 * A reference to a ManufacturingTemplate: its ID, picked through a lookup of
 * ManufacturingTemplate, with the template's Code, Name and Factory link stored beside it. Code is
 * shown but not editable, Name is not editable, and Factory has no editor attribute. Each setter
 * returns early on an unchanged value, then stores through SetValue and reports old and new values
 * to OnPropertyChanged.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ManufacturingTemplateLink : EntityLink<ManufacturingTemplate>
{
    private Guid _ID;
    private string? _Code;
    private string? _Name;
    private ManufacturingFactoryLink? _Factory;

    [LookupEditor(typeof(ManufacturingTemplate))]
    public override Guid ID
    { 
        get { return GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID)); }
        set { if (_ID == value) return; var o = ID; SetValue(typeof(Guid), ref _ID, nameof(ID), value); var n = ID; OnPropertyChanged(nameof(ID), o, n); }
    }

    [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public string? Code
    { 
        get { return GetValue<string?>(typeof(string), ref _Code, nameof(Code)); }
        set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var o = Code; SetValue(typeof(string), ref _Code, nameof(Code), value); var n = Code; OnPropertyChanged(nameof(Code), o, n); }
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string? Name
    { 
        get { return GetValue<string?>(typeof(string), ref _Name, nameof(Name)); }
        set { if (String.Equals(_Name, value, StringComparison.Ordinal)) return; var o = Name; SetValue(typeof(string), ref _Name, nameof(Name), value); var n = Name; OnPropertyChanged(nameof(Name), o, n); }
    }

    public ManufacturingFactoryLink? Factory
    { 
        get { return GetValue<ManufacturingFactoryLink?>(typeof(ManufacturingFactoryLink), ref _Factory, nameof(Factory)); }
        // Factory is compared with static Equals, so the check depends on how
        // ManufacturingFactoryLink defines equality, and null over null returns early.
        set { if (Equals(_Factory, value)) return; var o = Factory; SetValue(typeof(ManufacturingFactoryLink), ref _Factory, nameof(Factory), value); var n = Factory; OnPropertyChanged(nameof(Factory), o, n); }
    }
}
