using System;
using System.Linq.Expressions;

using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// The employees of the activity set as Left (the mirror of EmployeeActivityGrid).
    /// </summary>
    public class ActivityEmployeeGrid : DynamicCrossJoinGrid<EmployeeActivity, Activity>
    {
        public override Expression<Func<EmployeeActivity, Guid>> LeftMapping => x => x.Activity.ID;
        public override Expression<Func<Activity, Guid>> LeftProperty => x => x.ID;
    }
}
