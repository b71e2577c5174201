/*
 * Holds a dashboard's data component and its presenter, and turns them to and from JSON. The
 * presenter is not written directly. Its concrete type and its serialized property set are written
 * as two private members instead, and setting the type on read creates the presenter and fills its
 * properties from the string stored just before. DynamicDashboardUtils finds the entity types that
 * implement the presenter interface and builds the JSON options used for whole dashboards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection.Emit;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.WPF;
using Key = System.Windows.Input.Key;

namespace ObmeLor.Wpf.Dashboard;

public interface IDynamicDashboardDataPresenter<TProperties>: IDynamicDashboardDataPresenter where TProperties : class, new()
{
    /// <summary>
    /// Typed property set; the explicit untyped member below forwards to it, and an object of any
    /// other type is stored as null.
    /// </summary>
    new TProperties? Properties { get; set; }

    object? IDynamicDashboardDataPresenter.Properties
    {
        get => Properties;
        set => Properties = value as TProperties;
    }
}

public class DynamicDashboard
{
    public DynamicDashboardDataComponent? DataComponent { get; set; } = new DynamicDashboardDataComponent();

    /// <summary>
    /// Serialized property set for <see cref="DataPresenter" />.
    /// </summary>
    [JsonPropertyOrder(1)]
    [JsonPropertyName("PresenterProperties")]
    [JsonInclude]
    private string? PresenterProperties
    {
        // Written as order 1, ahead of PresenterType; because properties are read in document
        // order, the raw string is already stored when PresenterType's setter deserializes it.
        get => DataPresenter == null ? "" : Serialization.Serialize(DataPresenter.Properties, false);
        set => _presenterProperties = value;
    }

    /// <summary>
    /// Serialized type for <see cref="DataPresenter"/>.
    /// </summary>
    [JsonPropertyOrder(2)]
    [JsonPropertyName("PresenterType")]
    [JsonInclude]
    private Type? PresenterType
    {
        get => DataPresenter?.GetType();
        set
        {
            if (value == null)
                DataPresenter = null;
            else
            {
                DataPresenter = Activator.CreateInstance(value) as IDynamicDashboardDataPresenter;
                
                // Finds the closed IDynamicDashboardDataPresenter<T> that the presenter type
                // implements and takes T, the properties type to deserialize into.
                var type = value.GetInterfaceDefinition(typeof(IDynamicDashboardDataPresenter<>)).GenericTypeArguments[0];
                // A null deserialization result is replaced by a fresh T from its parameterless
                // constructor.
                DataPresenter!.Properties = Serialization.Deserialize(type, _presenterProperties, false) ?? Activator.CreateInstance(type);
            }
        }
    }

    /// <summary>
    /// Persisted only through PresenterType and PresenterProperties.
    /// </summary>
    [JsonIgnore]
    public IDynamicDashboardDataPresenter? DataPresenter { get; set; }
    
    private string? _presenterProperties = "";
}

public static class DynamicDashboardUtils
{
    #region Presenters
    
    private static Type[]? _presenterTypes;
    private static bool _loaded = false;

    [MemberNotNull(nameof(_presenterTypes))]
    private static void LoadTypes()
    {
        // The scan of CoreUtils.Entities runs once; later calls reuse the cached array.
        if (!_loaded)
        {
            var presenters = new List<Type>();
            foreach (var type in CoreUtils.Entities)
            {
                if (type.HasInterface<IDynamicDashboardDataPresenter>())
                    presenters.Add(type);
            }

            _presenterTypes = presenters.ToArray();

            _loaded = true;
        }
    }

    public static IEnumerable<Type> GetPresenterTypes()
    {
        LoadTypes();
        return _presenterTypes!;
    }
    
    #endregion

    private static JsonSerializerOptions SerializationSettings()
    {
        var settings = Serialization.CreateSerializerSettings(true, false);
        // Falls back to the default resolver when none is set, then adds the
        // WritablePropertiesOnly modifier.
        settings.TypeInfoResolver = (settings.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
            .WithAddedModifier(Serialization.WritablePropertiesOnly);
        return settings;
    }
    
    public static string Serialize(DynamicDashboard data) => JsonSerializer.Serialize(data, typeof(DynamicDashboard), SerializationSettings());

    public static DynamicDashboard? Deserialize(string json)
    {
        return CoreUtils.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DynamicDashboard>(json, SerializationSettings());
    }
}
