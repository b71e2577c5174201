/*
 * Extends the GlobalSettings store so that individual settings sections can react to their own
 * saves and deletes. A settings class and its handler class are registered statically under the
 * settings class name. When a GlobalSettings row is saved or deleted, its Section is looked up in
 * that registry. A fresh handler is then created and pointed back at this store, and the row's
 * Contents are deserialized into the registered settings type. That object is passed to the
 * matching handler hook after the base hook runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database.Stores;

public class GlobalSettingsStore : Store<GlobalSettings>
{
    private static Dictionary<string, Tuple<Type, Type>> _subStores = new();
    
    public static void RegisterSubStore<TSettings,TStore>() where TSettings : BaseObject, IGlobalConfigurationSettings, new() where TStore : ISettingsStoreEventHandler<TSettings>
    {
        // Keyed by the settings type's simple Name, so a later registration with the same name
        // replaces the earlier one. A row's Section must equal this name for its handler to fire.
        _subStores[typeof(TSettings).Name] = new(typeof(TSettings), typeof(TStore));
    }

    private BaseObject? GetSettings(GlobalSettings settings, Type TSettings)
    {
        if (Serialization.Deserialize(TSettings, settings.Contents, false) is BaseObject entity)
        {
            entity.CommitChanges();
            return entity;
        }
        else
        {
            // Deserialization gave no BaseObject, so a default instance of the settings type is
            // used instead.
            if (Activator.CreateInstance(TSettings) is BaseObject settingsInstance)
                return settingsInstance;
        }

        return null;
    }

    private bool TryGetSubStore(GlobalSettings entity, [NotNullWhen(true)] out ISettingsStoreEventHandler? subStore, [NotNullWhen(true)] out BaseObject? TSettings)
    {
        if (_subStores.TryGetValue(entity.Section, out var types))
        {
            subStore = Activator.CreateInstance(types.Item2) as ISettingsStoreEventHandler;
            subStore!.Parent = this;
            TSettings = GetSettings(entity, types.Item1);
            return true;
        }

        subStore = null;
        TSettings = null;
        return false;
    }

    protected override void BeforeSave(GlobalSettings entity)
    {
        base.BeforeSave(entity);

        if (TryGetSubStore(entity, out var store, out var settings))
        {
            store.BeforeSave(settings);
        }

    }

    protected override void AfterSave(GlobalSettings entity)
    {
        base.AfterSave(entity);
        if (TryGetSubStore(entity, out var store, out var settings))
        {
            store.AfterSave(settings);
        }

    }

    protected override void BeforeDelete(GlobalSettings entity)
    {
        base.BeforeDelete(entity);
        
        if (TryGetSubStore(entity, out var store, out var settings))
        {
            store.BeforeDelete(settings);
        }

    }

    protected override void AfterDelete(GlobalSettings entity)
    {
        base.AfterDelete(entity);
        
        if (TryGetSubStore(entity, out var store, out var settings))
        {
            store.AfterDelete(settings);
        }
    }
}
