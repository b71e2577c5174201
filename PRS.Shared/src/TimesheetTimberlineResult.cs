/*
 * Collects timesheet rows for a Timberline CSV export, with each row's columns ordered by its
 * Index attributes, and can sort the rows before output.
 */
using System;
using System.Collections.Generic;

using CsvHelper.Configuration.Attributes;

using ObmeLor.Core;
using ObmeLor.Poster.Timberline;

using Selnoto.Classes;

namespace PRS.Shared;

public class TimeSheetTimberlineResult : PostResult<TimeSheet>
{
    private List<TimesheetTimberlineItem> items = new();

    public IEnumerable<TimesheetTimberlineItem> Items => items;

    public void AddItem(TimesheetTimberlineItem item)
    {
        items.Add(item);
    }

    /// <summary>
    /// Sorts in place by the Employee string, then by InDate within the same employee.
    /// string.CompareTo is culture-sensitive, so the employee order follows the current culture.
    /// </summary>
    public void Sort()
    {
        items.Sort((a, b) =>
        {
            var emp = a.Employee.CompareTo(b.Employee);
            if (emp != 0)
                return emp;
            return a.InDate.CompareTo(b.InDate);
        });
    }
}

public class TimesheetTimberlineItem
{
    [Index(0)]
    public string Employee { get; set; } = "";

    [Index(1), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public DateOnly InDate { get; set; }

    [Index(2)]
    public string Job { get; set; } = "";

    [Index(3)]
    public string Extra { get; set; } = "";

    [Index(4)]
    public string Task { get; set; } = "";

    [Index(5)]
    public double Hours { get; set; }

    [Index(6)]
    public string PayID { get; set; } = "";
}
