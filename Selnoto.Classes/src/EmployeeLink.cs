/*
 * Extends the employee lookup reference with further employee details, so a referencing record
 * carries them alongside ID, code and name. The added details are department, group, linked user,
 * start and finish dates, payroll ID, hourly rate, thumbnail, roster, email and leave approval
 * set. Most are only optionally visible and hidden from editing, and those marked NullEditor get
 * no editor. Each setter returns early when the value equals the stored one. Otherwise it reads
 * the old value through the getter, stores through SetValue and raises OnPropertyChanged with old
 * and new values.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class EmployeeLink : EmployeeLookupLink, IEmployee {

        private string fDepartment = null;
        /// <summary>
        /// EditorSequence 4 places this after the ID, code and name inherited from
        /// EmployeeLookupLink, which use 1 to 3.
        /// </summary>
        [EditorSequence(4)]
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Department
        {
            get
            {
                return GetValue(ref fDepartment, "Department");
            }
            set
            {
                // Ordinal comparison, so "Sales" and "sales" are different values and the second
                // assignment raises a notification.
                if (String.Equals(fDepartment, value, StringComparison.Ordinal))
                    return;
                var oldValue = Department;
                SetValue(ref fDepartment, "Department", value);
                OnPropertyChanged("Department", oldValue, Department);
            }
        }

        /// <summary>
        /// The employee's group is held as an EmployeeGroupLink, so its code and description travel
        /// with the employee reference.
        /// </summary>
        private EmployeeGroupLink fGroup = null;
        public EmployeeGroupLink Group
        {
            get
            {
                return GetValue(ref fGroup, "Group");
            }
            set
            {
                // Two nulls count as equal here, so clearing an already empty group raises
                // nothing.
                if (Equals(fGroup, value))
                    return;
                var oldValue = Group;
                SetValue(ref fGroup, "Group", value);
                OnPropertyChanged("Group", oldValue, Group);
            }
        }

        private UserLink fUserLink;
        [NullEditor]
        public UserLink User
        {
            get
            {
                return GetValue(ref fUserLink, "User");
            }
            set
            {
                if (Equals(fUserLink, value))
                    return;
                // Both User and UserLink values are captured before and after the store. A
                // notification is raised for each name, UserLink first, so listeners bound to
                // either name see the same change.
                var oldValue = User;
                var oldValue2 = UserLink;
                SetValue(ref fUserLink, "User", value);
                var newValue = User;
                var newValue2 = UserLink;
                OnPropertyChanged("UserLink", oldValue2, newValue2);
                OnPropertyChanged("User", oldValue, newValue);
            }
        }

        /// <summary>
        /// Kept as an alias of User: reading it returns User, and ObsoleteProperty names User as
        /// its replacement.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with User"), ObsoleteProperty(nameof(User))]
        public UserLink UserLink
        {
            get { return User; }
            set
            {
                if (Equals(UserLink, value))
                    return;
                var oldValue = UserLink;
                OnPropertyChanged("UserLink", oldValue, UserLink);
            }
        }

        /// <summary>
        /// EmployeeLookups lets DateTime.MinValue pass its start and finish date checks, so an
        /// employee with no date set here stays listed.
        /// </summary>
        private DateTime fStartDate = DateTime.MinValue;
        [DateEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public DateTime StartDate
        {
            get
            {
                return GetValue(ref fStartDate, "StartDate");
            }
            set
            {
                if (fStartDate == value)
                    return;
                var oldValue = StartDate;
                SetValue(ref fStartDate, "StartDate", value);
                OnPropertyChanged("StartDate", oldValue, StartDate);
            }
        }

        private DateTime fFinishDate = DateTime.MinValue;
        [DateEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public DateTime FinishDate
        {
            get
            {
                return GetValue(ref fFinishDate, "FinishDate");
            }
            set
            {
                if (fFinishDate == value)
                    return;
                var oldValue = FinishDate;
                SetValue(ref fFinishDate, "FinishDate", value);
                OnPropertyChanged("FinishDate", oldValue, FinishDate);
            }
        }

        private string fPayrollID = null;
        /// <summary>
        /// The payroll ID uses a code editor but, like department and the dates, is hidden from
        /// editing.
        /// </summary>
        [CodeEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string PayrollID
        {
            get
            {
                return GetValue(ref fPayrollID, "PayrollID");
            }
            set
            {
                if (String.Equals(fPayrollID, value, StringComparison.Ordinal))
                    return;
                var oldValue = PayrollID;
                SetValue(ref fPayrollID, "PayrollID", value);
                OnPropertyChanged("PayrollID", oldValue, PayrollID);
            }
        }

        /// <summary>
        /// The hourly rate is tied to the CanViewHourlyRates security type, and its currency editor
        /// is only optionally visible.
        /// </summary>
        private double fHourlyRate = 0;
        [CurrencyEditor(Visible = Visible.Optional)]
        [Security(typeof(CanViewHourlyRates))]
        public double HourlyRate
        {
            get { return GetValue(ref fHourlyRate, "HourlyRate"); }
            set
            {
                // Exact double comparison: any difference, however small, counts as a change.
                if (fHourlyRate == value) return;
                var oldValue = HourlyRate;
                SetValue(ref fHourlyRate, "HourlyRate", value);
                OnPropertyChanged("HourlyRate", oldValue, HourlyRate);
            }
        }

        private ImageDocumentLink fThumbNail;
        [NullEditor]
        public ImageDocumentLink Thumbnail
        {
            get { return GetValue(ref fThumbNail, "Thumbnail"); }
            set
            {
                if (Equals(fThumbNail, value)) return;
                var oldValue = Thumbnail;
                SetValue(ref fThumbNail, "Thumbnail", value);
                OnPropertyChanged("Thumbnail", oldValue, Thumbnail);
            }
        }

        /// <summary>
        /// Roster and RosterStart carry NullEditor, so they get no editor here.
        /// </summary>
        private string fRoster;
        [NullEditor]
        public string Roster
        {
            get { return GetValue(ref fRoster, "Roster"); }
            set
            {
                if (String.Equals(fRoster, value, StringComparison.Ordinal)) return;
                var oldValue = Roster;
                SetValue(ref fRoster, "Roster", value);
                OnPropertyChanged("Roster", oldValue, Roster);
            }
        }

        /// <summary>
        /// Unlike the start and finish dates, this field has no initializer, which for a DateTime
        /// still gives DateTime.MinValue.
        /// </summary>
        private DateTime fRosterStart;
        [NullEditor]
        public DateTime RosterStart
        {
            get { return GetValue(ref fRosterStart, "RosterStart"); }
            set
            {
                if (fRosterStart == value) return;
                var oldValue = RosterStart;
                SetValue(ref fRosterStart, "RosterStart", value);
                OnPropertyChanged("RosterStart", oldValue, RosterStart);
            }
        }

        private String fEmail;
        [TextBoxEditor(Visible = Visible.Optional)]
        public String Email
        {
            get
            {
                return GetValue(ref fEmail, "Email");
            }
            set
            {
                if (String.Equals(fEmail, value, StringComparison.Ordinal))
                    return;
                var oldValue = Email;
                SetValue(ref fEmail, "Email", value);
                OnPropertyChanged("Email", oldValue, Email);
            }
        }

        private LeaveRequestApprovalSetLink fLeaveRequestApprovalSet;
        public LeaveRequestApprovalSetLink LeaveRequestApprovalSet
        {
            get => GetValue(ref fLeaveRequestApprovalSet, "LeaveRequestApprovalSet");
            set
            {
                // Two null approval sets compare equal, so clearing an empty value fires no
                // notification.
                if (Equals(fLeaveRequestApprovalSet, value))
                    return;
                var oldValue = LeaveRequestApprovalSet;
                SetValue(ref fLeaveRequestApprovalSet, "LeaveRequestApprovalSet", value);
                OnPropertyChanged("LeaveRequestApprovalSet", oldValue, LeaveRequestApprovalSet);
            }
        }
    }
}
