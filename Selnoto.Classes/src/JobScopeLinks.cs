/*
 * Defines how a job scope is referenced from other entities and how scopes are looked up.
 * JobScopeLink copies a set of scope fields, most of them hidden in editors. Its Parent uses
 * JobScopeLinkStub, which holds only an ID, so a link never embeds a second full scope link.
 * JobScopeLookups supplies the default columns, filter and Number sort order for scope lookups.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Carries only the scope ID and has no editor, so it can sit inside a JobScopeLink as the parent
/// reference without pulling in the parent's other fields.
/// </summary>
public class JobScopeLinkStub : EntityLink<JobScope>
{
    private Guid _ID;
    [NullEditor]
    public override Guid ID { get => GetValue(ref _ID); set => SetValue(ref _ID, value); }
}

public class JobScopeLink : EntityLink<JobScope>
{
    private Guid _ID;
    [EditorSequence(1)]
    [LookupEditor(typeof(JobScope))]
    public override Guid ID { get => GetValue(ref _ID); set => SetValue(ref _ID, value); }

    private InternalJobLink _Job;
    public InternalJobLink Job { get => GetValue(ref _Job); set => SetValue(ref _Job, value); }

    private string _Number;
    [EditorSequence(2)]
    [CodeEditor(Editable = Editable.Hidden, Visible = Visible.Hidden)]
    public string Number { get => GetValue(ref _Number); set => SetValue(ref _Number, value); }

    private string _Description;
    [EditorSequence(1)]
    [MemoEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
    public string Description { get => GetValue(ref _Description); set => SetValue(ref _Description, value); }

    private double _InvoiceExTax;
    [CurrencyEditor(Summary = Summary.Sum)]
    public double InvoiceExTax { get => GetValue(ref _InvoiceExTax); set => SetValue(ref _InvoiceExTax, value); }

    private double _ExTax;
    [CurrencyEditor(Summary = Summary.Sum)]
    public double ExTax { get => GetValue(ref _ExTax); set => SetValue(ref _ExTax, value); }

    private TaxCodeLink _TaxCode;
    public TaxCodeLink TaxCode { get => GetValue(ref _TaxCode); set => SetValue(ref _TaxCode, value); }

    private JobScopeLinkStub _Parent;
    public JobScopeLinkStub Parent { get => GetValue(ref _Parent); set => SetValue(ref _Parent, value); }

    private JobScopeType _Type;
    [EnumLookupEditor(typeof(JobScopeType), Editable = Editable.Hidden)]
    public JobScopeType Type { get => GetValue(ref _Type); set => SetValue(ref _Type, value); }

    /// <summary>
    /// Retention settings are carried on the link but hidden from editing, so they can be read
    /// through the link but not changed there.
    /// </summary>
    private double _RetentionRate;
    [DoubleEditor(Editable = Editable.Hidden)]
    public double RetentionRate { get => GetValue(ref _RetentionRate); set => SetValue(ref _RetentionRate, value); }

    private bool _ExcludeRetention;
    [CheckBoxEditor(Editable = Editable.Hidden)]
    public bool ExcludeRetention
    {
        get => GetValue(ref _ExcludeRetention);
        set => SetValue(ref _ExcludeRetention, value);
    }

    private string _SourceRef;
    [TextBoxEditor(Editable = Editable.Hidden)]
    public string SourceRef { get => GetValue(ref _SourceRef); set => SetValue(ref _SourceRef, value); }
}

public class JobScopeLookups : EntityLookup<JobScope>
{
    public override Columns<JobScope> DefineColumns()
    {
        return new Columns<JobScope>(ColumnTypeFlags.DefaultVisible);
    }

    /// <summary>
    /// Matches only the scope whose ID equals CoreUtils.FullGuid rather than listing every scope.
    /// Results are then ordered by Number.
    /// </summary>
    public override Filter<JobScope> DefineFilter()
    {
        return FilterBuilder.IsEqualTo(Filter<JobScope>.Where(x => x.ID), CoreUtils.FullGuid);
    }

    public override SortOrder<JobScope> DefineSortOrder()
    {
        return new SortOrder<JobScope>(x => x.Number);
    }
}
