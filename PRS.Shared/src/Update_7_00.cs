/*
 * Migrates data for version 7.0 in two stages. First it fills Assignment booked and actual times
 * from older Start and Finish columns where those times are still zero. It then moves
 * public-holiday leave requests to standard leave and removes the leave-request records left
 * behind. Within the second stage, unprocessed leave-request timesheets are purged first,
 * remaining timesheets are relinked next, and only then are the leave requests and their linked
 * assignments purged.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRS.Shared
{
    public class Update_7_00 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 0);

        public override bool Update()
        {
            
            // Each Map pairs an older column name with a new nested property, and the same Start
            // and Finish columns feed both Booked and Actual. The filter limits the conversion to
            // rows whose new times are still zero.
            Convert(Filter<Assignment>.Where(x => x.Booked.Start).IsEqualTo(TimeSpan.Zero).And(x => x.Booked.Finish).IsEqualTo(TimeSpan.Zero).And(x => x.Actual.Finish).IsEqualTo(TimeSpan.Zero).And(x => x.Actual.Finish).IsEqualTo(TimeSpan.Zero),
                new Map<Assignment>[]
                {
                    new Map<Assignment>("Start", x => x.Booked.Start),
                    new Map<Assignment>("Finish", x => x.Booked.Finish),
                    new Map<Assignment>("Start", x => x.Actual.Start),
                    new Map<Assignment>("Finish", x => x.Actual.Finish)
                });

            // Runs after the Assignment conversion, and the method returns true whatever either
            // step finds.
            Convert_StandardLeaves_and_LeaveRequests();
            
            return true;
        }

        private void Convert_StandardLeaves_and_LeaveRequests()
        {
            // Selects timesheets whose Processed date is still DateTime.MinValue and that are
            // linked to a leave request, loading only their IDs because purging needs nothing
            // else.
            var TimeSheets = DbFactory.NewProvider(Logger.Main).Query<TimeSheet>(FilterBuilder.IsNotEqualTo<TimeSheet, Guid>(FilterBuilder.IsEqualTo<TimeSheet, DateTime>(Filter<TimeSheet>.Where(x => x.Processed), DateTime.MinValue).And(x => x.LeaveRequestLink.ID), Guid.Empty), Columns.None<TimeSheet>().Add(x => x.ID), null)
                .Rows
                .Select(x => x.ToObject<TimeSheet>())
                .ToArray();

            // Purges in batches of 100, so 250 timesheets give batches of 100, 100 and 50.
            for (int i = 0; i < TimeSheets.Length; i += 100)
            {
                var arr = TimeSheets.Skip(i).Take(100).ToArray();
                DbFactory.NewProvider(Logger.Main).Purge(arr);
            }
            
            var LeaveRequests = DbFactory
                .NewProvider(Logger.Main)
                .Query<LeaveRequest>(
                    FilterBuilder.IsNotEqualTo<LeaveRequest, Guid>(Filter<LeaveRequest>.Where(x => x.PublicHoliday.ID),Guid.Empty),
                    Columns.None<LeaveRequest>().Add(x => x.ID).Add(x => x.PublicHoliday.ID),
                    null)
                .Rows
                .Select(x => x.ToObject<LeaveRequest>())
                .ToArray();

            // Only leave requests with a public holiday were loaded, and each one costs a separate
            // timesheet query.
            foreach (var leaveRequest in LeaveRequests)
            {
                var timeSheets = DbFactory
                    .NewProvider(Logger.Main)
                    .Query<TimeSheet>(
                        FilterBuilder.IsEqualTo<TimeSheet, Guid>(Filter<TimeSheet>.Where(x => x.LeaveRequestLink.ID), leaveRequest.ID),
                        Columns.None<TimeSheet>().Add(x => x.ID).Add(x => x.LeaveRequestLink.ID)
                    )
                    .Rows.Select(x => x.ToObject<TimeSheet>())
                    .ToArray();
                foreach (var timeSheet in timeSheets)
                {
                    // The public holiday ID becomes the standard-leave link, and clearing the
                    // leave-request link keeps the timesheet from pointing at a purged row.
                    timeSheet.StandardLeaveLink.ID = leaveRequest.PublicHoliday.ID;
                    timeSheet.LeaveRequestLink.ID = Guid.Empty;
                }
                
                // Skips the Save call when a leave request has no timesheets.
                if (timeSheets.Any())
                {
                    DbFactory.NewProvider(Logger.Main).Save(timeSheets);
                }
            }
            
            // Runs after relinking so that no saved timesheet still references these leave
            // requests.
            for (int i = 0; i < LeaveRequests.Length; i += 100)
            {
                var arr = LeaveRequests.Skip(i).Take(100).ToArray();
                DbFactory.NewProvider(Logger.Main).Purge(arr);
            }
            
            // Assignments still linked to a leave request are purged rather than relinked.
            var Assignments = DbFactory
                .NewProvider(Logger.Main)
                .Query<Assignment>(
                    FilterBuilder.IsNotEqualTo<Assignment, Guid>(Filter<Assignment>.Where(x => x.LeaveRequestLink.ID), Guid.Empty),
                    Columns.None<Assignment>().Add(x => x.ID))
                .Rows
                .Select(x => x.ToObject<Assignment>())
                .ToArray();
            for (int i = 0; i < Assignments.Length; i += 100)
            {
                var arr = Assignments.Skip(i).Take(100).ToArray();
                DbFactory.NewProvider(Logger.Main).Purge(arr);
            }
        }

    }
}
