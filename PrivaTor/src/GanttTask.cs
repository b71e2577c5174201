/*
 * Syncfusion Gantt task and resource types, extended with an ID, manpower and percentage per task
 * and a Guid per resource.
 */
using System;
using Syncfusion.Windows.Controls.Gantt;

namespace PrivaTor
{
    #nullable disable
    public class GanttTask : TaskDetails
    {
        public Guid ID { get; set; }

        public TimeSpan Manpower { get; set; }

        public double Percentage { get; set; }
    }

    public class GanttResource : Resource
    {
        public Guid Guid { get; set; }
    }
}
