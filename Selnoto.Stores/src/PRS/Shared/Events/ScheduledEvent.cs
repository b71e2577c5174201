/*
 * Defines the event type for scheduled runs. It supplies a data-model definition with no variables
 * and builds a notification naming the event's code and description. It also holds a properties
 * object that callers read and replace through GetProperties and SetProperties.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Shared.Events;

public class ScheduledEvent: IEvent<ScheduledEventDataModel>, IPropertiesEvent<ScheduledEventProperties>
{
    public IEventDataModelDefinition DataModelDefinition()
    {
        return new ScheduledEventDataModelDefinition();
    }

    /// <summary>
    /// Title and description are the same text, and both dereference model.Event, so a null Event
    /// throws here.
    /// </summary>
    public Notification GenerateNotification(ScheduledEventDataModel model)
    {
        return new Notification()
        {
            Title =
                $"Scheduled event {model.Event.Code}: {model.Event.Description} has run.",
            Description =
                $"Scheduled event {model.Event.Code}: {model.Event.Description} has run."
        };
    }

    public ScheduledEventProperties GetProperties()
    {
        return Properties;
    }

    public void SetProperties(ScheduledEventProperties properties)
    {
        Properties = properties;
    }

    public ScheduledEventProperties Properties { get; set; } = new();
}

/// <summary>
/// Exposes no variables: every name lookup returns null and the list is always empty.
/// </summary>
public class ScheduledEventDataModelDefinition : IEventDataModelDefinition
{
    public IEventVariable? GetVariable(string name)
    {
        return null;
    }

    public IEnumerable<IEventVariable> GetVariables()
    {
        return Array.Empty<IEventVariable>();
    }
}
