/*
 * Digital form instances attached to time sheets, plus lookups that limit which digital forms can
 * be picked. Form instances get a "TF" auto-number prefix and reuse the time sheet permissions.
 * One lookup filters forms by the employees of the given time sheets. The other filters for active
 * forms that apply to time sheets.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting needs time sheet edit rights; there is no separate delete permission.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<TimeSheet>), CanEdit = typeof(CanEdit<TimeSheet>), CanDelete = typeof(CanEdit<TimeSheet>))]
    public class TimeSheetForm: FixedEntityForm<TimeSheet, TimeSheetLink, TimeSheetForm>
    {
        public override string AutoIncrementPrefix() => "TF";
    }

    public class TimeSheetFormLookups : DigitalFormInstanceLookups<TimeSheet, TimeSheetLink, TimeSheetForm>
    {
        
    }
    
    public class DigitalFormTimeSheetLookup: LookupDefinitionGenerator<DigitalForm, TimeSheet>
    {
        public override Filter<DigitalForm>? DefineFilter(TimeSheet[] items)
        {
            // Starts from the factory's form filter, or from every form when that returns null.
            // Each time sheet then adds, through And, a clause keeping only forms linked to that
            // sheet's employee through EmployeeDigitalForm. With sheets for two employees, a form
            // must be linked to both.
            var baseFilter = LookupFactory.DefineLookupFilter<TimeSheetForm, DigitalForm, DigitalFormLink>(x => x.Form, []) ?? new Filter<DigitalForm>().All();
            foreach (var timeSheet in items)
            {
                baseFilter.And(x => x.ID).InQuery(
                    FilterBuilder.IsEqualTo<EmployeeDigitalForm, Guid>(Filter<EmployeeDigitalForm>.Where(x => x.Employee.ID),
                        timeSheet.Employee.ID),
                    x => x.Form.ID);
            }

            return baseFilter;
        }

        public override Columns<TimeSheet> DefineFilterColumns()
        {
            // Only each sheet's employee ID is needed to build the filter above.
            return Columns.None<TimeSheet>().Add(x => x.Employee.ID);
        }
    }
    
    public class DigitalFormTimeSheetFormLookup : LookupDefinitionGenerator<DigitalForm, TimeSheetForm>
    {
        public override Filter<DigitalForm>? DefineFilter(TimeSheetForm[] items)
        {
            // The choice does not depend on the given items; any form instance sees the same
            // active "TimeSheet" forms.
            return FilterBuilder.IsEqualTo<DigitalForm, string>(
                FilterBuilder.IsEqualTo<DigitalForm, bool>(Filter<DigitalForm>.Where(x => x.Active), true)
                    .And(x => x.AppliesTo), "TimeSheet");
        }

        public override Columns<TimeSheetForm> DefineFilterColumns()
        {
            return Columns.None<TimeSheetForm>();
        }
    }
}
