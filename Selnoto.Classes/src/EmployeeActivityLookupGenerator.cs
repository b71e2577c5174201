/*
 * Lists every activity of the first supplied employee, leave and non-leave alike, since
 * CreateFilter is not narrowed; with no employees the filter compares against CoreUtils.FullGuid.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    internal class EmployeeActivityLookupGenerator : BaseActivityLookupGenerator<Employee>
    {
        public EmployeeActivityLookupGenerator(Employee[] items) : base(items)
        {
        }

        protected override Guid EmployeeID()
        {
            if (Items == null || !Items.Any())
            {
                return CoreUtils.FullGuid;
            }

            return Items.FirstOrDefault()!.ID;
        }
    }
}
