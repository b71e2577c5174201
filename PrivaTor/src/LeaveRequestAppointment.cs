/*
 * Shows a leave request as a locked, read-only block on the calendar. Its date and times come from
 * the roster block given at construction, not from the leave request itself.
 */
using Selnoto.Classes;

using PRS.Shared;

using System;

namespace PrivaTor
{
    public class LeaveRequestAppointment : CalendarAppointment<LeaveRequest>
    {
        public RosterBlock Block { get; }

        public override TimeSpan StartTime
        {
            get => Block.Start;
            // Empty setters discard calendar edits, matching CanAdjust being false.
            set { }
        }
        public override TimeSpan EndTime
        {
            get => Block.Finish;
            set { }
        }
        public override DateTime Date
        {
            get => Block.Date; set { }
        }

        public override bool CanAdjust => false;

        public LeaveRequestAppointment(LeaveRequest model, Employee employee, RosterBlock block) : base(model, employee, x => x.LeaveType.Color)
        {

            Block = block;
            // Text and colour both come from the leave type; the request's own notes become the
            // notes.
            Subject = Model.LeaveType.Description;
            Notes = Model.Notes;
            Image = Lucide.lock_;
        }

    }
}
