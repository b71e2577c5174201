/*
 * Event argument types for staged timesheet processing. Each stage's args carry the data model,
 * employee and date from BaseArgs, plus that stage's payload: raw timesheets and assignments,
 * activity blocks, generic time blocks, or a single item with its job. All of them derive from
 * CancelEventArgs, so a handler receives a settable Cancel flag along with the data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Shared.TimeSheetTimberline
{
    /// <summary>
    /// The common payload of every stage: the model, employee and day being processed, plus the
    /// Cancel flag inherited from CancelEventArgs.
    /// </summary>
    public class BaseArgs : CancelEventArgs
    {
        public BaseArgs(IDataModel<TimeSheet> model, Guid employee, DateTime date)
        {
            Model = model;
            Employee = employee;
            Date = date;
        }

        public IDataModel<TimeSheet> Model { get; set; }
        public Guid Employee { get; set; }
        public DateTime Date { get; set; }
    }

    public class ProcessRawDataArgs : BaseArgs
    {
        /// <summary>
        /// The constructor keeps the caller's list objects rather than copying them, so a handler
        /// that edits their contents changes the very lists the caller holds.
        /// </summary>
        public ProcessRawDataArgs(IDataModel<TimeSheet> model, Guid employee, DateTime date, List<TimeSheet> timeSheets, List<Assignment> assignments) :
            base(model, employee, date)
        {
            this.TimeSheets = timeSheets;
            this.Assignments = assignments;
        }

        public List<TimeSheet> TimeSheets { get; set; }
        public List<Assignment> Assignments { get; set; }
    }

    public class ProcessActivityBlocksArgs : BaseArgs
    {
        public ProcessActivityBlocksArgs(IDataModel<TimeSheet> model, Guid employee, DateTime date, List<ActivityBlock> activityBlocks) :
            base(model, employee, date)
        {
            this.ActivityBlocks = activityBlocks;
        }

        public List<ActivityBlock> ActivityBlocks { get; set; }
    }

    public class ProcessTimeBlocksArgs : BaseArgs
    {
        public ProcessTimeBlocksArgs(IDataModel<TimeSheet> model, Guid employee, DateTime date, List<IBlock> blocks) :
            base(model, employee, date)
        {
            this.Blocks = blocks;
        }

        public List<IBlock> Blocks { get; set; }
    }

    public class ProcessItemArgs : BaseArgs
    {
        /// <summary>
        /// One item at a time together with its job; both properties are settable, so a handler can
        /// replace either one.
        /// </summary>
        public ProcessItemArgs(IDataModel<TimeSheet> model, Guid employee, DateTime date, IJob job, TimesheetTimberlineItem item) :
            base(model, employee, date)
        {
            this.Item = item;
            this.Job = job;
        }

        public TimesheetTimberlineItem Item { get; set; }

        public IJob Job { get; set; }
    }
}
