/*
 * Data model over JobEmployee records that also loads qualifications for the linked job and the
 * linked employee.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobEmployeeDataModel : BaseDataModel<JobEmployee>
    {
        public JobEmployeeDataModel(Filter<JobEmployee> filter) : base(filter) 
        {
            // The parent aliases name the tables JobEmployee_Job and JobEmployee_Employee. Each
            // qualification table joins to its parent on Job.ID or Employee.ID.
            AddChildTable<Job, JobQualification>(x => x.ID, x => x.Job.ID, 
                parentalias: "JobEmployee_Job", childalias: "JobEmployee_Job_JobQualification");
            AddChildTable<Employee, EmployeeQualification>(x => x.ID, x => x.Employee.ID,
                parentalias: "JobEmployee_Employee", childalias: "JobEmployee_Employee_EmployeeQualification");
        }
        public override string Name => "Job Employees";
    }
}
