/*
 * Adds employee lifecycle side effects to the schedulable store. On the first save it copies every
 * standard leave into approved leave requests for the new employee, and whenever the finish date
 * is set or cleared it disables or re-enables the employee's linked user.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class EmployeeStore : SchedulableStore<Employee>
    {
        
        protected override void BeforeSave(Employee entity)
        {
            base.BeforeSave(entity);
        }
        
        /// <summary>
        /// Each standard leave becomes an approved request for this employee, and all are saved in
        /// one batch.
        /// </summary>
        private void LoadStandardLeaves(Employee entity)
        {
            var leaveRequests = new List<LeaveRequest>();
            foreach (var standardLeave in Provider.Load<StandardLeave>(null))
            {
                var leaveRequest = new LeaveRequest().LoadFrom(standardLeave);
                leaveRequest.Employee.ID = entity.ID;
                leaveRequest.Status = LeaveRequestStatus.Approved;
                leaveRequests.Add(leaveRequest);
            }
            FindSubStore<LeaveRequest>().Save(leaveRequests, "Auto Generated on Employee Creation");
        }

        protected override void AfterSave(Employee entity)
        {
            base.AfterSave(entity);

            // An original ID of Guid.Empty means this save created the employee.
            if (entity.HasOriginalValue(x => x.ID))
            {
                var oldID = entity.GetOriginalValue(x => x.ID);
                if (oldID == Guid.Empty)
                {
                    LoadStandardLeaves(entity);
                }
            }
            
            // Without an original value the current finish date is used, so no change is detected.
            var origFinishDate = entity.HasOriginalValue(x => x.FinishDate) ? entity.GetOriginalValue(x => x.FinishDate) : entity.FinishDate;
            if (entity.User.IsValid() && (CoreUtils.IsEmpty(origFinishDate) != CoreUtils.IsEmpty(entity.FinishDate)))
            {
                // Employee has been finished. Disable user
                var user = Provider.Load<User>(Filter<ObmeLor.Core.User>.Where(x => x.ID).IsEqualTo(entity.User.ID)).FirstOrDefault();
                // Saves only when the user's Disabled flag disagrees with the finish date: a set
                // finish date needs Disabled true, a cleared one needs false.
                if(user != null && user.Disabled==CoreUtils.IsEmpty(entity.FinishDate))
                {
                    user.Disabled = !CoreUtils.IsEmpty(entity.FinishDate);
                    Provider.Save(user);
                }
            }
        }
    }
}
