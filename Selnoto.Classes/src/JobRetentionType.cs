/*
 * Defines a sequenceable retention type with description, rate, maximum, completion, release and
 * an include-variations flag. It also defines a link that selects a type by ID and carries the
 * same values, and a lookup that orders types by Sequence and labels each one by its Description.
 * Properties follow one pattern: the setter returns when the value is unchanged, otherwise stores
 * it with SetValue and raises OnPropertyChanged with the old and new values read through the
 * getter.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// EditorSequence 1 to 6 sets the order of the editable fields. Sequence has a NullEditor and is
/// the key the lookup below sorts on.
/// </summary>
public class JobRetentionType : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>, ISequenceable
{
    /// <summary>
    /// No constructor sets these, so they start at C# defaults: Description is null and the numbers
    /// are 0.
    /// </summary>
    private string _description;
    private double _rate;
    private double _maximum;
    private double _completion;
    private int _release;

    [TextBoxEditor(), EditorSequence(1)]
    public string Description
    {
        get => GetValue(ref _description, nameof(Description));
        set
        {
            if (string.Equals(_description, value, StringComparison.Ordinal)) return;
            var oldValue = Description;
            SetValue(ref _description, nameof(Description), value);
            OnPropertyChanged(nameof(Description), oldValue, Description);
        }
    }
    
    [DoubleEditor(), EditorSequence(2)]
    public double Rate
    {
        get => GetValue(ref _rate, nameof(Rate));
        set
        {
            // Double == is exact, so 0.1 + 0.2 differs from 0.3 and counts as a change. NaN never
            // equals itself, so assigning NaN over NaN raises a notification every time.
            if (_rate == value) return;
            var oldValue = Rate;
            SetValue(ref _rate, nameof(Rate), value);
            OnPropertyChanged(nameof(Rate), oldValue, Rate);
        }
    }

    [DoubleEditor(), EditorSequence(3)]
    public double Maximum
    {
        get => GetValue(ref _maximum, nameof(Maximum));
        set
        {
            if (_maximum == value) return;
            var oldValue = Maximum;
            SetValue(ref _maximum, nameof(Maximum), value);
            OnPropertyChanged(nameof(Maximum), oldValue, Maximum);
        }
    }

    [DoubleEditor(), EditorSequence(4)]
    public double Completion
    {
        get => GetValue(ref _completion, nameof(Completion));
        set
        {
            if (_completion == value) return;
            var oldValue = Completion;
            SetValue(ref _completion, nameof(Completion), value);
            OnPropertyChanged(nameof(Completion), oldValue, Completion);
        }
    }

    [IntegerEditor(), EditorSequence(5)]
    public int Release
    {
        get => GetValue(ref _release, nameof(Release));
        set
        {
            if (_release == value) return;
            var oldValue = Release;
            SetValue(ref _release, nameof(Release), value);
            OnPropertyChanged(nameof(Release), oldValue, Release);
        }
    }

    /// <summary>
    /// This field is declared apart from the others but likewise starts false, and it is the sixth
    /// field in editor order.
    /// </summary>
    private bool _includeVariations;

    [CheckBoxEditor(), EditorSequence(6)]
    public bool IncludeVariations
    {
        get => GetValue(ref _includeVariations, nameof(IncludeVariations));
        set
        {
            if (_includeVariations == value) return;
            var oldValue = IncludeVariations;
            SetValue(ref _includeVariations, nameof(IncludeVariations), value);
            OnPropertyChanged(nameof(IncludeVariations), oldValue, IncludeVariations);
        }
    }

    private long _sequence;
    
    [NullEditor()]
    public long Sequence
    {
        get => GetValue(ref _sequence, nameof(Sequence));
        set
        {
            if (_sequence == value) return;
            var oldValue = Sequence;
            SetValue(ref _sequence, nameof(Sequence), value);
            OnPropertyChanged(nameof(Sequence), oldValue, Sequence);
        }
    }
}

/// <summary>
/// The ID editor is a lookup over JobRetentionType. The other properties mirror the entity's names
/// and EditorSequence order, each with Editable.Hidden; Description alone is Visible.Optional, and
/// the rest are Visible.Default.
/// </summary>
public class JobRetentionTypeLink : EntityLink<JobRetentionType>
{
    private Guid _id;

    [LookupEditor(typeof(JobRetentionType))]
    public override Guid ID
    {
        get => GetValue(ref _id, nameof(ID));
        set
        {
            if (_id == value) return;
            var oldValue = ID;
            SetValue(ref _id, nameof(ID), value);
            OnPropertyChanged(nameof(ID), oldValue, ID);
        }
    }
    
    private string _description;

    [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden), EditorSequence(1)]
    public string Description
    {
        get => GetValue(ref _description, nameof(Description));
        set
        {
            if (string.Equals(_description, value, StringComparison.Ordinal)) return;
            var oldValue = Description;
            SetValue(ref _description, nameof(Description), value);
            OnPropertyChanged(nameof(Description), oldValue, Description);
        }
    }
    
    private double _rate;
    
    [DoubleEditor(Visible = Visible.Default, Editable = Editable.Hidden), EditorSequence(2)]
    public double Rate
    {
        get => GetValue(ref _rate, nameof(Rate));
        set
        {
            if (_rate == value) return;
            var oldValue = Rate;
            SetValue(ref _rate, nameof(Rate), value);
            OnPropertyChanged(nameof(Rate), oldValue, Rate);
        }
    }

    private double _maximum;

    [DoubleEditor(Visible = Visible.Default, Editable = Editable.Hidden), EditorSequence(3)]
    public double Maximum
    {
        get => GetValue(ref _maximum, nameof(Maximum));
        set
        {
            if (_maximum == value) return;
            var oldValue = Maximum;
            SetValue(ref _maximum, nameof(Maximum), value);
            OnPropertyChanged(nameof(Maximum), oldValue, Maximum);
        }
    }

    private double _completion;

    [DoubleEditor(Visible = Visible.Default, Editable = Editable.Hidden), EditorSequence(4)]
    public double Completion
    {
        get => GetValue(ref _completion, nameof(Completion));
        set
        {
            if (_completion == value) return;
            var oldValue = Completion;
            SetValue(ref _completion, nameof(Completion), value);
            OnPropertyChanged(nameof(Completion), oldValue, Completion);
        }
    }

    private int _release;

    [IntegerEditor(Visible = Visible.Default, Editable = Editable.Hidden), EditorSequence(5)]
    public int Release
    {
        get => GetValue(ref _release, nameof(Release));
        set
        {
            if (_release == value) return;
            var oldValue = Release;
            SetValue(ref _release, nameof(Release), value);
            OnPropertyChanged(nameof(Release), oldValue, Release);
        }
    }
    
    private bool _includeVariations;

    [CheckBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden), EditorSequence(6)]
    public bool IncludeVariations
    {
        get => GetValue(ref _includeVariations, nameof(IncludeVariations));
        set
        {
            if (_includeVariations == value) return;
            var oldValue = IncludeVariations;
            SetValue(ref _includeVariations, nameof(IncludeVariations), value);
            OnPropertyChanged(nameof(IncludeVariations), oldValue, IncludeVariations);
        }
    }
}

public class JobRetentionTypeLookups : ILookupDefinition<JobRetentionType>
{
    public SortOrder<JobRetentionType> DefineSortOrder()
    {
        // Sorting by the Sequence number lists types in their sequence order, not by description.
        return new SortOrder<JobRetentionType>(x => x.Sequence);
    }

    public Filter<JobRetentionType> DefineFilter()
    {
        // Returns null where JobLookups returns a filter; no condition on the types is expressed
        // here.
        return null;
    }
    
    /// <summary>
    /// Both the displayed columns and the required columns are the full column set of
    /// JobRetentionType.
    /// </summary>
    public Columns<JobRetentionType> DefineColumns() => Columns.All<JobRetentionType>();
    public Columns<JobRetentionType> RequiredColumns() => Columns.All<JobRetentionType>();

    /// <summary>
    /// Builds the display text from the Description entry alone and ignores exclude: values holding
    /// Description "Standard" and Rate 5 give "Standard". A missing Description key makes the
    /// indexer throw KeyNotFoundException, and a null value yields an empty string.
    /// </summary>
    public string FormatLookup(Dictionary<string,object> values, IEnumerable<string> exclude)
    {
        return $"{values["Description"]}";
    }
}
