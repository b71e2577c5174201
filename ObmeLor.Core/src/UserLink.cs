/*
 * Links another entity to a User by Guid and carries the user's UserID and EmailAddress strings
 * next to it. Login uses it for its User property and its ToString. Each setter returns early when
 * the value is equal and otherwise calls OnPropertyChanged with the old and new values.
 */
using System;

namespace ObmeLor.Core
{
    public class UserLink : EntityLink<User>
    {
        private Guid iD;
        private string? userID;
        private string? emailAddress;

        /// <summary>
        /// Overrides the key from EntityLink; its caption reads "Name" and its editor is a lookup
        /// over User, while the stored value stays a Guid.
        /// </summary>
        [Caption("Name")]
        [LookupEditor(typeof(User))]
        public override Guid ID
        {
            get { return iD; }
            set
            {
                // Guid equality compares values, so assigning the same Guid again raises nothing.
                if (iD == value)
                {
                    return;
                }

                var oldID = ID;
                iD = value;
                var newID = ID;
                OnPropertyChanged("ID", oldID, newID);
            }
        }

        [CodeEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string? UserID
        {
            get { return userID; }
            set
            {
                // Ordinal comparison, and two nulls are equal, so clearing a value that is already
                // null is silent.
                if (string.Equals(userID, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldUserID = UserID;
                userID = value;
                var newUserID = UserID;
                OnPropertyChanged("UserID", oldUserID, newUserID);
            }
        }

        /// <summary>
        /// Like UserID, this editor is optional to show and hidden from editing.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string? EmailAddress
        {
            get { return emailAddress; }
            set
            {
                if (string.Equals(emailAddress, value, StringComparison.Ordinal))
                {
                    return;
                }

                var oldEmailAddress = EmailAddress;
                emailAddress = value;
                var newEmailAddress = EmailAddress;
                OnPropertyChanged("EmailAddress", oldEmailAddress, newEmailAddress);
            }
        }
    }
}
