/*
 * Defines a group of setouts, which holds a name, a job and an optimization document, and the link
 * type other records use to point at a group. The link repeats the group's three fields alongside
 * its ID. Both types start with Name set to an empty string instead of null.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Groups reuse the Setout permissions rather than having their own.
    /// </summary>
    [EntitySecurity(typeof(CanView<Setout>), typeof(CanEdit<Setout>), typeof(CanEdit<Setout>))]
    public class SetoutGroup : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>
    {

        private string _name;
        private JobLink _job;
        private DocumentLink _optimizationDocument;
        /// <summary>
        /// Name starts empty so it is not null on a new group; the job and document stay null until
        /// set.
        /// </summary>
        public SetoutGroup() : base()
        {
            _name = "";
        }

        [TextBoxEditor(Editable = Editable.Enabled)]
        public string Name
        {
            get => GetValue(ref _name);
            set => SetValue(ref _name, value);
        }

        public JobLink Job
        {
            get => GetValue(ref _job);
            set => SetValue(ref _job, value);
        }

        [Caption("Optimization Document")]
        public DocumentLink OptimizationDocument
        {
            get => GetValue(ref _optimizationDocument);
            set => SetValue(ref _optimizationDocument, value);
        }
    }

    public class SetoutGroupLink : EntityLink<SetoutGroup>
    {
        private Guid _id;
        private string _name;
        private JobLink _job;
        private DocumentLink _optimizationDocument;
        public SetoutGroupLink() : base()
        {
            _name = "";
        }

        /// <summary>
        /// The popup editor finds groups by their Name column.
        /// </summary>
        [CodePopupEditor(typeof(SetoutGroup), CodeColumn = "Name")]
        public override Guid ID
        {
            get => GetValue(ref _id);
            set
            {
                if (_id == value)
                    return;
                // Arguments evaluate left to right, so the getter's old ID is captured before
                // SetValue replaces it.
                OnPropertyChanged("ID", ID, SetValue(ref _id, value));
            }
        }

        public string Name
        {
            get => GetValue(ref _name);
            set => SetValue(ref _name, value);
        }

        public DocumentLink OptimizationDocument
        {
            get => GetValue(ref _optimizationDocument);
            set => SetValue(ref _optimizationDocument, value);
        }
        public JobLink Job
        {
            get => GetValue(ref _job);
            set => SetValue(ref _job, value);
        }
    }
}
