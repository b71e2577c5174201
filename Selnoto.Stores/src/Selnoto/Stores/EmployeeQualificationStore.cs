/*
 * After an employee qualification is saved, links it to the matching qualification requirements of
 * every job the employee is assigned to. It walks the employee's job assignments, then each job's
 * requirements for the same qualification, and saves a JobEmployeeQualification pairing
 * requirement and held qualification unless that pair already exists.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class EmployeeQualificationStore : BaseStore<EmployeeQualification>
    {
        protected override void AfterSave(EmployeeQualification entity)
        {
            base.AfterSave(entity);
            
            // Only job IDs are read from the query rows, so full JobEmployee records are never
            // loaded.
            foreach (var job in Provider.Query<JobEmployee>(Filter<JobEmployee>.Where(x => x.Employee.ID).IsEqualTo(entity.Employee.ID), null, null,
                null, false, false).Rows.Select(row => row.Get<JobEmployee, Guid>(col => col.Job.ID)))
            {
                foreach (var qual in Provider
                    .Query<JobQualification>(Filter<JobQualification>
                            .Where(x => x.Job.ID).IsEqualTo(job)
                            .And(x => x.Qualification.ID).IsEqualTo(entity.Qualification.ID), null, null, null, false, false).Rows.Select(row =>
                        row.Get<JobQualification, Guid>(col => col.ID)))
                {
                    // This existence check keeps repeated saves from creating duplicate pairings.
                    if (!Provider.Query<JobEmployeeQualification>(Filter<JobEmployeeQualification>
                            .Where(x => x.Required.ID).IsEqualTo(qual)
                            .And(x => x.Available.ID).IsEqualTo(entity.ID), null, null, null, false, false).Rows.Any())
                    {
                        var jobEmployeeQual = new JobEmployeeQualification();
                        jobEmployeeQual.Required.ID = qual;
                        jobEmployeeQual.Available.ID = entity.ID;
                        Provider.Save(jobEmployeeQual);
                    }
                }
            }
        }
    }
}
