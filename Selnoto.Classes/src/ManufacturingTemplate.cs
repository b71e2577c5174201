/*
 * A persistent production template owned by a factory, with a unique code, a name, an optional
 * group, a barcode type and an active flag, edited in sequence 1 to 6. Its Stages and Time values
 * are not typed in. They carry Aggregate attributes naming ManufacturingTemplateStages and
 * ManufacturingTemplateTime, which count and sum the ManufacturingTemplateStage rows whose
 * Template.ID equals this ID. All properties share the same get/set pattern, with ordinal
 * comparison for strings and static Equals for links, and ToString joins code and name for
 * display.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Viewing, editing and deleting are governed by ManufacturingFactory permission types, and
/// deleting uses the same CanEdit type as editing.
/// </summary>
[UserTracking(typeof(ManufacturingPacket))]
[EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
public class ManufacturingTemplate : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>
{
    private ManufacturingFactoryLink? _Factory;
    private string? _Code;
    private string? _Name;
    private ManufacturingTemplateGroupLink? _Group;
    private BarcodeType _Barcode;
    /// <summary>
    /// Starts true, so a newly created template is active until the flag is cleared.
    /// </summary>
    private bool _Active = true;
    private int _Stages;
    private TimeSpan _Time;

    [EditorSequence(1)]
    public ManufacturingFactoryLink? Factory
    { 
        get { return GetValue<ManufacturingFactoryLink?>(typeof(ManufacturingFactoryLink), ref _Factory, nameof(Factory)); }
        // Static Equals treats two null links as equal, so assigning null over null returns early
        // without a notice.
        set { if (Equals(_Factory, value)) return; var o = Factory; SetValue(typeof(ManufacturingFactoryLink), ref _Factory, nameof(Factory), value); var n = Factory; OnPropertyChanged(nameof(Factory), o, n); }
    }

    [EditorSequence(2)]
    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    public string? Code
    { 
        get { return GetValue<string?>(typeof(string), ref _Code, nameof(Code)); }
        set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var o = Code; SetValue(typeof(string), ref _Code, nameof(Code), value); var n = Code; OnPropertyChanged(nameof(Code), o, n); }
    }

    [EditorSequence(3)]
    [TextBoxEditor()]
    public string? Name
    { 
        get { return GetValue<string?>(typeof(string), ref _Name, nameof(Name)); }
        set { if (String.Equals(_Name, value, StringComparison.Ordinal)) return; var o = Name; SetValue(typeof(string), ref _Name, nameof(Name), value); var n = Name; OnPropertyChanged(nameof(Name), o, n); }
    }

    [EditorSequence(4)]
    public ManufacturingTemplateGroupLink? Group
    { 
        get { return GetValue<ManufacturingTemplateGroupLink?>(typeof(ManufacturingTemplateGroupLink), ref _Group, nameof(Group)); }
        set { if (Equals(_Group, value)) return; var o = Group; SetValue(typeof(ManufacturingTemplateGroupLink), ref _Group, nameof(Group), value); var n = Group; OnPropertyChanged(nameof(Group), o, n); }
    }

    [EditorSequence(5)]
    [EnumLookupEditor(typeof(BarcodeType))]
    public BarcodeType Barcode
    { 
        get { return GetValue<BarcodeType>(typeof(BarcodeType), ref _Barcode, nameof(Barcode)); }
        set { if (_Barcode == value) return; var o = Barcode; SetValue(typeof(BarcodeType), ref _Barcode, nameof(Barcode), value); var n = Barcode; OnPropertyChanged(nameof(Barcode), o, n); }
    }

    [EditorSequence(6)]
    [CheckBoxEditor()]
    public bool Active
    { 
        get { return GetValue<bool>(typeof(bool), ref _Active, nameof(Active)); }
        set { if (_Active == value) return; var o = Active; SetValue(typeof(bool), ref _Active, nameof(Active), value); var n = Active; OnPropertyChanged(nameof(Active), o, n); }
    }

    /// <summary>
    /// Hidden from editing; the value comes from the ManufacturingTemplateStages count, so four
    /// linked stages give 4.
    /// </summary>
    [IntegerEditor(Editable = Editable.Hidden)]
    [Aggregate(typeof(ManufacturingTemplateStages))]
    public int Stages
    { 
        get { return GetValue<int>(typeof(int), ref _Stages, nameof(Stages)); }
        set { if (_Stages == value) return; var o = Stages; SetValue(typeof(int), ref _Stages, nameof(Stages), value); var n = Stages; OnPropertyChanged(nameof(Stages), o, n); }
    }

    /// <summary>
    /// Hidden from editing; the value comes from the ManufacturingTemplateTime sum of stage times.
    /// </summary>
    [TimeOfDayEditor(Editable = Editable.Hidden)]
    [Aggregate(typeof(ManufacturingTemplateTime))]
    public TimeSpan Time
    { 
        get { return GetValue<TimeSpan>(typeof(TimeSpan), ref _Time, nameof(Time)); }
        set { if (TimeSpan.Equals(_Time, value)) return; var o = Time; SetValue(typeof(TimeSpan), ref _Time, nameof(Time), value); var n = Time; OnPropertyChanged(nameof(Time), o, n); }
    }

    /// <summary>
    /// Null parts interpolate as empty text: Code "T1" and Name "Frame" give "T1: Frame", and a
    /// null Code gives ": Frame".
    /// </summary>
    public override string ToString()
    {
        return $"{Code}: {Name}";
    }
}
