/*
 * Shows standard leave as a locked, read-only calendar block. The date and times come from the
 * supplied roster block, and the text and colour come from the leave type.
 */
using Selnoto.Classes;

using PRS.Shared;

using System;

namespace PrivaTor
{
    public class StandardLeaveAppointment : CalendarAppointment<StandardLeave>
    {
        public RosterBlock Block { get; }
        public override TimeSpan StartTime
        {
            get => Block.Start;
            // Edits are ignored; with CanAdjust false the block is not meant to move.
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

        public StandardLeaveAppointment(StandardLeave leave, Employee employee, RosterBlock block) : base(leave, employee, x => x.LeaveType.Color)
        {

            Block = block;
            Subject = Model.LeaveType.Description;
            // Standard leave supplies no notes here, so the notes are set to an empty string.
            Notes = "";
            Image = Lucide.lock_;
        }
    }
}
