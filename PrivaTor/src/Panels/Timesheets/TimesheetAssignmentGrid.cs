/*
 * Grid of assignments for one employee on one day, chosen through EmployeeID and Date before
 * loading. New assignments are filled in with that employee and date, and the current time is used
 * when Date is today.
 */
using System;
using System.Threading;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.Timesheets
{
    internal class TimesheetAssignmentGrid : DynamicDataGrid<Assignment>, ISpecificGrid
    {
        public Guid EmployeeID { get; set; }
        public DateTime Date { get; set; }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && EmployeeID != Guid.Empty;
        }

        public override Assignment CreateItem()
        {
            var item = base.CreateItem();
            item.Employee.ID = EmployeeID;
            
            if(Date.Date == DateTime.Today)
                item.Date = DateTime.Now;
            else
                item.Date = Date;
            
            return item;
        }

        protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, ref SortOrder<Assignment> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {

            // With no employee set, the None filter loads no rows. Otherwise rows must fall in the
            // range from Date up to but not including Date plus one day. For example, midnight on
            // the 5th matches everything on the 5th, so Date needs to be a midnight value to cover
            // the whole day.
            if(EmployeeID == Guid.Empty)
                criteria.Add(new Filter<Assignment>().None());
            else
            {
                criteria.Add(Filter<Assignment>.Where(x=> x.Employee.ID).IsEqualTo(EmployeeID));
                criteria.Add(Filter<Assignment>.Where(x=> x.Date).IsGreaterThanOrEqualTo(Date).And(x=>x.Date).IsLessThan(Date.AddDays(1)));
            }
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
