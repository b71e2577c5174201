/*
 * After an employee is assigned to a job, pairs each of the job's qualification requirements with
 * the employee's matching held qualifications. For every requirement on the job it finds the
 * employee's qualifications of the same type and saves a JobEmployeeQualification link for each
 * pair not already present. It is the job-side counterpart of the check run when an employee
 * qualification is saved.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class JobEmployeeStore : BaseStore<JobEmployee>
    {
        protected override void AfterSave(JobEmployee entity)
        {
            base.AfterSave(entity);
            
            var EmployeeID = entity.Employee.ID;
            foreach (var jobQualRow in Provider
                .Query<JobQualification>(Filter<JobQualification>.Where(x => x.Job.ID).IsEqualTo(entity.Job.ID), 
                    null, null, null, false, false).Rows)
            {
                // The requirement's own ID becomes the Required link, while its qualification ID
                // drives the employee lookup below.
                var jobQualID = jobQualRow.Get<JobQualification, Guid>(col => col.ID);
                var jobQualQualID = jobQualRow.Get<JobQualification, Guid>(col => col.Qualification.ID);
                
                foreach (var employeeQualID in Provider
                    .Query<EmployeeQualification>(
                        Filter<EmployeeQualification>
                            .Where(x => x.Qualification.ID).IsEqualTo(jobQualQualID)
                            .And(x => x.Employee.ID).IsEqualTo(EmployeeID), 
                        null, null, null, false, false).Rows.Select(
                        r => r.Get<EmployeeQualification, Guid>(c => c.ID)))
                {
                    
                    // Skipping existing pairs keeps re-saving an assignment from duplicating
                    // links.
                    if (!Provider
                        .Query<JobEmployeeQualification>(
                            Filter<JobEmployeeQualification>
                                .Where(x => x.Available.ID).IsEqualTo(employeeQualID)
                                .And(x => x.Required.ID).IsEqualTo(jobQualID), 
                            null, null, null, false, false).Rows.Any())
                    {
                        var jobEmployeeQual = new JobEmployeeQualification();
                        jobEmployeeQual.Required.ID = jobQualID;
                        jobEmployeeQual.Available.ID = employeeQualID;
                        Provider.Save(jobEmployeeQual);
                    }
                }
            }
        }
    }
}
