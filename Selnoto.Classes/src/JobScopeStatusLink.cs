/*
 * A reference to a JobScopeStatus record that carries the linked record's Description, Approved
 * and Rejected values next to its ID and exposes them through IJobScopeStatus. ID is picked with a
 * lookup editor. Description is hidden from the editor. Approved and Rejected can optionally be
 * shown but cannot be edited, so in the editor they only reflect the linked status.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobScopeStatusLink : EntityLink<JobScopeStatus>, IJobScopeStatus
    {
        private Guid _ID;
        [LookupEditor(typeof(JobScopeStatus))]
        public override Guid ID
        {
            get { return GetValue<Guid>(typeof(Guid), ref _ID, "ID"); }
            // Every setter here follows the same pattern: it returns at once when the value is
            // unchanged, so no change notification fires. Otherwise it reads the current value
            // through the getter, stores the new value with SetValue, and reads it back, so
            // OnPropertyChanged receives the before and after values as the getter reports them.
            set { if (_ID == value) return; var before = this.ID; SetValue<Guid>(typeof(Guid), ref _ID, "ID", value); var after = this.ID; OnPropertyChanged("ID", before, after ); }
        }

        private string _Description;
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _Description, "Description"); }
            set { if (String.Equals(_Description, value, StringComparison.Ordinal)) return; var before = this.Description; SetValue<string>(typeof(string), ref _Description, "Description", value); var after = this.Description; OnPropertyChanged("Description", before, after ); }
        }

        private bool _Approved;
        [CheckBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public bool Approved
        {
            get { return GetValue<bool>(typeof(bool), ref _Approved, "Approved"); }
            set { if (_Approved == value) return; var before = this.Approved; SetValue<bool>(typeof(bool), ref _Approved, "Approved", value); var after = this.Approved; OnPropertyChanged("Approved", before, after ); }
        }

        private bool _Rejected;
        [CheckBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public bool Rejected
        {
            get { return GetValue<bool>(typeof(bool), ref _Rejected, "Rejected"); }
            set { if (_Rejected == value) return; var before = this.Rejected; SetValue<bool>(typeof(bool), ref _Rejected, "Rejected", value); var after = this.Rejected; OnPropertyChanged("Rejected", before, after ); }
        }
    }
}
