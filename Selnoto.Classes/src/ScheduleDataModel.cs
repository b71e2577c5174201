/*
 * A data model with no filter or child tables, named Schedule.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ScheduleDataModel : DataModel
    {
        public override string Name => "Schedule";

        public ScheduleDataModel()
        {
        }
    }
}
