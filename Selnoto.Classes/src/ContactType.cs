/*
 * Defines the contact type record, with a description and two flags, and a link that refers to a
 * type by ID. Both classes implement IContactType, so the flags and description can be read from
 * either the type or a link to it. On the link, the ID is picked through a lookup over
 * ContactType, and the other fields are disabled copies. Every setter compares the new value with
 * the stored one and returns if they are equal; otherwise it stores the value and raises a change
 * event with the old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Classifies a contact's role; the two flags mark whether the type counts for payables and for
    /// receivables.
    /// </summary>
    [UserTracking(typeof(Contact))]
    public class ContactType : Entity, IRemotable, IPersistent, IContactType, ILicense<CoreLicense>
    {
        /// <summary>
        /// Both flags may be set, or neither, since the code has no rule that keeps them apart.
        /// </summary>
        [CheckBoxEditor]
        public bool AccountsPayable
        {
            get { return GetValue<bool>(nameof(AccountsPayable)); }
            set
            {
                // A bool comparison, so setting the flag to its current state is ignored.
                if (AccountsPayable == value) return;
                var from = AccountsPayable;
                SetValue(nameof(AccountsPayable), value);
                OnPropertyChanged(nameof(AccountsPayable), from, AccountsPayable);
            }
        }
        [CheckBoxEditor]
        public bool AccountsReceivable
        {
            get { return GetValue<bool>(nameof(AccountsReceivable)); }
            set
            {
                if (AccountsReceivable == value) return;
                var from = AccountsReceivable;
                SetValue(nameof(AccountsReceivable), value);
                OnPropertyChanged(nameof(AccountsReceivable), from, AccountsReceivable);
            }
        }

        /// <summary>
        /// Description alone has a sequence number here; the two flags carry none.
        /// </summary>
        [TextBoxEditor(Visible=Visible.Default)]
        [EditorSequence(1)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value) return;
                string from = Description;
                SetValue(nameof(Description), value);
                string to = Description;
                OnPropertyChanged(nameof(Description), from, to);
            }
        }
    }

    /// <summary>
    /// Reference to a contact type; the flags and description are read-only copies of the linked
    /// type.
    /// </summary>
    public class ContactTypeLink : EntityLink<ContactType>, IContactType
    {
        [LookupEditor(typeof(ContactType))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            set
            {
                // Picking the same type again is caught here as an equal Guid.
                if (ID == value) return;
                var from = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), from, ID);
            }
        }

        /// <summary>
        /// Optional columns, so payable and receivable show only when a user turns them on.
        /// </summary>
        [CheckBoxEditor(Visible=Visible.Optional, Editable=Editable.Disabled)]
        public bool AccountsPayable
        {
            get { return GetValue<bool>(nameof(AccountsPayable)); }
            set
            {
                if (AccountsPayable == value) return;
                var from = AccountsPayable;
                SetValue(nameof(AccountsPayable), value);
                OnPropertyChanged(nameof(AccountsPayable), from, AccountsPayable);
            }
        }
        [CheckBoxEditor(Visible=Visible.Optional, Editable=Editable.Disabled)]
        public bool AccountsReceivable
        {
            get { return GetValue<bool>(nameof(AccountsReceivable)); }
            set
            {
                if (AccountsReceivable == value) return;
                var from = AccountsReceivable;
                SetValue(nameof(AccountsReceivable), value);
                OnPropertyChanged(nameof(AccountsReceivable), from, AccountsReceivable);
            }
        }


        /// <summary>
        /// Description is visible by default, unlike the optional flag columns, so the link shows
        /// which type it refers to without any setup.
        /// </summary>
        [TextBoxEditor(Visible=Visible.Default, Editable=Editable.Disabled)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                // String == compares text, so null over null or the same text again raises no
                // event.
                if (Description == value) return;
                string from = Description;
                SetValue(nameof(Description), value);
                string to = Description;
                OnPropertyChanged(nameof(Description), from, to);
            }
        }
    }
}
