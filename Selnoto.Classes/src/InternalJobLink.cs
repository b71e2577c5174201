/*
 * Link to a Job that carries the job's ID, job number, default scope link and source reference,
 * with each property reading and writing its backing field through the base class's GetValue and
 * SetValue.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;

using Expression = System.Linq.Expressions.Expression;

using System;

public class InternalJobLink : EntityLink<Job>
{

    private Guid _ID;
    /// <summary>
    /// The ID override is marked as a secondary index, unlike the other three properties.
    /// </summary>
    [SecondaryIndex]
    public override Guid ID 
    {
        get => GetValue(ref _ID);
        set => SetValue(ref _ID, value);
    }

    private String _JobNumber;
    public String  JobNumber
    {
        get => GetValue(ref _JobNumber);
        set => SetValue(ref _JobNumber, value);
    }


    private InternalJobScopeLink _DefaultScope;
    public InternalJobScopeLink DefaultScope
    {
        get => GetValue(ref _DefaultScope);
        set => SetValue(ref _DefaultScope, value);
    }


    private String _SourceRef;
    public String SourceRef
    {
        get => GetValue(ref _SourceRef);
        set => SetValue(ref _SourceRef, value);
    }

}
