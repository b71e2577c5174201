/*
 * Holds one employee entry for the planner's employee list: an ID, a hidden name editor and an
 * hours-and-minutes duration.
 */
using System;

using ObmeLor.Core;

namespace PrivaTor
{
    public class JobPlannerEmployee : BaseObject
    {
        public Guid ID { get; set; }

        [TextBoxEditor(Visible = Visible.False)]
        [EditorSequence(1)]
        public String Name { get; set; }

        [DurationEditor(Visible = Visible.False, Format = "hh:mm", Width = 50)]
        [EditorSequence(2)]
        public TimeSpan Time { get; set; }

    }
}
