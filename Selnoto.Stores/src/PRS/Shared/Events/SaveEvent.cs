/*
 * Handles save events for any entity type. The event supplies a data model definition and a
 * notification, and Init loads needed column values into the saved entity. The data model exposes
 * that entity's properties as variables named with the type name, a dot and the property name.
 * Trigger classes decide whether a save fires, judging by the ID, a single property, a Filter or a
 * compiled user script. Triggers report the variables they read in the same dotted form that Init
 * and TryGetVariable strip by prefix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

using Selnoto.Classes;

using Expressive;

using ObmeLor.Core;
using ObmeLor.Scripting;

using ObmeLor.Database;
using System.ComponentModel;

namespace PRS.Shared.Events;

/// <summary>
/// Event that is triggered when anything is saved.
/// </summary>
/// <typeparam name="T"></typeparam>
public class SaveEvent<T> : IEvent<SaveEventDataModel<T>>, IEntityEvent<T> where T : Entity, new()
{
    public Type Entity => typeof(T);
    
    public IEventDataModelDefinition DataModelDefinition()
    {
        return new SaveEventDataModelDefinition<T>(this);
    }

    public Notification GenerateNotification(SaveEventDataModel<T> model)
    {
        var n = new Notification();
        n.Title = $"Updated {typeof(T).Name}";
        n.Description = $"Updated {typeof(T).Name}";
        // An entity with an empty ID gets a notification with no entity link; only entities with
        // an ID set EntityType and EntityID.
        if (model.Entity.ID != Guid.Empty)
        {
            n.EntityType = model.EntityType.EntityName();
            n.EntityID = model.Entity.ID;
        }

        return n;
    }

    /// <summary>
    /// Fetches from the store only the columns that referenced variables need. It reads references
    /// from the event data and, when one is set, from the notification expression.
    /// </summary>
    public void Init(IStore store, Event ev, IEventData evData, SaveEventDataModel<T> model)
    {
        // An empty ID gives no row to look up, so nothing is fetched.
        if (model.Entity.ID == Guid.Empty)
            return;
        
        // Starts from no columns; only names with a matching prefix are added below.
        var columns = Columns.None<T>();
        var newRefs = evData.ReferencedVariables;
        if (!ev.NotificationExpression.IsNullOrWhiteSpace())
        {
            var expression = new CoreExpression(ev.NotificationExpression);
            newRefs = newRefs.Concat(expression.ReferencedVariables);
        }

        // Example: with T named Foo, "Foo.Bar" gives column "Bar", while a variable with any other
        // prefix is skipped.
        var prefix = typeof(T).Name + ".";
        foreach (var refVar in newRefs)
        {
            if (!refVar.StartsWith(prefix))
                continue;
            var name = refVar[prefix.Length..];
            // Properties for which the entity reports an original value are left out of the query.
            if (!model.Entity.HasOriginalValue(name))
                columns.Add(name);
        }
        var row = store.Provider.Query<T>(
            Filter<T>.Where(x => x.ID).IsEqualTo(model.Entity.ID),
            columns: columns
        );
        // When no row comes back, the entity is left unchanged; otherwise the first row's values
        // are filled into it.
        if (row.Rows.Count > 0)
            row.Rows[0].FillObject(model.Entity, false);
    }
}

/// <summary>
/// An event data model for a save event.
/// </summary>
/// <typeparam name="T"></typeparam>
public class SaveEventDataModel<T> : IEventDataModel, ITypedEventDataModel where T : Entity, new()
{
    /// <summary>
    /// The entity being saved.
    /// </summary>
    public T Entity { get; set; }
    /// <summary>
    /// The entity type.
    /// </summary>
    public Type EntityType => typeof(T);
    /// <summary>
    /// The data store being saved to.
    /// </summary>
    public IStore Store { get; }

    public SaveEventDataModel(T entity, IStore store)
    {
        Entity = entity;
        Store = store;
    }

    /// <summary>
    /// Resolves a dotted name such as Foo.Bar by stripping the type prefix and reading the property
    /// through the schema getter. An unknown prefix or property returns false with a null value.
    /// </summary>
    public bool TryGetVariable(string name, out object? value)
    {
        var prefix = typeof(T).Name + ".";
        if (name.StartsWith(prefix))
        {
            name = name[prefix.Length..];
            if (DatabaseSchema.Property(typeof(T), name) is { } prop)
            {
                value = prop.Getter()(Entity);
                return true;
            }
        }

        value = null;
        return false;
    }
}

/// <summary>
/// An data model definition for a save event.
/// </summary>
/// <typeparam name="T"></typeparam>
public class SaveEventDataModelDefinition<T> : IEventDataModelDefinition where T : Entity, new()
{
    private SaveEvent<T> Event;
    private IEventVariable[]? variables;

    public SaveEventDataModelDefinition(SaveEvent<T> ev)
    {
        Event = ev;
    }
    
    public IEnumerable<IEventVariable> GetVariables()
    {
        // The full variable list is built once from the schema, sorted by name and cached for
        // later calls.
        if (variables == null)
        {
            variables = DatabaseSchema.AllProperties(Event.Entity).Select(x => (IEventVariable)new StandardEventVariable($"{typeof(T).Name}.{x.Name}", x.PropertyType)).ToArray();
            variables.SortBy(x => x.Name);
        }
        return variables;
    }

    public IEventVariable? GetVariable(string name)
    {
        // Before GetVariables has run, a single name is resolved straight from the schema without
        // building the cache. Afterwards, lookup is an exact name match against the cached list.
        if (variables == null)
        {
            var prefix = typeof(T).Name + ".";
            if (name.StartsWith(prefix))
            {
                name = name[prefix.Length..];
                return DatabaseSchema.Property(Event.Entity, name) is { } prop ? new StandardEventVariable($"{typeof(T).Name}.{prop.Name}", prop.PropertyType) : null;
            }

            return null;
        }

        return variables.FirstOrDefault(x => x.Name == name);
    }
}

[Caption("New Record")]
public class CreatedSaveEventTrigger<T> : IEventTrigger<SaveEvent<T>, SaveEventDataModel<T>> where T : Entity, new()
{
    public string Description => "New Record";

    public IEnumerable<string> ReferencedVariables => Array.Empty<string>();

    public bool Check(SaveEventDataModel<T> dataModel)
    {
        // Fires when the entity reports an original value for ID. The trigger reads no variables.
        return dataModel.Entity.HasOriginalValue(x => x.ID);
    }
}

[Caption("Property Changed")]
public class PropertyChangedSaveEventTrigger<T> : IEventTrigger<SaveEvent<T>, SaveEventDataModel<T>> where T : Entity, new()
{
	/// <summary>
	/// The property that must have been modified in the entity in order to evaluate as true.
	/// </summary>
	[JsonIgnore]
    public IProperty? TriggerProperty { get; set; }

	/// <summary>
	/// Serialised under the TriggerProperty name as the property's name string and resolved
	/// strictly through the schema on read. A null name clears the property.
	/// </summary>
	[JsonInclude, JsonPropertyName(nameof(TriggerProperty))]
	private string? _property
    {
        get => TriggerProperty?.Name;
        set => TriggerProperty = value == null ? null : DatabaseSchema.PropertyStrict(typeof(T), value);
    }

    public string Description => TriggerProperty != null ? $"{typeof(T).GetCaption(true)}.{TriggerProperty.Name} changed" : $"{typeof(T).GetCaption(true)} changed";
    public IEnumerable<string> ReferencedVariables => Array.Empty<string>();

    public bool Check(SaveEventDataModel<T> dataModel)
    {
        // With no chosen property the trigger never fires. Otherwise it fires when the entity
        // reports an original value for that property.
        if (TriggerProperty is null)
            return false;

        if (!dataModel.Entity.HasOriginalValue(TriggerProperty.Name))
            return false;

        return true;
    }
}

[Caption("Filter")]
public class FilterSaveEventTrigger<T> : IEventTrigger<SaveEvent<T>, SaveEventDataModel<T>> where T : Entity, new()
{
    public Filter<T>? Filter { get; set; }
    /// <summary>
    /// Each leaf property in the filter tree becomes a variable such as Foo.Bar.
    /// </summary>
    public IEnumerable<string> ReferencedVariables => GetReferencedProperties(Filter).Select(x => typeof(T).Name + "." + x);

    public string Description => Filter?.ToString() ?? "Blank Filter";

    public bool Check(SaveEventDataModel<T> dataModel)
    {
        return Filter.Match(dataModel.Entity, dataModel.Store.GetQueryProviderFactory());
    }

    private IEnumerable<string> GetReferencedProperties(Filter<T>? filter)
    {
        if (filter is null)
            yield break;
        
        // And and Or nodes contribute only through their children. Other nodes contribute their
        // property when it isn't blank, and every node's Ands and Ors are walked recursively.
        if (filter.Operator != Operator.And && filter.Operator != Operator.Or && !filter.Property.IsNullOrWhiteSpace())
            yield return filter.Property;
        
        foreach (var f in filter.Ands.Concat(filter.Ors).SelectMany(GetReferencedProperties))
            yield return f;
    }
}

[Caption("Custom Script")]
public class ScriptSaveEventTrigger<T> : IEventTrigger<SaveEvent<T>, SaveEventDataModel<T>> where T : Entity, new()
{
    private ScriptDocument? _scriptDocument;
    private string? _script;

    public string Description => "Custom Script";
    
    private ScriptDocument? ScriptDocument
    {
        get
        {
            // The script is compiled on first use, and the result is cached until Script changes.
            if (_scriptDocument == null && Script != null)
            {
                _scriptDocument = new ScriptDocument(Script);
                _scriptDocument.Compile();
            }

            return _scriptDocument;
        }
    }

    public string? Script
    {
        get => _script;
        set
        {
            // Assigning different text drops the compiled document so that the next access
            // recompiles; assigning the same text keeps it.
            if (_script != value)
            {
                _script = value;
                _scriptDocument = null;
            }
        }
    }
    
    public IEnumerable<string> ReferencedVariables
    {
        get
        {
            // If the script's Module defines RequiredColumns, it is called with an empty column
            // set to fill in, and each added column is returned prefixed with the type name.
            // Otherwise no variables are reported.
            if ((ScriptDocument?.GetMethod("Module", "RequiredColumns")) is { } method)
            {
                var columns = Columns.None<T>();
                method.Invoke(ScriptDocument.GetObject("Module"), new object[] { columns });
                return columns.ColumnNames().Select(x => typeof(T).Name + "." + x);
            }

            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Template for a new script, giving a Module class with the RequiredColumns and Check methods
    /// that this trigger invokes.
    /// </summary>
    public string DefaultScript()
    {
        return 
$@"using PRS.Shared.Events;

public class Module
{{
    public void RequiredColumns(Columns<{typeof(T).Name}> columns)
    {{
        // Modify 'columns' as required to get the required columns for the 'model.Entity'. If you don't provide these,
        // the data you require in 'Execute' may not be present. Example:

        // columns.Add(x => x.ID);
    }}

    public bool Check(SaveEventDataModel<{typeof(T).Name}> model)
    {{
        // Return true if model.Entity meets the requirements for this event trigger.
        return true;
    }}
}}";
    }

    public bool Check(SaveEventDataModel<T> dataModel)
    {
        // With no script the trigger never fires; otherwise the script's Module.Check decides.
        return ScriptDocument != null && ScriptDocument.Execute("Module", "Check", new object[] { dataModel });
    }
}
