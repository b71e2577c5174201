/*
 * Grid of employee notes for one employee on one day, chosen through EmployeeID and Date. Creating
 * a note is blocked until an employee is set. New notes take that employee and Date, or the
 * current moment when Date is today.
 */
using System;
using System.Threading;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.Timesheets
{
    internal class TimesheetNotesGrid : DynamicDataGrid<EmployeeNote>, ISpecificGrid
    {
        public Guid EmployeeID { get; set; }
        public DateTime Date { get; set; }
        
        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && EmployeeID != Guid.Empty;
        }

        public override EmployeeNote CreateItem()
        {
            var item = base.CreateItem();
            item.Employee.ID = EmployeeID;
            
            if(Date.Date == DateTime.Today)
                item.Date = DateTime.Now;
            else
                item.Date = Date;
            
            return item;
        }

        protected override void Reload(Filters<EmployeeNote> criteria, Columns<EmployeeNote> columns, ref SortOrder<EmployeeNote> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {

            // An empty EmployeeID adds the None filter, so nothing loads. Otherwise the date
            // filter keeps notes from Date inclusive to the next day exclusive. A Date of 00:00 on
            // the 5th covers the whole 5th, while a Date with a time part would shift the window.
            if(EmployeeID == Guid.Empty)
                criteria.Add(new Filter<EmployeeNote>().None());
            else
            {
                criteria.Add(Filter<EmployeeNote>.Where(x=> x.Employee.ID).IsEqualTo(EmployeeID));
                criteria.Add(Filter<EmployeeNote>.Where(x=> x.Date).IsGreaterThanOrEqualTo(Date).And(x=>x.Date).IsLessThan(Date.AddDays(1)));
            }
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
