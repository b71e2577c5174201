/*
 * A lightweight reference to a ManufacturingPacketStage: an ID picked through a lookup of
 * ManufacturingPacketStage, plus section ID and name, quality status, station, time and
 * percentage-complete values stored alongside it. Every property follows one pattern. The getter
 * reads through GetValue with the field, its type and its name. The setter returns early on an
 * unchanged value; otherwise it reads the old value, stores through SetValue, reads again, and
 * raises OnPropertyChanged with both values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;
public class ManufacturingPacketStageLink : EntityLink<ManufacturingPacketStage>
{
    private Guid _ID;
    private Guid _SectionID;
    private string? _Section;
    private QualityStatus _QualityStatus;
    private int _Station;
    private TimeSpan _Time;
    private double _PercentageComplete;

    [LookupEditor(typeof(ManufacturingPacketStage))]
    public override Guid ID
    { 
        get { return GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID)); }
        // Old and new values are taken through the getter rather than from the field, so the
        // change notice carries what GetValue reports before and after SetValue.
        set { if (_ID == value) return; var o = ID; SetValue(typeof(Guid), ref _ID, nameof(ID), value); var n = ID; OnPropertyChanged(nameof(ID), o, n); }
    }

    [NullEditor]
    public Guid SectionID
    { 
        get { return GetValue<Guid>(typeof(Guid), ref _SectionID, nameof(SectionID)); }
        set { if (_SectionID == value) return; var o = SectionID; SetValue(typeof(Guid), ref _SectionID, nameof(SectionID), value); var n = SectionID; OnPropertyChanged(nameof(SectionID), o, n); }
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string? Section
    { 
        get { return GetValue<string?>(typeof(string), ref _Section, nameof(Section)); }
        // Strings compare ordinally, so a change of case alone counts as a change and raises a
        // notice, and null equals only null.
        set { if (String.Equals(_Section, value, StringComparison.Ordinal)) return; var o = Section; SetValue(typeof(string), ref _Section, nameof(Section), value); var n = Section; OnPropertyChanged(nameof(Section), o, n); }
    }

    [LookupEditor(typeof(QualityStatus), Editable = Editable.Hidden)]
    public QualityStatus QualityStatus
    { 
        get { return GetValue<QualityStatus>(typeof(QualityStatus), ref _QualityStatus, nameof(QualityStatus)); }
        set { if (_QualityStatus == value) return; var o = QualityStatus; SetValue(typeof(QualityStatus), ref _QualityStatus, nameof(QualityStatus), value); var n = QualityStatus; OnPropertyChanged(nameof(QualityStatus), o, n); }
    }

    [IntegerEditor(Editable = Editable.Hidden)]
    public int Station
    { 
        get { return GetValue<int>(typeof(int), ref _Station, nameof(Station)); }
        set { if (_Station == value) return; var o = Station; SetValue(typeof(int), ref _Station, nameof(Station), value); var n = Station; OnPropertyChanged(nameof(Station), o, n); }
    }

    [TimeOfDayEditor(Editable = Editable.Hidden)]
    public TimeSpan Time
    { 
        get { return GetValue<TimeSpan>(typeof(TimeSpan), ref _Time, nameof(Time)); }
        // TimeSpan.Equals compares tick counts, so setting 1:30:00 over 1:30:00 returns early,
        // while 1:30:01 raises a notice.
        set { if (TimeSpan.Equals(_Time, value)) return; var o = Time; SetValue(typeof(TimeSpan), ref _Time, nameof(Time), value); var n = Time; OnPropertyChanged(nameof(Time), o, n); }
    }

    [DoubleEditor(Editable = Editable.Hidden)]
    public double PercentageComplete
    { 
        get { return GetValue<double>(typeof(double), ref _PercentageComplete, nameof(PercentageComplete)); }
        set { if (_PercentageComplete == value) return; var o = PercentageComplete; SetValue(typeof(double), ref _PercentageComplete, nameof(PercentageComplete), value); var n = PercentageComplete; OnPropertyChanged(nameof(PercentageComplete), o, n); }
    }
}
