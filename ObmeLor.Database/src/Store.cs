/*
 * A generic store that wraps a provider for one entity type and runs every query, save and delete
 * through a fixed sequence of steps. Each public Query, Save and Delete overload passes its work
 * to a private Do method. That method records per-user daily tracking and runs the loaded script
 * for the entity and stage before and after the operation. It also calls the overridable hooks and
 * the provider, then notifies the listeners registered for the type. Saves also fill empty
 * auto-increment fields, reject blank or duplicate unique codes and write audit rows when
 * AuditTrail is supported. Provider, Logger and the user properties must be set before use, and
 * FindSubStore copies them onto stores for other entity types.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Database;

/// <summary>
/// Subclasses change behaviour by overriding the protected virtual hooks, while the private Do
/// methods keep the order in which those hooks, scripts and provider calls run.
/// </summary>
public class Store<T> : IStore<T>
    where T : Entity, new()
{
    public Type Type => typeof(T);
    /// <summary>
    /// FindSubStore sets this to true, and UpdateUserTracking(action) then returns at once, so work
    /// done through a sub-store is not counted a second time.
    /// </summary>
    public bool IsSubStore { get; set; }
    public Guid UserGuid { get; set; }
    public string UserID { get; set; }
    public Platform Platform { get; set; }
    public string Version { get; set; }

    public IProvider Provider { get; set; }
    public Logger Logger { get; set; }

    /// <summary>
    /// Static fields of a generic class exist once per closed type, so each Store&lt;T&gt; has its
    /// own dictionary, shared by all its instances and guarded by locking on it.
    /// </summary>
    private static readonly Dictionary<string, int> _stringAutoIncMax = new();

    /// <summary>
    /// Empty virtual method that nothing in this class calls.
    /// </summary>
    public virtual void Init()
    {

    }

    /// <summary>
    /// Resolves the type that usage is counted under. With no attribute it returns the type itself,
    /// and a disabled attribute gives null. A Parent makes it recurse: for A marked with Parent B,
    /// where B has no attribute, the result is B.
    /// </summary>
    private Type GetTrackingType(Type type)
    {
        var attr = type.GetCustomAttribute<UserTrackingAttribute>();
        if (attr is null) return type;
        if (!attr.Enabled) return null;
        return attr.Parent is not null ? GetTrackingType(attr.Parent) : type;
    }
    
    /// <summary>
    /// Records nothing for sub-stores, when DbFactory doesn't support UserTracking, or when UserID
    /// is blank, and also when the resolved tracking type is null.
    /// </summary>
    private void UpdateUserTracking(UserTrackingAction action)
    {
        if (IsSubStore) 
            return;
        if (!DbFactory.IsSupported<UserTracking>())
            return;
        if (string.IsNullOrWhiteSpace(UserID))
            return;   
        var utype = GetTrackingType(typeof(T));

        if (utype == null) return;
        UpdateUserTracking(utype, action);

    }

    /// <summary>
    /// Finds or creates the UserTracking row for this user, type name and day, increments it and
    /// saves it immediately, so every tracked operation costs one provider save.
    /// </summary>
    protected void UpdateUserTracking(Type type, UserTrackingAction action)
    {
        // The cache holds only today's rows; on the first call after the local date changes it is
        // replaced by every row dated today loaded from the provider.
        if (UserTrackingCache.Date != DateTime.Today)
        {
            UserTrackingCache.Cache = new ConcurrentBag<UserTracking>(Provider.Query<UserTracking>(
                    Filter<UserTracking>.Where(x => x.Date).IsEqualTo(DateTime.Today), new Columns<UserTracking>(ColumnTypeFlags.All),
                    null, null, false, false).Rows.Select(x => x.ToObject<UserTracking>()));
            UserTrackingCache.Date = DateTime.Today;
        }
        // Rows match on user ID, today's date and the short type Name, without namespace.
        var track = UserTrackingCache.Cache.FirstOrDefault(x => 
            Equals(x.User.ID, UserGuid) &&
            DateTime.Equals(x.Date, DateTime.Today) &&
            String.Equals(x.Type, type.Name));

        if (track == null)
        {
            track = new UserTracking();
            track.Date = DateTime.Today;
            track.Type = type.Name;
            track.User.ID = UserGuid;
            // The new row joins the cache before it is saved, so later calls today reuse this
            // object rather than creating another.
            UserTrackingCache.Cache.Add(track);
        }

        // Callers that share the cached row increment it one at a time.
        lock (track)
        {
            track.Increment(DateTime.Now, action);
        }

        Provider.Save(track);
    }
    
    /// <summary>
    /// Looks in DbFactory.Stores for the first type that subclasses the closed Store&lt;t&gt;, so a
    /// specialised store for t is preferred over the generic one. Activator.CreateInstance needs a
    /// public parameterless constructor. The new store receives this store's user, platform,
    /// version, provider and logger and is marked as a sub-store.
    /// </summary>
    public IStore FindSubStore(Type t)
    {
        var defType = typeof(Store<>).MakeGenericType(t);
        var actualType = DbFactory.Stores.Where(myType =>
            myType.IsSubclassOf(defType)
            ).FirstOrDefault();
        var store = (IStore)Activator.CreateInstance(actualType == null ? defType : actualType);
        store.UserGuid = UserGuid;
        store.UserID = UserID;
        store.Platform = Platform;
        store.Version = Version;
        store.IsSubStore = true;
        store.Provider = Provider;
        store.Logger = Logger;
        return store;
    }

    /// <summary>
    /// Both candidate types derive from Store&lt;TEntity&gt;, so the as cast yields the store
    /// FindSubStore created.
    /// </summary>
    public IStore<TEntity> FindSubStore<TEntity>() where TEntity : Entity, new()
    {
        var sub = FindSubStore(typeof(TEntity));
        return sub as Store<TEntity>;
    }
    
    /// <summary>
    /// Looks up a script keyed "&lt;entity name&gt; &lt;stage&gt;", for example "Shop.Order
    /// QueryBefore", and gives it Store and Filter variables. If Module.Execute returns true, the
    /// Filter variable is read back, possibly replaced; otherwise the original filter is kept. A
    /// script exception is logged and the original filter is returned.
    /// </summary>
    private Filter<T> RunScript(ScriptType type, Filter<T> filter)
    {
        var script = type.ToString();
        var key = $"{CoreUtils.EntityName(typeof(T))} {script}";
        if (DbFactory.LoadedScripts.ContainsKey(key))
        {
            var doc = DbFactory.LoadedScripts[key];
                
            Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Executing..");
            try
            {
                doc.SetValue("Store", this);
                doc.SetValue("Filter", filter);
                var result = doc.Execute("Module", "Execute");
                Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} returns {result}");
                return result ? doc.GetValue("Filter") as Filter<T> : filter;
            }
            catch (Exception e1)
            {
                Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Invoke Exception: {e1.Message}");
            }
        }
        return filter;
    }

    /// <summary>
    /// The collection is exposed under the last segment of the entity name plus "s", so
    /// "Shop.Order" gives "Orders". If entities is empty the loop body never runs and the input
    /// comes back unchanged. Otherwise the first Execute call that completes decides between the
    /// script's collection and the input.
    /// </summary>
    private IEnumerable<T> RunScript(ScriptType type, IEnumerable<T> entities)
    {
        var script = type.ToString();
        var entityArray = CoreUtils.EntityName(typeof(T)).Split('.').Last() + "s";
        var key = $"{CoreUtils.EntityName(typeof(T))} {script}";
        if (DbFactory.LoadedScripts.ContainsKey(key))
        {
            var doc = DbFactory.LoadedScripts[key];
            
            doc.SetValue("Store", this);
            doc.SetValue(entityArray, entities);
            Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Executing..");
            foreach (var entity in entities)
            {
                try
                {
                    var result = doc.Execute("Module", "Execute");
                    Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} returns {result}: {entity}");
                    return result ? doc.GetValue(entityArray) as IEnumerable<T> : entities;
                }
                catch (Exception e1)
                {
                    // The message chain is gathered from outermost to innermost and then reversed,
                    // so the log shows the innermost cause first.
                    var exceptions = new List<String>();
                    Exception e = e1;
                    while (e != null)
                    {
                        exceptions.Add(e.Message);
                        e = e.InnerException;
                    }
                    exceptions.Reverse();
                    var exmessage = string.Join("\n", exceptions);
                    Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Invoke Exception: {exmessage}");
                }
            }
        }
        return entities;
    }
    
    /// <summary>
    /// Uses the same plural variable name as the entity overload, but here it holds the query
    /// result table; it is used for the QueryAfter stage.
    /// </summary>
    private CoreTable RunScript(ScriptType type, CoreTable table)
    {
        var script = type.ToString();
        var entityArray = CoreUtils.EntityName(typeof(T)).Split('.').Last() + "s";
        var key = $"{CoreUtils.EntityName(typeof(T))} {script}";
        if (DbFactory.LoadedScripts.ContainsKey(key))
        {
            var doc = DbFactory.LoadedScripts[key];
            Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Executing..");
            try
            {
                doc.SetValue("Store", this);
                doc.SetValue(entityArray, table);
                var result = doc.Execute("Module", "Execute");
                Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} returns {result}: {table}");
                return result ? doc.GetValue(entityArray) as CoreTable : table;
            }
            catch (Exception e1)
            {
                Logger.Send(LogType.Information, UserID, $"{CoreUtils.EntityName(typeof(T))}.{script} Invoke Exception: {e1.Message}");
            }
        }
        return table;
                
    }

    /// <summary>
    /// The default forwards to the provider with both trailing flags false; subclasses override it
    /// to query some other way.
    /// </summary>
    protected virtual CoreTable OnQuery(Filter<T> filter, Columns<T> columns, SortOrder<T> sort, CoreRange range) => Provider.Query(filter, columns, sort, range, false, false);

    /// <summary>
    /// Order: Read tracking, PrepareFilter, QueryBefore script, OnQuery, AfterQuery, QueryAfter
    /// script. Any failure is rethrown as a plain Exception whose message holds the original
    /// message and stack trace; the original exception type is not kept.
    /// </summary>
    private CoreTable DoQuery(Filter<T> filter = null, Columns<T> columns = null, SortOrder<T> sort = null, CoreRange range = null)
    {
        UpdateUserTracking(UserTrackingAction.Read);
        try
        {
            filter = PrepareFilter(filter);
            filter = RunScript(ScriptType.QueryBefore, filter);
            var result = OnQuery(filter, columns, sort, range);
            AfterQuery(result);
            result = RunScript(ScriptType.QueryAfter, result);
            return result;
        }
        catch (Exception e1)
        {
            throw new Exception(e1.Message + "\n\n" + e1.StackTrace + "\n");
        }
    }
    
    public CoreTable Query(Filter<T> filter = null, Columns<T> columns = null, SortOrder<T> sort = null, CoreRange range = null) 
        => DoQuery(filter, columns, sort, range);
    
    /// <summary>
    /// An argument that isn't the generic type for T becomes null through as, the same as leaving
    /// it out.
    /// </summary>
    public CoreTable Query(IFilter filter = null, IColumns columns = null, ISortOrder sort = null, CoreRange range = null) 
        => DoQuery(filter as Filter<T>, columns as Columns<T>, sort as SortOrder<T>, range);

    protected virtual void AfterQuery(CoreTable data)
    {
    }

    protected virtual Filter<T> PrepareFilter(Filter<T> filter)
    {
        return filter;
    }


    /// <summary>
    /// Numeric numbering is tried first, and string numbering runs only if no numeric value was
    /// assigned. Both test only the first entity for the interface.
    /// </summary>
    private void CheckAutoIncrement(params T[] entities)
    {
        if (ProcessNumericAutoInc(entities)) return;
        ProcessStringAutoIncrement(entities);
    }

    /// <summary>
    /// Numbers entities whose string field is blank and that are either new (empty ID) or have an
    /// original value recorded for that field. Returns true only when at least one entity was
    /// numbered.
    /// </summary>
    private bool ProcessStringAutoIncrement(params T[] entities)
    {
        if (!entities.Any()) return false;
        if (entities.First() is IStringAutoIncrement<T> autoInc)
        {
            var prop = CoreUtils.GetPropertyFromExpression<T, String>(autoInc.AutoIncrementField());
            var items = entities.Where(x => CoreUtils.IsNullOrWhiteSpace(prop.GetValue(x) as String) &&
                                            (x.ID == Guid.Empty || x.HasOriginalValue(prop.Name))).ToList();
            if (items.Count > 0)
            {
                var autofilter = autoInc.AutoIncrementFilter();
                var prefix = autoInc.AutoIncrementPrefix() ?? "";
                String runningKey = null;
                // The running maximum is cached only for unfiltered numbering, keyed "<entity
                // name>|<prefix>". The stored maximum is read on every call, as codes are also
                // written elsewhere; the cached one still counts, as a save that has numbered its
                // entities may not have stored them yet.
                if (autofilter is null)
                    runningKey = $"{CoreUtils.EntityName(typeof(T))}|{prefix}";
                lock (_stringAutoIncMax)
                {
                    int max;
                    // Only stored codes made of the prefix followed by digits count, within
                    // AutoIncrementFilter when one is given or all rows otherwise.
                    var query = (autofilter ?? new Filter<T>().All()).And(new Filter<T>(prop.Name).Regex($"^{prefix}\\d+$"));
                    var result = Provider.Query(query, Columns.None<T>().Add(prop.Name), null, null, false, false);
                    // The prefix is stripped and the rest parsed. For prefix "INV" and stored
                    // codes INV7 and INV12, max is 12. Digit runs too large for int fail TryParse
                    // and are ignored.
                    var numeric = result.ExtractValues<T, String>(autoInc.AutoIncrementField()).Select(x => x.Substring(prefix.Length)).Where(x => int.TryParse(x, out _)).Select(int.Parse).ToArray();
                    if (numeric.Any())
                        max = numeric.Max();
                    else
                        max = autoInc.AutoIncrementDefault() - 1;
                    if (runningKey is not null && _stringAutoIncMax.TryGetValue(runningKey, out var cached))
                        max = Math.Max(max, cached);
                    foreach (var item in items)
                    {
                        max = max + 1;
                        // Continuing the example, two items get 13 and 14; with format "{0:D5}"
                        // they become INV00013 and INV00014.
                        prop.SetValue(item, prefix + string.Format(autoInc.AutoIncrementFormat(), max));
                    }
                    // The last number handed out is kept so the next unfiltered save continues
                    // from it even before this save is stored.
                    if (runningKey is not null)
                        _stringAutoIncMax[runningKey] = max;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Numbers entities whose int field is 0 and that are new or have an original value for that
    /// field. It reads only the single highest stored value within AutoIncrementFilter, sorted
    /// descending with a range of one row. If the highest stored value is 41, three items get 42,
    /// 43 and 44.
    /// </summary>
    private bool ProcessNumericAutoInc(params T[] entities)
    {
        if (!entities.Any()) return false;
        if (entities.First() is INumericAutoIncrement<T> autoInc)
        {
            var prop = CoreUtils.GetPropertyFromExpression<T, Int32>(autoInc.AutoIncrementField());
            var items = entities.Where(x => Equals(prop.GetValue(x), default(Int32)) &&
                                            (x.ID == Guid.Empty || x.HasOriginalValue(prop.Name))).ToList();
            if (items.Count > 0)
            {
                var row = Provider.Query(
                        autoInc.AutoIncrementFilter(),
                        Columns.None<T>().Add(prop.Name),
                        new SortOrder<T>(prop.Name, SortDirection.Descending), CoreRange.Database(1), false, false)
                    .Rows.FirstOrDefault();
                // With no matching row, numbering starts at 1.
                var intMax = row?.Get<int>(prop.Name) ?? 0;
                foreach (T item in items)
                {
                    intMax = intMax + 1;
                    prop.SetValue(item, intMax);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For IPostable entities, first checks posted status against the PostableSettings
    /// configuration named after the type. Then it validates every property marked UniqueCodeEditor
    /// that is new or changed. A blank value throws NullCodeException, and values already used by
    /// another row throw DuplicateCodeException naming each clashing property.
    /// </summary>
    protected virtual void BeforeSave(T entity)
    {
        if (entity is IPostable)
        {
            PosterUtils.CheckPostedStatus(new GlobalConfiguration<PostableSettings>(typeof(T).Name, new DbConfigurationProvider<GlobalSettings>(UserID)).Load(),
                entity);
        }
        Filter<T> duplicate = null;
        var all = Columns.None<T>()
            .Add(x => x.ID);
        foreach (var codeProp in CoreUtils
                     .PropertyList(typeof(T), x => x.GetCustomAttributes<UniqueCodeEditor>().Any())
                     .Keys)
        {
            if (entity.HasOriginalValue(codeProp) || entity.ID == Guid.Empty)
            {
                var val = CoreUtils.GetPropertyValue(entity, codeProp) as string;

                if (string.IsNullOrWhiteSpace(val))
                {
                    throw new NullCodeException(typeof(T), codeProp);
                }

                var exp = CoreUtils.GetPropertyExpression<T, string>(codeProp);
                // The codes are OR-ed together: changing Code to A1 and Alt to B2 gives Code = A1
                // OR Alt = B2, and each such property is added to the queried columns.
                duplicate = duplicate == null 
                    ? Filter<T>.Where(exp).IsEqualTo(val) 
                    : duplicate.Or(exp).IsEqualTo(val);
                all.Add(codeProp);
            }
        }

        if (duplicate != null)
        {
            // Excluding the entity's own ID stops its stored row from counting as a duplicate; a
            // new entity has Guid.Empty here.
            duplicate = Filter<T>.Where(x => x.ID).IsNotEqualTo(entity.ID).And(duplicate);
            var dupitem = Provider.Query(duplicate, all, null, null, false, false);


            var blames = new Dictionary<string, object>();
            foreach (var row in dupitem.Rows)
            {
                foreach (var codeProp in CoreUtils
                             .PropertyList(typeof(T), x => x.GetCustomAttributes<UniqueCodeEditor>().Any())
                             .Keys)
                {
                    var entityval = CoreUtils.GetPropertyValue(entity, codeProp);
                    var rowval = row.Get<string>(codeProp);
                    // Equals between the entity's value and the row's string compares the two
                    // strings exactly, including case.
                    if (Equals(entityval, rowval))
                    {
                        blames[codeProp] = entityval;
                    }
                }
            }

            if (blames.Any())
            {
                throw new DuplicateCodeException(typeof(T), blames);
            }
        }
    }

    protected virtual void BeforeSave(IEnumerable<T> entities)
    {
        foreach (var entity in entities)
        {
            BeforeSave(entity);
        }
    }

    protected virtual void AfterSave(T entity)
    {
    }

    protected virtual void AfterSave(IEnumerable<T> entities)
    {
        foreach (var entity in entities)
        {
            AfterSave(entity);
        }
    }

    /// <summary>
    /// The fields DoSave has already numbered are no longer empty, so this call does not renumber
    /// them.
    /// </summary>
    protected virtual void OnSave(T entity, ref String auditnote)
    {
        CheckAutoIncrement(entity);

        Provider.Save(entity);
    }

    /// <summary>
    /// Order: tracking, SaveBefore script, auto-increment, BeforeSave validation, change capture,
    /// OnSave, audit, AfterSave, SaveAfter script, listeners. Changes are read after numbering, so
    /// an assigned number appears in the audit note.
    /// </summary>
    private void DoSave(T entity, string auditnote)
    {
        UpdateUserTracking(UserTrackingAction.Create);
        
        entity = RunScript(ScriptType.SaveBefore, new[] { entity }).First();

        CheckAutoIncrement(entity);
        BeforeSave(entity);

        string changes = entity.ChangedValues();

        OnSave(entity, ref auditnote);

        // The note joins auditnote and the changes with ": ", so "Imported" and "X" give
        // "Imported: X". No row is written when both are empty. auditnote is passed by ref so an
        // OnSave override can change it first.
        if (DbFactory.IsSupported<AuditTrail>())
        {
            var notes = new List<string>();
            if (!String.IsNullOrEmpty(auditnote))
            {
                notes.Add(auditnote);
            }

            if (!string.IsNullOrEmpty(changes))
            {
                notes.Add(changes);
            }

            if (notes.Any())
            {
                AuditTrail(entity,notes);
            }
        }

        AfterSave(entity);
        entity = RunScript(ScriptType.SaveAfter, new[] { entity }).First();
        NotifyListeners(new []{entity});
    }

    /// <summary>
    /// Writes one row per entity, all with the same joined note and in one provider save. It does
    /// not check DbFactory.IsSupported&lt;AuditTrail&gt;() itself.
    /// </summary>
    protected void AuditTrail(IEnumerable<Entity> entities, IEnumerable<String> notes)
    {
        var trail = new List<AuditTrail>();

        foreach (var entity in entities)
        {
            var audit = new AuditTrail
            {
                EntityID = entity.ID,
                Timestamp = DateTime.Now,
                User = UserID,
                Note = string.Join(": ", notes)
            };
            trail.Add(audit);
        }

        Provider.Save(trail);
    }

    protected void AuditTrail(Entity entity, IEnumerable<String> notes)
    {
        AuditTrail(new[] {entity}, notes);
    }
    
    public void Save(T entity, string auditnote)
    {
        DoSave(entity, auditnote);
    }
    
    public void Save(Entity entity, string auditnote)
    {
        // An entity that isn't a T throws InvalidCastException before any step runs.
        DoSave((T)entity, auditnote);
    }

    public void Save(IEnumerable<T> entities, String auditnote)
    {
        DoSave(entities.AsArray(), auditnote);
    }
    
    public void Save(IEnumerable<Entity> entities, String auditnote)
    {
        // ToArray performs every cast before DoSave starts, so one wrong type stops the whole
        // batch before anything is saved.
        DoSave(entities.Select(x => (T) x).ToArray(), auditnote);
    }

    protected virtual void OnSave(T[] entities, ref String auditnote)
    {
        CheckAutoIncrement(entities);

        Provider.Save(entities);
    }

    /// <summary>
    /// Same order as the single-entity DoSave, but the batch is validated, saved and audited
    /// together. Each entity gets its own audit row, entities without notes are skipped, and the
    /// rows go out in one provider save.
    /// </summary>
    private void DoSave(T[] entities, string auditnote)
    {
        UpdateUserTracking(UserTrackingAction.Create);

        entities = RunScript(ScriptType.SaveBefore, entities).AsArray();

        CheckAutoIncrement(entities);

        var changedpairs = new Dictionary<T, String>();
        foreach (var entity in entities)
        {
            // Changes are captured after the SaveBefore script and numbering, keyed by the entity;
            // entities that compare equal keep the last value.
            changedpairs[entity] = entity.ChangedValues();
        }

        BeforeSave(entities);

        OnSave(entities, ref auditnote);

        if (DbFactory.IsSupported<AuditTrail>())
        {
            var trail = new List<AuditTrail>();

            foreach (var entity in entities)
            {
                var notes = new List<string>();
                if (!String.IsNullOrEmpty(auditnote))
                {
                    notes.Add(auditnote);
                }

                if (changedpairs.TryGetValue(entity, out var changes) && !string.IsNullOrEmpty(changes))
                {
                    notes.Add(changes);
                }
                if (notes.Count == 0) continue;
                var audit = new AuditTrail
                {
                    EntityID = entity.ID,
                    Timestamp = DateTime.Now,
                    User = UserID,
                    Note = string.Join(": ", notes)
                };
                trail.Add(audit);
            }
            if (trail.Count > 0)
                Provider.Save(trail);
        }

        AfterSave(entities);
        entities = RunScript(ScriptType.SaveAfter, entities).AsArray();
        NotifyListeners(entities);
    }

    /// <summary>
    /// The list is static per closed Store&lt;T&gt;, and NotifyListeners only calls entries whose
    /// type is T. A listener therefore fires only when it is registered through
    /// Store&lt;X&gt;.RegisterListener&lt;X&gt;.
    /// </summary>
    public static void RegisterListener<TType>(Action<Guid[]> listener)
    {
        _listeners.Add(new Tuple<Type, Action<Guid[]>>
        (
            typeof(TType), listener
        ));
    }

    private static List<Tuple<Type, Action<Guid[]>>> _listeners = new();
    
    /// <summary>
    /// Each listener is called once per operation with the IDs of every entity in that save or
    /// delete.
    /// </summary>
    private void NotifyListeners(IList<T> items)
    {
        var guids = items.ToArray(x => x.ID);
        foreach (var listener in _listeners.Where(x => x.Item1 == typeof(T)))
        {
            listener.Item2(guids);
        }
    }
    
    /// <summary>
    /// Called before OnDelete; an exception thrown here stops the delete and reaches the caller
    /// wrapped.
    /// </summary>
    protected virtual void BeforeDelete(T entity)
    {
        
    }

    protected virtual void OnDelete(T entity)
    {
        Provider.Delete(entity, UserID);
    }

    protected virtual void OnDelete(IEnumerable<T> entities)
    {
        Provider.Delete(entities, UserID);
    }
    
    /// <summary>
    /// A failure in OnDelete is logged with an empty user and swallowed, so AfterDelete, the
    /// DeleteAfter script and the listeners still run. Other failures are rethrown wrapped with
    /// message and stack trace.
    /// </summary>
    private void DoDelete(T entity, string auditnote)
    {
        UpdateUserTracking(UserTrackingAction.Create);

        entity = RunScript(ScriptType.DeleteBefore, new[] { entity }).First();

        try
        {
            BeforeDelete(entity);
            try
            {
                OnDelete(entity);
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", "Error in DoDelete(T entity, string auditnote):\n" + e.FormatException());
            }

            AfterDelete(entity);
            entity = RunScript(ScriptType.DeleteAfter, new[] { entity }).First();
            NotifyListeners(new []{entity});
        }
        catch (Exception e1)
        {
            throw new Exception(e1.Message + "\n\n" + e1.StackTrace + "\n");
        }
    }

    /// <summary>
    /// Unlike the single-entity path, a failure in OnDelete is logged and rethrown, so AfterDelete,
    /// the DeleteAfter script and the listeners are skipped.
    /// </summary>
    private void DoDelete(IList<T> entities, string auditnote)
    {
        UpdateUserTracking(UserTrackingAction.Create);

        entities = RunScript(ScriptType.DeleteBefore, entities).AsIList();

        try
        {
            foreach (var entity in entities)
            {
                BeforeDelete(entity);
            }

            try
            {
                OnDelete(entities);
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", "Error in DoDelete(IEnumerable<T> entities, string auditnote):\n" + e.FormatException());
                throw;
            }

            foreach (var entity in entities)
            {
                AfterDelete(entity);
            }

            // The list is replaced by whatever the DeleteAfter script returns, and those entities'
            // IDs go to the listeners.
            entities = RunScript(ScriptType.DeleteAfter, entities).AsIList();
            NotifyListeners(entities);
        }
        catch (Exception e1)
        {
            throw new Exception(e1.Message + "\n\n" + e1.StackTrace + "\n");
        }
    }

    public void Delete(T entity, string auditnote)
    {
        DoDelete(entity, auditnote);
    }

    public void Delete(Entity entity, string auditnote)
    {
        DoDelete((T)entity, auditnote);
    }
    
    public void Delete(IEnumerable<T> entities, string auditnote)
    {
        DoDelete(entities.AsIList(), auditnote);
    }

    public void Delete(IEnumerable<Entity> entities, string auditnote)
    {
        // The casts run before DoDelete, so an entity of the wrong type throws before tracking,
        // scripts or any deletion.
        var list = new List<T>();
        foreach (var item in entities)
        {
            list.Add((T)item);
        }
        DoDelete(list, auditnote);
    }

    /// <summary>
    /// Runs once per entity after the provider delete and before the DeleteAfter script.
    /// </summary>
    protected virtual void AfterDelete(T entity)
    {
    }
}
