/*
 * Data model over LeaveRequest records, named "Leave Requests", adding no tables of its own.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LeaveRequestDataModel : BaseDataModel<LeaveRequest>
    {
        public LeaveRequestDataModel(Filter<LeaveRequest> filter) : base(filter) { }

        public override string Name => "Leave Requests";
    }
}
