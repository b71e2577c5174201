/*
 * Records that an employee is assigned to a job, with an induction date and an active flag. View,
 * edit and delete rights follow the Job entity's permissions, and user tracking is tied to
 * Employee.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobEmployee : Entity, IPersistent, IRemotable, IManyToMany<Job, Employee>, ILicense<ProjectManagementLicense>
    {
        private JobLink _Job;

        [EntityRelationship(DeleteAction.Cascade)]
        public JobLink Job
        {
            get => GetValue(ref _Job);
            set => SetValue(ref _Job, value);
        }

        /// <summary>
        /// Kept under its old name. The getter reads Job, and the setter stores nothing itself; it
        /// only raises a change notification for JobLink with the current and new value.
        /// </summary>
        [Obsolete("Replaced by Job")]
        [ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            get => Job;
            set => OnPropertyChanged(nameof(JobLink), JobLink, value);
        }

        private EmployeeLink _Employee;

        [EntityRelationship(DeleteAction.Cascade)]
        public EmployeeLink Employee
        {
            get => GetValue(ref _Employee);
            set => SetValue(ref _Employee, value);
        }

        /// <summary>
        /// Follows the same pattern as JobLink, for Employee.
        /// </summary>
        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty("Employee")]
        public EmployeeLink EmployeeLink
        {
            get => Employee;
            set => OnPropertyChanged(nameof(EmployeeLink), EmployeeLink, value);
        }

        private DateTime _Inducted;
        [DateEditor]
        public DateTime Inducted
        {
            get => GetValue(ref _Inducted);
            set => SetValue(ref _Inducted, value);
        }

        /// <summary>
        /// New assignments start active because the field is initialised to true.
        /// </summary>
        private bool _Active = true;
        public bool Active
        {
            get => GetValue(ref _Active);
            set => SetValue(ref _Active, value);
        }
    }
}
