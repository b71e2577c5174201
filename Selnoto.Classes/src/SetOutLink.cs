/*
 * Defines the link that other entities hold to point at a Setout, carrying a copy of selected
 * Setout fields, plus the lookup used to pick one. Every property reads and writes its backing
 * field through GetValue and SetValue, and ID, Job and Status return early when the new value
 * equals the stored one. Job and the obsolete JobLink share one stored field, so a change to Job
 * is announced under both names.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SetoutLink : EntityLink<Setout>
    {
        private Guid _id;
        private string _number;
        private string _description;
        private string _reference;
        private string _location;
        private JobLink _job;
        private SetoutGroupLink _group;
        private SetoutStatus _status;


        [SecondaryIndex]
        [LookupEditor(typeof(Setout))]
        public override Guid ID
        {
            get
            {
                return GetValue(ref _id);
            }
            set
            {
                if (_id == value)
                    return;
                // C# evaluates arguments left to right, so the ID getter runs before SetValue and
                // the second argument holds the value from before the change.
                OnPropertyChanged("ID", ID, SetValue(ref _id, value));
            }
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        [RequiredColumn]
        public string Number
        {
            get => GetValue(ref _number);
            set => SetValue(ref _number, value);
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue(ref _description);
            set => SetValue(ref _description, value);
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        [Obsolete("Superceded by ManufacturingPacketLink.Serial")]
        public string Reference
        {
            get => GetValue(ref _reference);
            set => SetValue(ref _reference, value);
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        [Obsolete("Superceded by ManufacturingPacket.Location")]
        public string Location
        {
            get => GetValue(ref _location);
            set => SetValue(ref _location, value);
        }

        [NullEditor]
        [RequiredColumn]
        public JobLink Job
        {
            get => GetValue(ref _job);
            set
            {
                if (_job == value)
                    return;
                // Captured before SetValue so both notifications below report the prior job.
                var before = Job;
                SetValue(ref _job, value);
                OnPropertyChanged(nameof(Job), before, value);
                // Raised a second time under the old name so listeners bound to JobLink also see
                // the change.
                OnPropertyChanged("JobLink", before, value);
            }
        }

        [NullEditor]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty("Job")]
        public JobLink JobLink { get => Job; set => OnPropertyChanged("JobLink", JobLink, value); }

        public SetoutGroupLink Group
        {
            get => GetValue(ref _group);
            set => SetValue(ref _group, value);
        }

        public SetoutStatus Status
        {
            get => GetValue(ref _status);
            set
            {
                if (_status == value)
                    return;
                SetValue(ref _status, value);
            }
        }

    }

    public class SetoutLookups : EntityLookup<Setout>
    {
        /// <summary>
        /// The lookup shows ID, Reference and Description, returns null instead of a filter, and
        /// sorts rows by Reference.
        /// </summary>
        public override Columns<Setout> DefineColumns() => Columns.None<Setout>().Add(x => x.ID, x => x.Reference, x => x.Description);
        public override Filter<Setout> DefineFilter() => null;
        public override SortOrder<Setout> DefineSortOrder() => new SortOrder<Setout>(x => x.Reference);
    }
}
