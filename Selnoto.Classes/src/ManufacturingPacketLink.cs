/*
 * Exposes the fields of a linked ManufacturingPacket as change-notifying properties on an
 * EntityLink<ManufacturingPacket>. Each getter reads its backing field through GetValue. Each
 * setter returns early when the value matches the stored field, captures the old value, writes
 * through SetValue and raises OnPropertyChanged with the old and new values. SetoutLink,
 * ManufacturingTemplateLink and StageLink are obsolete names that read through to Setout,
 * ManufacturingTemplate and Stage. Setting one of those three newer properties also raises a
 * change for its obsolete name, so listeners on either name are told. Attributes choose each
 * property's editor, and most value properties are hidden.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Link class for the Manufacturing Packets Module
/// </summary>
public class ManufacturingPacketLink : EntityLink<ManufacturingPacket>
{
    /// <summary>
    /// Backing fields, each used only through GetValue and SetValue by the property of the same
    /// name.
    /// </summary>
    private Guid _id;
    private string _title;
    private string _serial;
    private DateTime _estimatedDate;
    private DateTime _completed;
    private int _quantity;
    private string _waterMark;
    private SetoutLink _setout;
    private ManufacturingTemplateLink _manufacturingTemplate;
    private PDFDocumentLink _drawing;
    private ManufacturingPacketStageLink _stage;
    private bool _distributed;
    private double _height;
    private double _width;
    private double _length;
    private double _area;
    private double _volume;
    private string _location;

    [SecondaryIndex]
    [PopupEditor(typeof(ManufacturingPacket))]
    public override Guid ID
    {
        get => GetValue(ref _id, nameof(ID));
        set
        {
            if (_id == value) return;
            // The old value is read through the getter before SetValue, so the notification
            // carries the value as it stood; read afterwards it would equal the new one.
            var oldValue = ID;
            SetValue(ref _id, nameof(ID), value);
            OnPropertyChanged(nameof(ID), oldValue, ID);
        }
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string Title
    {
        get => GetValue(ref _title, nameof(Title));
        set
        {
            // Ordinal comparison is case-sensitive, so "ABC" replaced by "abc" counts as a change
            // and notifies, while null over null compares equal and is skipped.
            if (string.Equals(_title, value, StringComparison.Ordinal)) return;
            var oldValue = Title;
            SetValue(ref _title, nameof(Title), value);
            OnPropertyChanged(nameof(Title), oldValue, Title);
        }
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string Serial
    {
        get => GetValue(ref _serial, nameof(Serial));
        set
        {
            if (string.Equals(_serial, value, StringComparison.Ordinal)) return;
            var oldValue = Serial;
            SetValue(ref _serial, nameof(Serial), value);
            OnPropertyChanged(nameof(Serial), oldValue, Serial);
        }
    }

    [DateTimeEditor(Editable = Editable.Hidden)]
    public DateTime EstimatedDate
    {
        get => GetValue(ref _estimatedDate, nameof(EstimatedDate));
        set
        {
            // DateTime.Equals compares ticks only, so a value that differs only in Kind, with the
            // same ticks, is treated as unchanged and raises nothing.
            if (DateTime.Equals(_estimatedDate, value)) return;
            var oldValue = EstimatedDate;
            SetValue(ref _estimatedDate, nameof(EstimatedDate), value);
            OnPropertyChanged(nameof(EstimatedDate), oldValue, EstimatedDate);
        }
    }

    [DateTimeEditor(Editable = Editable.Hidden)]
    public DateTime Completed
    {
        get => GetValue(ref _completed, nameof(Completed));
        set
        {
            if (DateTime.Equals(_completed, value)) return;
            var oldValue = Completed;
            SetValue(ref _completed, nameof(Completed), value);
            OnPropertyChanged(nameof(Completed), oldValue, Completed);
        }
    }

    [IntegerEditor(Editable = Editable.Hidden)]
    public int Quantity
    {
        get => GetValue(ref _quantity, nameof(Quantity));
        set
        {
            // No range check is applied, so zero or negative quantities are stored and notified
            // like any other value.
            if (_quantity == value) return;
            var oldValue = Quantity;
            SetValue(ref _quantity, nameof(Quantity), value);
            OnPropertyChanged(nameof(Quantity), oldValue, Quantity);
        }
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string WaterMark
    {
        get => GetValue(ref _waterMark, nameof(WaterMark));
        set
        {
            if (string.Equals(_waterMark, value, StringComparison.Ordinal)) return;
            var oldValue = WaterMark;
            SetValue(ref _waterMark, nameof(WaterMark), value);
            OnPropertyChanged(nameof(WaterMark), oldValue, WaterMark);
        }
    }

    public SetoutLink Setout
    {
        get => GetValue(ref _setout, nameof(Setout));
        set
        {
            // The static Equals returns true for two nulls and false for null against a link;
            // otherwise the link type's own Equals decides whether the setter returns early.
            if (Equals(_setout, value)) return;
            var oldValue = Setout;
            // Both old values are taken before SetValue because SetoutLink reads through Setout
            // and would already report the new link afterwards.
            var oldValueLink = SetoutLink;
            SetValue(ref _setout, nameof(Setout), value);
            // The obsolete name is notified first, then Setout, so bindings on either property see
            // the same change.
            OnPropertyChanged(nameof(SetoutLink), oldValueLink, SetoutLink);
            OnPropertyChanged(nameof(Setout), oldValue, Setout);
        }
    }

    [NullEditor]
    [Obsolete("Replaced with Setout"), ObsoleteProperty(nameof(Setout))]
    public SetoutLink SetoutLink
    {
        // Has no field of its own; reading it always yields the current Setout.
        get => Setout;
        set
        {
            if (Equals(SetoutLink, value)) return;
            var oldValue = SetoutLink;
            OnPropertyChanged(nameof(SetoutLink), oldValue, SetoutLink);
        }
    }

    [NullEditor]
    public ManufacturingTemplateLink ManufacturingTemplate
    {
        get => GetValue(ref _manufacturingTemplate, nameof(ManufacturingTemplate));
        set
        {
            if (Equals(_manufacturingTemplate, value)) return;
            var oldValue = ManufacturingTemplate;
            // Same pattern as Setout: both old values are captured before the write, because
            // ManufacturingTemplateLink reads through this property.
            var oldValueLink = ManufacturingTemplateLink;
            SetValue(ref _manufacturingTemplate, nameof(ManufacturingTemplate), value);
            OnPropertyChanged(nameof(ManufacturingTemplateLink), oldValueLink, ManufacturingTemplateLink);
            OnPropertyChanged(nameof(ManufacturingTemplate), oldValue, ManufacturingTemplate);
        }
    }

    [NullEditor]
    [Obsolete("Replaced with ManufacturingTemplate"), ObsoleteProperty(nameof(ManufacturingTemplate))]
    public ManufacturingTemplateLink ManufacturingTemplateLink
    {
        // Has no field of its own; reading it always yields the current ManufacturingTemplate.
        get => ManufacturingTemplate;
        set
        {
            if (Equals(ManufacturingTemplateLink, value)) return;
            var oldValue = ManufacturingTemplateLink;
            OnPropertyChanged(nameof(ManufacturingTemplateLink), oldValue, ManufacturingTemplateLink);
        }
    }

    /// <summary>
    /// Has no obsolete partner, so only its own name is notified.
    /// </summary>
    public PDFDocumentLink Drawing
    {
        get => GetValue(ref _drawing, nameof(Drawing));
        set
        {
            if (Equals(_drawing, value)) return;
            var oldValue = Drawing;
            SetValue(ref _drawing, nameof(Drawing), value);
            OnPropertyChanged(nameof(Drawing), oldValue, Drawing);
        }
    }

    [NullEditor]
    public ManufacturingPacketStageLink Stage
    {
        get => GetValue(ref _stage, nameof(Stage));
        set
        {
            if (Equals(_stage, value)) return;
            var oldValue = Stage;
            // Captured before SetValue because StageLink reads through Stage and would show the
            // new stage afterwards.
            var oldValueLink = StageLink;
            SetValue(ref _stage, nameof(Stage), value);
            OnPropertyChanged(nameof(StageLink), oldValueLink, StageLink);
            OnPropertyChanged(nameof(Stage), oldValue, Stage);
        }
    }

    [NullEditor]
    [Obsolete("Replaced with Stage"), ObsoleteProperty(nameof(Stage))]
    public ManufacturingPacketStageLink StageLink
    {
        // Has no field of its own; reading it always yields the current Stage.
        get => Stage;
        set
        {
            if (Equals(StageLink, value)) return;
            var oldValue = StageLink;
            OnPropertyChanged(nameof(StageLink), oldValue, StageLink);
        }
    }

    [CheckBoxEditor(Editable = Editable.Hidden)]
    public bool Distributed
    {
        get => GetValue(ref _distributed, nameof(Distributed));
        set
        {
            if (_distributed == value) return;
            var oldValue = Distributed;
            SetValue(ref _distributed, nameof(Distributed), value);
            OnPropertyChanged(nameof(Distributed), oldValue, Distributed);
        }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double Height
    {
        get => GetValue(ref _height, nameof(Height));
        set
        {
            // With ==, NaN never equals itself, so assigning NaN while NaN is stored still passes
            // the guard and notifies; 0.0 and -0.0 compare equal and are skipped.
            if (_height == value) return;
            var oldValue = Height;
            SetValue(ref _height, nameof(Height), value);
            OnPropertyChanged(nameof(Height), oldValue, Height);
        }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double Width
    {
        get => GetValue(ref _width, nameof(Width));
        set
        {
            if (_width == value) return;
            var oldValue = Width;
            SetValue(ref _width, nameof(Width), value);
            OnPropertyChanged(nameof(Width), oldValue, Width);
        }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double Length
    {
        get => GetValue(ref _length, nameof(Length));
        set
        {
            if (_length == value) return;
            var oldValue = Length;
            SetValue(ref _length, nameof(Length), value);
            OnPropertyChanged(nameof(Length), oldValue, Length);
        }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double Area
    {
        get => GetValue(ref _area, nameof(Area));
        set
        {
            // Area and Volume are stored as given; nothing here recalculates them when Height,
            // Width or Length change.
            if (_area == value) return;
            var oldValue = Area;
            SetValue(ref _area, nameof(Area), value);
            OnPropertyChanged(nameof(Area), oldValue, Area);
        }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double Volume
    {
        get => GetValue(ref _volume, nameof(Volume));
        set
        {
            if (_volume == value) return;
            var oldValue = Volume;
            SetValue(ref _volume, nameof(Volume), value);
            OnPropertyChanged(nameof(Volume), oldValue, Volume);
        }
    }

    /// <summary>
    /// Location's editor is Disabled, whereas the other text properties use Hidden.
    /// </summary>
    [TextBoxEditor(Editable = Editable.Disabled)]
    public string Location
    {
        get => GetValue(ref _location, nameof(Location));
        set
        {
            if (string.Equals(_location, value, StringComparison.Ordinal)) return;
            var oldValue = Location;
            SetValue(ref _location, nameof(Location), value);
            OnPropertyChanged(nameof(Location), oldValue, Location);
        }
    }
}
