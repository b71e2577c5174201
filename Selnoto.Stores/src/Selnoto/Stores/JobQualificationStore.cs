/*
 * After a job qualification is saved, finds each employee assigned to that job, then that
 * employee's qualification rows for the same qualification, and links each row to the saved
 * requirement. Available holds the employee's qualification row ID and Required holds the job
 * qualification ID. Each link is saved on its own.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class JobQualificationStore : BaseStore<JobQualification>
    {
        /// <summary>
        /// Reverse of EmployeeQualificationStore: a new job requirement is linked to each assigned
        /// employee's matching qualifications.
        /// </summary>
        protected override void AfterSave(JobQualification entity)
        {
            base.AfterSave(entity);
            
            // Yields the employee ID of every JobEmployee row for this job; a job with no assigned
            // employees creates no links.
            foreach (var employee in Provider
                .Query<JobEmployee>(Filter<JobEmployee>.Where(x => x.Job.ID).IsEqualTo(entity.Job.ID), null, null, null, false, false).Rows.Select(row =>
                    row.Get<JobEmployee, Guid>(col => col.Employee.ID)))
            {
                // Filters on both employee and qualification, so an employee without the required
                // qualification yields no rows and gets no link.
                foreach (var qual in Provider
                    .Query<EmployeeQualification>(Filter<EmployeeQualification>
                            .Where(x => x.Employee.ID).IsEqualTo(employee)
                            .And(x => x.Qualification.ID).IsEqualTo(entity.Qualification.ID), null, null, null, false, false).Rows.Select(
                        row => row.Get<JobQualification, Guid>(col => col.ID)))
                {
                    // Existing Available/Required pairs are left alone, so repeated saves add
                    // nothing.
                    if (!Provider.Query<JobEmployeeQualification>(Filter<JobEmployeeQualification>
                            .Where(x => x.Available.ID).IsEqualTo(qual)
                            .And(x => x.Required.ID).IsEqualTo(entity.ID), null, null, null, false, false).Rows.Any())
                    {
                        // Created only after the duplicate check above finds no existing pair.
                        var jobEmployeeQual = new JobEmployeeQualification();
                        jobEmployeeQual.Required.ID = entity.ID;
                        jobEmployeeQual.Available.ID = qual;
                        Provider.Save(jobEmployeeQual);
                    }
                }
            }
            
        }
    }
}
