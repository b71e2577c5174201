/*
 * Composite triggers that combine child triggers with boolean logic. The And form passes only when
 * every child's Check passes, and the Or form passes when at least one child's Check passes. Both
 * report the concatenated referenced variables of their children.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

using Expressive;

using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Events;

public class AndTrigger<TEvent, TDataModel> : IEventTrigger<TEvent, TDataModel>, IEventTriggerParent<TEvent, TDataModel> where TEvent : IEvent<TDataModel> where TDataModel : IEventDataModel
{
    public List<IEventTrigger<TEvent, TDataModel>> ChildTriggers { get; set; } = new List<IEventTrigger<TEvent, TDataModel>>();

    /// <summary>
    /// Duplicates are kept when several children reference the same variable.
    /// </summary>
    public IEnumerable<string> ReferencedVariables => ChildTriggers.SelectMany(x => x.ReferencedVariables);

    public string Description => "And";

    public bool Check(TDataModel dataModel)
    {
        // All stops at the first false child. With no children it returns true, so an empty And
        // always fires.
        return ChildTriggers.All(x => x.Check(dataModel));
    }
}

public class OrTrigger<TEvent, TDataModel> : IEventTrigger<TEvent, TDataModel>, IEventTriggerParent<TEvent, TDataModel> where TEvent : IEvent<TDataModel> where TDataModel : IEventDataModel
{
    public List<IEventTrigger<TEvent, TDataModel>> ChildTriggers { get; set; } = new List<IEventTrigger<TEvent, TDataModel>>();

    public IEnumerable<string> ReferencedVariables => ChildTriggers.SelectMany(x => x.ReferencedVariables);

    public string Description => "Or";

    public bool Check(TDataModel dataModel)
    {
        // Any stops at the first true child. With no children it returns false, so an empty Or
        // never fires.
        return ChildTriggers.Any(x => x.Check(dataModel));
    }
}
