/*
 * Base reference to an employee record. It holds the ID, chosen through a code popup editor over
 * Employee, plus copies of code and name that are shown but not editable. EmployeeLink builds on
 * it with further fields. Each setter skips equal values, stores through SetValue and raises
 * OnPropertyChanged with old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes {
    public class EmployeeLookupLink : EntityLink<Employee> {

        private Guid fId;
        /// <summary>
        /// EditorSequence orders these as ID, code, name, and only the ID carries RequiredColumn
        /// and LoggableProperty.
        /// </summary>
        [EditorSequence(1)]
        [RequiredColumn, LoggableProperty]
        [CodePopupEditor(typeof(Employee))]
        public override Guid ID
        {
            get
            {
                return GetValue(ref fId, "ID");
            }
            set
            {
                if (fId == value)
                    return;
                var oldValue = ID;
                SetValue(ref fId, "ID", value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }

        private String fCode = null;
        [EditorSequence(2)]
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get
            {
                return GetValue(ref fCode, "Code");
            }
            set
            {
                if (String.Equals(fCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(ref fCode, "Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private String fName = null;
        [EditorSequence(3)]
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Name
        {
            get
            {
                return GetValue(ref fName, "Name");
            }
            set
            {
                // Ordinal match, so a name differing only in case still updates and notifies.
                if (String.Equals(fName, value, StringComparison.Ordinal))
                    return;
                var oldValue = Name;
                SetValue(ref fName, "Name", value);
                OnPropertyChanged("Name", oldValue, Name);
            }
        }

    }
}
