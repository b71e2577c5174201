/*
 * Limits the digital forms offered for a leave request form to those marked active whose AppliesTo
 * value is "LeaveRequest"; the filter reads no columns from the leave request forms.
 */
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

using Selnoto.Classes;

namespace Selnoto.Classes
{
    public class DigitalFormLeaveRequestFormLookup : LookupDefinitionGenerator<DigitalForm, LeaveRequestForm>
    {
        public override Filter<DigitalForm> DefineFilter(LeaveRequestForm[] items)
        {
            return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true)
                    .And(x => x.AppliesTo).IsEqualTo("LeaveRequest");
        }

        public override Columns<LeaveRequestForm> DefineFilterColumns()
        {
            return Columns.None<LeaveRequestForm>();
        }
    }
}
