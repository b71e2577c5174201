/*
 * Holds a reference to an employee group along with copies of its code, description and sequence,
 * so a record that points at a group carries those values with it. The ID is chosen through a
 * lookup editor bound to EmployeeGroup. Code and description are shown but not editable, and
 * sequence is neither shown nor editable. Every setter follows the same pattern: skip an equal
 * value, store the new one, then notify with the old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeGroupLink : EntityLink<EmployeeGroup>, IEmployeeGroupLink {

        private Guid fId;
        /// <summary>
        /// The lookup editor lists EmployeeGroup records, and the chosen group's ID is what gets
        /// stored here.
        /// </summary>
        [LookupEditor(typeof(EmployeeGroup))]
        public override Guid ID
        {
            get
            {
                return GetValue(ref fId, "ID");
            }
            set
            {
                // Guid equality, so assigning the same ID again raises no notification.
                if (fId == value)
                    return;
                var oldValue = ID;
                SetValue(ref fId, "ID", value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }

        private String fCode = null;
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get
            {
                return GetValue(ref fCode, "Code");
            }
            set
            {
                // Ordinal, so a code differing only in case is treated as a new value.
                if (String.Equals(fCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(ref fCode, "Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private String fDescription = null;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get
            {
                return GetValue(ref fDescription, "Description");
            }
            set
            {
                if (String.Equals(fDescription, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(ref fDescription, "Description", value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        private long fSequence = 0;
        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Hidden)]
        public long Sequence
        {
            get { return GetValue(ref fSequence, "Sequence"); }
            set
            {
                if (fSequence == value) return;
                var oldValue = Sequence;
                SetValue(ref fSequence, "Sequence", value);
                OnPropertyChanged("Sequence", oldValue, Sequence);
            }
        }

        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
    }
}
