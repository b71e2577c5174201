/*
 * Defines quote statuses, each a description and an active flag, and the link other records hold
 * to one status. The link carries the status ID, picked through a lookup on QuoteStatus, plus
 * Description and Active fields that it keeps hidden and disabled. EditorSequence numbers set the
 * editor order within each class. Each setter returns early on an equal value. Otherwise it stores
 * the value and raises a change with the old and new values.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class QuoteStatus : Entity, IRemotable, IPersistent, IQuoteStatus, ILicense<QuotesManagementLicense>, IImportable, IExportable, IMergeable
    {

        private String? _description;
        [TextBoxEditor(Visible = Visible.Hidden)]
        [EditorSequence(1)]
        public String? Description
        {
            get { return GetValue(ref _description); }
            set
            {
                // Ordinal, case-sensitive comparison; null equals null, so clearing an already
                // empty description raises nothing.
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var old = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), old, Description);
            }
        }

        private Boolean _active;
        /// <summary>
        /// No editor attribute here, unlike the link's Active, so this flag stays visible and
        /// editable, placed second.
        /// </summary>
        [EditorSequence(2)]
        public Boolean Active
        {
            get { return GetValue(ref _active); }
            set
            {
                if (_active == value) return;
                var old = Active;
                SetValue(ref _active, value);
                OnPropertyChanged(nameof(Active), old, Active);
            }
        }

    }

    public class QuoteStatusLink : EntityLink<QuoteStatus>, IQuoteStatus
    {

        private System.Guid _id;
        /// <summary>
        /// Choosing a status in the lookup editor sets this ID, which comes first in the link's
        /// editor.
        /// </summary>
        [LookupEditor(typeof(QuoteStatus))]
        [EditorSequence(1)]
        public override System.Guid ID
        {
            get { return GetValue(ref _id); }
            set
            {
                if (_id == value) return;
                var old = ID;
                SetValue(ref _id, value);
                OnPropertyChanged(nameof(ID), old, ID);
            }
        }

        private String? _description;
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
        [EditorSequence(2)]
        public String? Description
        {
            get { return GetValue(ref _description); }
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var old = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), old, Description);
            }
        }

        private Boolean _active;
        [CheckBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
        [EditorSequence(3)]
        public Boolean Active
        {
            get { return GetValue(ref _active); }
            set
            {
                if (_active == value) return;
                var old = Active;
                SetValue(ref _active, value);
                OnPropertyChanged(nameof(Active), old, Active);
            }
        }

    }

}
