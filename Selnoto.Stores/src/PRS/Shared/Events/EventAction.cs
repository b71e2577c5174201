/*
 * Defines two save-event actions and the property initializer that one of them uses.
 * ScriptSaveEventAction compiles a user script on first use and runs its Module.Execute with the
 * save model, returning whatever the script left in Result. CreateEntitySaveEventAction builds a
 * new entity of a chosen type, applies its PropertyInitializers, runs an optional script on it,
 * then saves it through a store for that type. Both classes cache the compiled ScriptDocument and
 * drop it whenever Script changes. Both collect "TypeName.Column" names from the script's
 * RequiredColumns, and CreateEntitySaveEventAction adds the variables used by its initializer
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

using Selnoto.Classes;

using Expressive;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRS.Shared.Events;

[Caption("Custom Script")]
public class ScriptSaveEventAction<T> : IEventAction<SaveEvent<T>> where T: Entity, new()
{
    /// <summary>
    /// Holds the compiled script; null means it has not been compiled yet or Script changed since.
    /// </summary>
    private ScriptDocument? _scriptDocument;
    private string? _script;

    private ScriptDocument? ScriptDocument
    {
        get
        {
            // A document is only built when script text exists, so with a null Script this
            // property stays null and both Execute and ReferencedVariables fall back to their
            // empty results.
            if (_scriptDocument == null && Script != null)
            {
                _scriptDocument = new ScriptDocument(Script);
                // Result is cleared before compiling and again before each run, so a run that leaves it unset returns null.
                _scriptDocument.SetValue("Result", null);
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
            // Assigning identical text keeps the compiled document; different text discards it so
            // the next read recompiles.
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
            // Module.RequiredColumns is called only if the script defines it, and it receives a
            // column set that starts empty.
            if ((ScriptDocument?.GetMethod("Module", "RequiredColumns")) is { } method)
            {
                var columns = Columns.None<T>();
                method.Invoke(ScriptDocument.GetObject("Module"), new object[] { columns });
                // For T = Job, a script that adds ID yields "Job.ID", the prefixed form that the
                // save event strips when loading columns.
                return columns.ColumnNames().Select(x => typeof(T).Name + "." + x);
            }

            return Array.Empty<string>();
        }
    }

    public string Description => "Custom Script";

    public string DefaultScript()
    {
        // The braces are doubled because this is an interpolated verbatim string, and T's name is
        // inserted so the template compiles against the concrete entity type.
        return
$@"using PRS.Shared.Events;

public class Module
{{
    public object? Result {{ get; set; }}

    public void RequiredColumns(Columns<{typeof(T).Name}> columns)
    {{
        // Modify 'columns' as required to get the required columns for the 'model.Entity'. If you don't provide these,
        // the data you require in 'Execute' may not be present. Example:

        // columns.Add(x => x.ID);
    }}

    public bool Execute(SaveEventDataModel<{typeof(T).Name}> model)
    {{
        // Do anything you want with model.Entity, and then save return-value to 'Result', or leave it as 'null' if no return value is needed.
        return true;
    }}
}}";
    }

    public object? Execute(IEventDataModel dataModel)
    {
        // With no script text there is nothing to run, so the action yields null.
        if (ScriptDocument == null)
            return null;

        // Child models built for list variables are unwrapped so the script always gets the
        // save-event model.
        var evDataModel = dataModel.RootModel<SaveEventDataModel<T>>();

        ScriptDocument.SetValue("Result", null);
        // Result is only returned when Execute reports true.
        if (ScriptDocument.Execute("Module", "Execute", new object[] { evDataModel }))
            return ScriptDocument.GetValue("Result");
        return null;
    }
}

[Caption("Create Entity")]
public class CreateEntitySaveEventAction<T>: IEventAction<SaveEvent<T>>where T : Entity, new()
{
    private ScriptDocument? _scriptDocument;
    private string? _script;

    [JsonPropertyOrder(1)]
    public Type? EntityType { get; set; }

    private ScriptDocument? ScriptDocument
    {
        get
        {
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
            if (_script != value)
            {
                _script = value;
                _scriptDocument = null;
            }
        }
    }

    private IEnumerable<string> ScriptReferencedVariables
    {
        get
        {
            if ((ScriptDocument?.GetMethod("Module", "RequiredColumns")) is { } method)
            {
                var columns = Columns.None<T>();
                method.Invoke(ScriptDocument.GetObject("Module"), new object[] { columns });
                return columns.ColumnNames().Select(x => typeof(T).Name + "." + x);
            }

            return Array.Empty<string>();
        }
    }

    public string DefaultScript()
    {
        // Without a target type the template cannot name the new entity's parameter, so a message
        // is returned instead of a script.
        if (EntityType is null)
            return "Please select an entity type first.";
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

    public void Execute(SaveEventDataModel<{typeof(T).Name}> model, {EntityType.Name} new{EntityType.Name})
    {{
        // Modify new{EntityType.Name} as you wish, using model.Entity to get the required data. This method runs after
        // the property initializers (in the previous screen) for the Create Entity action have run.
    }}
}}";
    }

    public string Description => $"Create New {EntityType?.Name ?? "Entity"}";

    public IEnumerable<string> ReferencedVariables => Initializers.SelectMany(x => x.ReferencedVariables).Concat(ScriptReferencedVariables);

    public object? Execute(IEventDataModel dataModel)
    {
        // With no target type nothing is created.
        if (EntityType == null)
            return null;

        // Activator needs a public parameterless constructor, and the "as" cast yields null when
        // EntityType is not an Entity.
        var entity = Activator.CreateInstance(EntityType) as Entity;

        // Initializers run before the script, so the script sees and can change their values.
        foreach (var init in Initializers)
        {
            init.Execute(entity, dataModel);
        }
        
        if (ScriptDocument != null)
        {
            var evDataModel = dataModel.RootModel<SaveEventDataModel<T>>();
            // The script's Execute takes the new entity as a second argument and returns nothing,
            // so any return value is not used.
            ScriptDocument.Execute("Module", "Execute", new object[] { evDataModel, entity });
        }

        // The new record is saved through a store for its own type, apart from the store of the
        // triggering save.
        var store = DbFactory.FindStore(EntityType, Guid.Empty, "", Platform.Auto, "", Logger.Main);
        store.Save(entity, "");

        // The saved entity becomes the action's result.
        return entity;
    }

    [JsonIgnore]
    public List<PropertyInitializer> Initializers { get; set; } = new();

    [JsonPropertyOrder(2)]
    [System.Text.Json.Serialization.JsonInclude]
    [System.Text.Json.Serialization.JsonPropertyName("Initializers")]
    private PropertyInitializerSerializationItem[] _initializers
    {
        // Stored as property name and expression text, since IProperty and CoreExpression are not
        // serialised directly.
        get => Initializers.ToArray(x => new PropertyInitializerSerializationItem { Property = x.Property.Name, Value = x.Value });
        set
        {
            // The list is cleared so a deserialised set replaces the current initializers instead
            // of adding to them.
            Initializers.Clear();
            // EntityType is serialised first so it is set when the initializers are rebuilt from
            // it.
            Initializers.AddRange(value.Select(x => new PropertyInitializer(EntityType, x)));
        }
    }
}

internal class PropertyInitializerSerializationItem
{
    /// <summary>
    /// Name of the target property on EntityType.
    /// </summary>
    public string? Property { get; set; } = null;

    /// <summary>
    /// Expression text, parsed later by PropertyInitializer.
    /// </summary>
    public string? Value { get; set; } = null;
}

public class PropertyInitializer
{
    private CoreExpression? _valueExpression;
    private string? _value;

    public IProperty Property { get; set; }

    /// <summary>
    /// Parsed lazily against the property's type and reset whenever Value changes.
    /// </summary>
    private CoreExpression ValueExpression
    {
        get
        {
            // Parsing happens on first use, typed to the property so the result fits its setter.
            if (_valueExpression == null)
                _valueExpression = new CoreExpression(Value, Property.PropertyType);
            return _valueExpression;
        }
    }

    public string? Value
    {
        get => _value;
        [MemberNotNull(nameof(_value))]
        set
        {
            if (value != _value)
            {
                _value = value;
                // Dropping the parsed expression makes the next use reparse the new text.
                _valueExpression = null;
            }
        }
    }

    /// <summary>
    /// Reading this parses the expression if it has not been parsed yet.
    /// </summary>
    public IEnumerable<string> ReferencedVariables => ValueExpression.ReferencedVariables;

    internal PropertyInitializer(Type entityType, PropertyInitializerSerializationItem item)
    {
        // The property name is resolved against the given entity type, so that type must be known
        // when the item is rebuilt.
        Value = item.Value!;
        Property = DatabaseSchema.PropertyStrict(entityType, item.Property!);
    }

    public PropertyInitializer(IProperty property, string? value)
    {
        // Built directly from a resolved property, with no name lookup.
        Property = property;
        Value = value;
    }

    public void Execute(Entity entity, IEventDataModel dataModel)
    {
        // The expression is evaluated against the event model and its result written to the new
        // entity's property.
        Property.Setter()(entity, ValueExpression.Evaluate(dataModel));
    }
}
