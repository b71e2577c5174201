/*
 * Settings objects for a scheduled event: how often it repeats, the next and last run times, and a
 * per-weekday time window with an on/off switch. By default each of the seven weekdays gets one
 * ScheduledEventDayOfWeek entry, edited as an embedded list that doesn't allow adding rows.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using System.Runtime.Serialization;

namespace PRS.Shared.Events;

public class ScheduledEventDayOfWeek: BaseObject
{
    [EditorSequence(1)]
    [Editable(Editable.ReadOnly)]
    public DayOfWeek DayOfWeek { get; set; }

    [EditorSequence(2)]
    [TimeOfDayEditor]
    public TimeSpan StartTime { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// By default a day's window spans the whole day, from midnight to 23:59:59, and the day is
    /// enabled.
    /// </summary>
    [EditorSequence(3)]
    [TimeOfDayEditor]
    public TimeSpan EndTime { get; set; } = new (23, 59, 59);

    [EditorSequence(4)]
    public bool Enabled { get; set; } = true;

    public ScheduledEventDayOfWeek()
    {

    }

    public ScheduledEventDayOfWeek(System.DayOfWeek dayOfWeek)
    {
        DayOfWeek = dayOfWeek;
    }

    /// <summary>
    /// Registers DayOfWeek, StartTime and EndTime as default columns for this type; Enabled is not
    /// among them.
    /// </summary>
    static ScheduledEventDayOfWeek()
    {
        DefaultColumns.Add<ScheduledEventDayOfWeek>(x => x.DayOfWeek);
        DefaultColumns.Add<ScheduledEventDayOfWeek>(x => x.StartTime);
        DefaultColumns.Add<ScheduledEventDayOfWeek>(x => x.EndTime);
    }
}

public class ScheduledEventProperties : BaseObject
{
    [EditorSequence(1)]
    public int Frequency { get; set; } = 1;
    [EditorSequence(2)]
    public SchedulePeriod Period { get; set; } = SchedulePeriod.Hour;
    [EditorSequence(3)]
    public DateTime NextSchedule { get; set; }

    [EditorSequence(4)]
    [Editable(Editable.ReadOnly)]
    [TimestampEditor]
    public DateTime LastExecution { get; set; }

    /// <summary>
    /// Empties DayOfWeekSettings before deserialisation fills it, so restored entries are not added
    /// after entries already present.
    /// </summary>
    [OnDeserializing]
    private void OnDeserialisingMethod(StreamingContext context)
    {
        DayOfWeekSettings.Clear();
    }

    /// <summary>
    /// Starts with one entry per weekday, Monday through Sunday, and AddRows is off so the editor
    /// can't add more.
    /// </summary>
    [EmbeddedListEditor(typeof(ScheduledEventDayOfWeek), AddRows = false)]
    public List<ScheduledEventDayOfWeek> DayOfWeekSettings { get; set; } = new() {
        new (DayOfWeek.Monday), new(DayOfWeek.Tuesday), new(DayOfWeek.Wednesday), new(DayOfWeek.Thursday), new(DayOfWeek.Friday), new(DayOfWeek.Saturday), new(DayOfWeek.Sunday) };
}
