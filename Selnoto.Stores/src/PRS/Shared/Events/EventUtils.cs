/*
 * Turns event definitions into JSON and back, finds trigger and action classes by reflection, and
 * keeps a static in-memory cache of the enabled events read from the provider. AddEvent and
 * RemoveEvent send each Event to one of two caches. Entity events are keyed by event type and then
 * entity type, and generic events by event type alone. ID maps record where each event sits.
 * AfterSave and CheckScheduledEvents read these caches and hand matching events to Run, which
 * checks triggers, runs actions, then notifies subscribers. Any of those four entry points loads
 * the cache on first use.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Mail;

namespace PRS.Shared.Events;

public static class EventUtils
{
    /// <summary>
    /// Builds new options on each call. If the shared settings have no resolver, a default one is
    /// made first so that WithAddedModifier has one to extend.
    /// </summary>
    static JsonSerializerOptions SerializationSettings()
    {
        var settings = Serialization.CreateSerializerSettings();
        settings.TypeInfoResolver ??= new DefaultJsonTypeInfoResolver();
        settings.TypeInfoResolver = settings.TypeInfoResolver.WithAddedModifier(Serialization.WritablePropertiesOnly);
        return settings;
        
    }
    public static string Serialize(IEventData data)
    {
        // Passing typeof(IEventData) serializes the value as the interface type, and Deserialize
        // reads it back with the same settings.
        return JsonSerializer.Serialize(data, typeof(IEventData), SerializationSettings());
    }

    public static IEventData? Deserialize(string json)
    {
        return JsonSerializer.Deserialize<IEventData>(json, SerializationSettings());
    }

    /// <summary>
    /// Registries filled once by LoadTypes. They are keyed by event type, and a generic event type
    /// is stored as its open definition.
    /// </summary>
    private static Dictionary<Type, List<Type>>? _eventTriggerTypes = null;
    private static Dictionary<Type, List<Type>>? _eventActionTypes = null;
    private static List<Type>? _standardEventActionTypes = null;

    /// <summary>
    /// Tells the compiler that the three registries are non-null whenever this flag is true.
    /// </summary>
    [MemberNotNullWhen(true, "_eventTriggerTypes", "_eventActionTypes", "_standardEventActionTypes")]
    private static bool _loadedTypes { get; set; } = false;

    [MemberNotNull("_eventTriggerTypes", "_eventActionTypes", "_standardEventActionTypes")]
    private static void LoadTypes()
    {
        // The flag is set before the scan, so every later call returns here and reuses the
        // registries.
        if (_loadedTypes)
            return;
        _loadedTypes = true;
       
        _eventTriggerTypes = new();
        _eventActionTypes = new();
        _standardEventActionTypes = new();
        // The predicate accepts every type. A type goes into at most one registry: triggers are
        // tested first, then standard actions, then plain actions. A type is kept only if it has a
        // public parameterless constructor.
        foreach (var type in CoreUtils.TypeList(t => true))
        {
            var triggerType = type.GetInterfaceDefinition(typeof(IEventTrigger<,>));
            if (triggerType is not null)
            {
                if (type.GetConstructor(Array.Empty<Type>()) is not null)
                {
                    // For example, a trigger for SaveEvent<Job> is filed under SaveEvent<>, so
                    // lookups for every SaveEvent<T> share the same list.
                    var triggerEventType = triggerType.GenericTypeArguments[0];
                    triggerEventType = triggerEventType.IsGenericType ? triggerEventType.GetGenericTypeDefinition() : triggerEventType;
                    _eventTriggerTypes.GetValueOrAdd(triggerEventType).Add(type);
                }
            }
            else if (type.GetInterfaceDefinition(typeof(IStandardEventAction<>)) is not null)
            {
                if (type.GetConstructor(Array.Empty<Type>()) is not null)
                {
                    _standardEventActionTypes.Add(type);
                }
            }
            else
            {
                var actionType = type.GetInterfaceDefinition(typeof(IEventAction<>));
                if (actionType is not null && type.GetConstructor(Array.Empty<Type>()) is not null)
                {
                    Type actionEventType = actionType.GenericTypeArguments[0];
                    actionEventType = actionEventType.IsGenericType ? actionEventType.GetGenericTypeDefinition() : actionEventType;
                    _eventActionTypes.GetValueOrAdd(actionEventType).Add(type);
                }
            }
        }
    }

    public static IEnumerable<Type> GetEventTriggerTypes(Type eventType)
    {
        LoadTypes();
        // Reduces the argument to its open definition so it matches the keys LoadTypes wrote. An
        // event type with nothing registered gives an empty sequence.
        eventType = eventType.IsGenericType ? eventType.GetGenericTypeDefinition() : eventType;
        return _eventTriggerTypes.GetValueOrDefault(eventType) ?? Enumerable.Empty<Type>();
    }

    public static IEnumerable<Type> GetEventActionTypes(Type eventType)
    {
        LoadTypes();
        eventType = eventType.IsGenericType ? eventType.GetGenericTypeDefinition() : eventType;
        return _eventActionTypes.GetValueOrDefault(eventType) ?? Enumerable.Empty<Type>();
    }

    public static IEnumerable<Type> GetStandardEventActionTypes()
    {
        LoadTypes();
        return _standardEventActionTypes;
    }

    /// <summary>
    /// An event with no triggers always passes. Otherwise a single passing trigger is enough.
    /// </summary>
    private static bool Check<T, TDataModel>(EventData<T, TDataModel> ev, TDataModel dataModel)
        where T : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        if (ev.Triggers.Count == 0)
            return true;

        return ev.Triggers.Any(x => x.Check(dataModel));
    }

    /// <summary>
    /// Triggers gate everything. Actions run in list order, and subscribers are notified only after
    /// the loop ends, so an action that throws stops the notifications.
    /// </summary>
    public static void Run<T, TDataModel>(IStore store, Event ev, EventData<T, TDataModel> evData, TDataModel dataModel)
        where T : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        if (!Check(evData, dataModel))
            return;

        foreach (var action in evData.Actions)
            IEvent.RunAction(evData.Event, dataModel, action);

        NotifySubscribers(store, ev, evData, dataModel);
    }

    /// <summary>
    /// Notification subscribers are collected and saved in one batch at the end, and Save is called
    /// even when the batch is empty. Email subscribers are mailed one at a time, with a Connect
    /// call for each. If the mailer is null or Connect fails, that email is dropped. Any other
    /// subscriber type is ignored.
    /// </summary>
    public static void SendNotifications(IStore store, IEnumerable<(EventSubscriberType type, Notification notification)> notifications)
    {
        var storeNotifications = new List<Notification>();
        foreach (var (subType, notification) in notifications)
        {
            if (subType == EventSubscriberType.Notification)
            {
                storeNotifications.Add(notification);
            }
            else if (subType == EventSubscriberType.Email)
            {
                var mailer = DbFactory.Mailer;
                if (mailer is not null && mailer.Connect())
                {
                    var message = mailer.CreateMessage();
                    message.To = notification.Employee.Email.AsList();
                    message.Subject = notification.Title;
                    message.Body = notification.Description;
                    mailer.SendMessage(message);
                }
            }
        }
        store.Provider.Save(storeNotifications);
    }

    private static void NotifySubscribers<T, TDataModel>(IStore store, Event ev, EventData<T, TDataModel> evData, TDataModel dataModel) 
        where T : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        if (!ev.NotificationsEnabled)
            return;
        
        string? description;
        // A non-blank NotificationExpression is evaluated against the data model, and its string
        // replaces each generated description. If evaluation fails, the error is logged and no
        // subscriber is notified.
        if (!ev.NotificationExpression.IsNullOrWhiteSpace())
        {
            if (!new CoreExpression(ev.NotificationExpression!, typeof(string)).TryEvaluate<string>(dataModel).Get(out description, out var exception))
            {
                CoreUtils.LogException(store.UserID, exception, "Error notifying subscribers", store.Logger);
                return;
            }
        }
        else
        {
            description = null;
        }

        // Loads only this event's subscribers, with just the employee ID, the email and the
        // subscriber type.
        var subscribers = store.Provider.Query<EventSubscriber>(
            FilterBuilder.IsEqualTo<EventSubscriber, Guid>(Filter<EventSubscriber>.Where(x => x.Event.ID), ev.ID),
            Columns.None<EventSubscriber>()
                .Add(x => x.Employee.ID)
                .Add(x => x.Employee.Email)
                .Add(x => x.SubscriberType),
            null, null, false, false).ToArray<EventSubscriber>();

        // Select is lazy, so a fresh notification is generated for each subscriber as
        // SendNotifications enumerates them.
        SendNotifications(store, subscribers.Select(x =>
        {
            var notification = evData.GenerateNotification(dataModel);
            notification.Employee.CopyFrom(x.Employee);
            if (description is not null)
                notification.Description = description;
            return (x.SubscriberType, notification);
        }));
    }

    /// <summary>
    /// AfterSave maps to the open type SaveEvent&lt;&gt;. Any other unhandled value throws, and the
    /// exception propagates out of AddEvent and RemoveEvent.
    /// </summary>
    public static Type GetEventType(EventType type)
    {
        switch (type)
        {
            case EventType.AfterSave:
                return typeof(SaveEvent<>);
            case EventType.Scheduled:
                return typeof(ScheduledEvent);
            default:
                throw new Exception($"Invalid event type {type}");
        }
    }

    /// <summary>
    /// Cache of enabled events, each paired with its deserialized data. The two map dictionaries
    /// record the bucket holding each event ID, so removal works without deserializing the data
    /// again.
    /// </summary>
    private static bool _loadedCache = false;
    private static Dictionary<EventType, Dictionary<Type, List<(Event ev, IEventData evData)>>> _entityEvents = new();
    private static Dictionary<Guid, (EventType eventType, Type type)> _entityEventMap = new();
    
    private static Dictionary<EventType, List<(Event ev, IEventData evData)>> _genericEvents = new();
    private static Dictionary<Guid, EventType> _genericEventMap = new();
    
    public static void ReloadCache(IProvider provider)
    {
        // The flag is set first; otherwise each AddEvent call in the loop below would see an
        // unloaded cache and call ReloadCache again.
        _loadedCache = true;
        _entityEvents.Clear();
        _entityEventMap.Clear();
        _genericEvents.Clear();
        _genericEventMap.Clear();
        // Only enabled events are read, with just the columns that the caches, Run and the
        // notifications use.
        var events = provider.Query<Event>(FilterBuilder.IsEqualTo<Event, bool>(Filter<Event>.Where(x => x.Enabled), true),
            Columns.None<Event>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.EventType)
                .Add(x => x.Data)
                .Add(x => x.NotificationExpression)
                .Add(x => x.NotificationsEnabled)
            , null, null, false, false).ToObjects<Event>();
        
        foreach (var ev in events)
            AddEvent(provider, ev);
    }

    private static void AddGenericEvent(Event ev)
    {
        // An event without data is not cached.
        if (ev.Data is null || ev.Data.Length == 0)
            return;

        var evData = Deserialize(ev.Data)!;
        var events = _genericEvents.GetValueOrAdd(ev.EventType);
        // Dropping any entry with the same ID makes a repeated add act as a replace.
        events.RemoveAll(x => x.ev.ID == ev.ID);
        events.Add((ev, evData));
        _genericEventMap[ev.ID] = ev.EventType;
    }

    private static void RemoveGenericEvent(Event ev)
    {
        // A list that ends up empty is removed, so lookups return null and callers exit early. An
        // ID that is not in the map is ignored.
        if (_genericEventMap.Remove(ev.ID, out var eventType) && _genericEvents.TryGetValue(eventType, out var events))
        {
            events.RemoveAll(x => x.ev.ID == ev.ID);
            if (events.Count == 0)
                _genericEvents.Remove(eventType);
        }
    }
    
    private static void AddEntityEvent(Event ev)
    {
        // Check for null-ness to avoid caching invalid events
        if (ev.Data is null || ev.Data.Length == 0)
            return;
        
        var evData = Deserialize(ev.Data)!;
        // The entity type is the first generic argument of the runtime event type, so
        // SaveEvent<Job> is filed under Job. This matches the typeof(T) lookup in AfterSave.
        var entityType = evData.Event!.GetType().GenericTypeArguments[0];
        var events = _entityEvents.GetValueOrAdd(ev.EventType).GetValueOrAdd(entityType);
        events.RemoveAll(x => x.ev.ID == ev.ID);
        events.Add((ev, evData));
        _entityEventMap[ev.ID] = (ev.EventType, entityType);
    }

    private static void RemoveEntityEvent(Event ev)
    {
        // Uses the map to find the bucket, then prunes an empty inner dictionary and then an empty
        // outer one.
        if (_entityEventMap.TryGetValue(ev.ID, out var value))
        {
            if (_entityEvents.TryGetValue(value.eventType, out var typeDict))
            {
                if (typeDict.TryGetValue(value.type, out var events))
                {
                    events.RemoveAll(x => x.ev.ID == ev.ID);

                    if (events.Count == 0)
                        typeDict.Remove(value.type);
                }
                if (typeDict.Count == 0)
                    _entityEvents.Remove(value.eventType);
            }
            _entityEventMap.Remove(ev.ID);
        }
    }

    public static void AddEvent(IProvider provider, Event ev)
    {
        if (!_loadedCache)
            ReloadCache(provider);

        // Only ev.EventType decides which cache is used: the entity cache if the mapped type
        // implements IEntityEvent<>, the generic one otherwise.
        var eventType = GetEventType(ev.EventType);

        if (eventType.HasInterface(typeof(IEntityEvent<>)))
        {
            AddEntityEvent(ev);
        }
        else
        {
            AddGenericEvent(ev);
        }
    }
    
    public static void RemoveEvent(IProvider provider, Event ev)
    {
        if (!_loadedCache)
            ReloadCache(provider);
        var eventType = GetEventType(ev.EventType);
        if (eventType.HasInterface(typeof(IEntityEvent<>)))
        {
            RemoveEntityEvent(ev);
        }
        else
        {
            RemoveGenericEvent(ev);
        }
    }

    public static void AfterSave<T>(IStore store, T entity) where T : Entity, new()
    {
        if (!_loadedCache)
            ReloadCache(store.Provider);
        // Matches the exact type T only. Each event gets its own data model, and Init runs before
        // Run. The cast assumes the stored data was built for SaveEvent<T>.
        var events = _entityEvents.GetValueOrDefault(Selnoto.Classes.EventType.AfterSave)?.GetValueOrDefault(typeof(T));
        if (events is null)
            return;
        foreach (var (ev, data) in events)
        {
            var evData = data as EventData<SaveEvent<T>, SaveEventDataModel<T>>;
            var dataModel = new SaveEventDataModel<T>(entity, store);
            evData!.Event!.Init(store, ev, evData,dataModel);
            Run(store, ev, evData, dataModel);
        }
    }

    /// <summary>
    /// Returns whether the event is due and advances LastExecution or NextSchedule in place, so the
    /// caller can persist the change. Times are local time.
    /// </summary>
    private static bool CheckEventSchedule(ScheduledEvent ev)
    {
        var now = DateTime.Now;
        switch (ev.Properties.Period)
        {
            case SchedulePeriod.Minute:
            case SchedulePeriod.Hour:
            case SchedulePeriod.Day:
                // Minute, Hour and Day periods need an enabled setting for today's weekday. The
                // run window is today's date plus that setting's start and end times.
                var dayOfWeek = ev.Properties.DayOfWeekSettings.FirstOrDefault(x => x.DayOfWeek == now.DayOfWeek);
                if (dayOfWeek is null || !dayOfWeek.Enabled)
                    return false;
                var start = now.Date + dayOfWeek.StartTime;
                var end = now.Date + dayOfWeek.EndTime;
                if (ev.Properties.Period == SchedulePeriod.Day)
                {
                    // Fires at most once per day, on the first check at or after start; the end
                    // time is not checked. For example, with Frequency 2 and a last run on Monday,
                    // Tuesday gives 1 day and does not fire. Wednesday gives 2 days and fires, and
                    // LastExecution becomes Wednesday's start.
                    if (ev.Properties.LastExecution < start && now >= start)
                    {
                        if ((now.Date - ev.Properties.LastExecution.Date).TotalDays >= ev.Properties.Frequency)
                        {
                            ev.Properties.LastExecution = start;
                            return true;
                        }
                    }

                    return false;
                }
                if (ev.Properties.Period == SchedulePeriod.Hour)
                {
                    if (start <= now && now <= end)
                    {
                        // Compares the current slot number with the slot of the last run. For
                        // example, with start 08:00, Frequency 2 and now 11:30, floor is 1. A last
                        // run at 08:00 today gives floor2 0, so the event fires and LastExecution
                        // becomes 10:00. A last run on an earlier day gives a negative floor2, so
                        // the first slot of the day fires.
                        var floor = Math.Floor((now - start).TotalHours / ev.Properties.Frequency);
                        var floor2 = Math.Floor((ev.Properties.LastExecution - start).TotalHours / ev.Properties.Frequency);
                        if (floor > floor2)
                        {
                            ev.Properties.LastExecution = start.AddHours(floor * ev.Properties.Frequency);
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                if (ev.Properties.Period == SchedulePeriod.Minute)
                {
                    if (start <= now && now <= end)
                    {
                        // Same slot comparison as the hourly case, counted in minutes.
                        var floor = Math.Floor((now - start).TotalMinutes / ev.Properties.Frequency);
                        var floor2 = Math.Floor((ev.Properties.LastExecution - start).TotalMinutes / ev.Properties.Frequency);
                        if (floor > floor2)
                        {
                            ev.Properties.LastExecution = start.AddMinutes(floor * ev.Properties.Frequency);
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                throw new Exception("Invalid state");
            case SchedulePeriod.Week:
                // Week, Month and Year ignore the weekday settings and compare only against
                // NextSchedule.
                if (now >= ev.Properties.NextSchedule)
                {
                    // Missed periods are skipped, not caught up: the event fires once and
                    // NextSchedule moves past now. A Frequency of 0 or less advances by one
                    // period, here and for months and years.
                    while (now >= ev.Properties.NextSchedule)
                        ev.Properties.NextSchedule += TimeSpan.FromDays(7 * Math.Max(1, ev.Properties.Frequency));
                    return true;
                }

                return false;
            case SchedulePeriod.Month:
                if (now >= ev.Properties.NextSchedule)
                {
                    while (now >= ev.Properties.NextSchedule)
                        ev.Properties.NextSchedule = ev.Properties.NextSchedule.AddMonths(Math.Max(1, ev.Properties.Frequency));
                    return true;
                }

                return false;
            case SchedulePeriod.Year:
                if (now >= ev.Properties.NextSchedule)
                {
                    while (now >= ev.Properties.NextSchedule)
                        ev.Properties.NextSchedule = ev.Properties.NextSchedule.AddYears(Math.Max(1, ev.Properties.Frequency));
                    return true;
                }
                return false;
            default:
                throw new Exception("Invalid state");
        }
    }

    public static void CheckScheduledEvents()
    {
        // Opens a service store with an empty user ID and runs only the generic Scheduled events.
        var store = DbFactory.FindStore<Event>(Guid.Empty, "", Platform.Service, CoreUtils.GetVersion(), Logger.New());
        if (!_loadedCache)
            ReloadCache(store.Provider);
        var events = _genericEvents.GetValueOrDefault(Selnoto.Classes.EventType.Scheduled);
        if (events is null)
            return;
        foreach (var (ev, evData) in events)
        {
            var data = evData as EventData<ScheduledEvent, ScheduledEventDataModel>;
            // The schedule has already advanced when Run is called, so a trigger that rejects the
            // event still uses up the slot. The advanced state is serialized back into ev.Data and
            // saved, which keeps it across cache reloads.
            if (CheckEventSchedule(data!.Event!))
            {
                var dataModel = new ScheduledEventDataModel(ev);
                Run(store, ev, data, dataModel);
                ev.Data = Serialize(data);
                store.Provider.Save(ev);
            }
        }
    }
}
