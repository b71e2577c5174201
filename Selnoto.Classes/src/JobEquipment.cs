/*
 * Records that a piece of equipment is allocated to a job, with a certification date and an
 * on-site flag. Rights follow the Job entity's permissions, while licensing comes from the
 * equipment license. The static constructor registers the default grid columns, and EditorSequence
 * orders the fields as Job, Equipment, Certified, OnSite.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Equipment))]
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobEquipment : Entity, IPersistent, IRemotable, IManyToMany<Job, Equipment>, ILicense<EquipmentLicense>
    {
        /// <summary>
        /// As a static constructor, this runs once before the type is first used, so the default
        /// columns are registered a single time. Certified is given no caption, so its property
        /// name is the only label passed.
        /// </summary>
        static JobEquipment()
        {
            DefaultColumns.Add<JobEquipment>(_ => _.Job.JobNumber, caption: "Job #");
            DefaultColumns.Add<JobEquipment>(_ => _.Job.Name, caption: "Job Name");
            DefaultColumns.Add<JobEquipment>(_ => _.Equipment.Code, caption: "Code");
            DefaultColumns.Add<JobEquipment>(_ => _.Equipment.Description, caption: "Description");
            DefaultColumns.Add<JobEquipment>(_ => _.Certified);
            DefaultColumns.Add<JobEquipment>(_ => _.OnSite, caption: "On Site?");
        }

        private JobLink _Job;

        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobLink Job
        {
            get => GetValue(ref _Job);
            set => SetValue(ref _Job, value);
        }

        /// <summary>
        /// Old name for Job: the getter reads Job, and the setter only raises a change notification
        /// under JobLink without storing the value here.
        /// </summary>
        [Obsolete("Replaced by Job")]
        [ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            get => Job;
            set => OnPropertyChanged(nameof(JobLink), JobLink, value);
        }

        private EquipmentLink _Equipment;

        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.Cascade)]
        public EquipmentLink Equipment
        {
            get => GetValue(ref _Equipment);
            set => SetValue(ref _Equipment, value);
        }

        [Obsolete("Replaced by Equipment")]
        [ObsoleteProperty("Equipment")]
        public EquipmentLink EquipmentLink
        {
            get => Equipment;
            set => OnPropertyChanged(nameof(EquipmentLink), EquipmentLink, value);
        }


        private DateTime _Certified;
        [EditorSequence(3)]
        [DateEditor]
        public DateTime Certified
        {
            get => GetValue(ref _Certified);
            set => SetValue(ref _Certified, value);
        }

        private bool _OnSite;
        [EditorSequence(4)]
        public bool OnSite
        {
            get => GetValue(ref _OnSite);
            set => SetValue(ref _OnSite, value);
        }
    }
}
