/*
 * Edits the ScheduleOffset list held in the Schedule property passed to the constructor, allowing
 * add, edit and delete only for users with edit rights on Schedule.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PRS.Shared
{
    public class ScheduleOffsetListGrid : DynamicEnclosedListGrid<Schedule, ScheduleOffset>
    {
        public ScheduleOffsetListGrid(System.Reflection.PropertyInfo prop) : base(prop)
        {
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            if (Security.CanEdit<Schedule>())
            {
                options.AddRows = true;
                options.EditRows = true;
                options.DeleteRows = true;
            }
        }
    }
}
