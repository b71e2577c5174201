/*
 * Records a dated free-text note against an employee. Access rules reuse the employee's: viewing
 * needs CanView<Employee>, while both editing and deleting need CanEdit<Employee>. The static
 * constructor registers employee code, date and note as default columns. EmployeeNoteLookups sorts
 * notes by date.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Employee>), CanEdit = typeof(CanEdit<Employee>), CanDelete = typeof(CanEdit<Employee>))]
    public class EmployeeNote : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IEntityLookup<EmployeeNote, EmployeeNoteLookups> {

        private EmployeeLink fEmployee = null;
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.SetNull)]
        public EmployeeLink Employee
        {
            get { return GetValue(ref fEmployee, "Employee"); }
            set
            {
                if (Equals(fEmployee, value))
                    return;
                var oldValue = Employee;
                SetValue(ref fEmployee, "Employee", value);
                OnPropertyChanged("Employee", oldValue, Employee);
            }
        }

        private DateTime fDate;
        [EditorSequence(2)]
        public DateTime Date
        {
            get { return GetValue(ref fDate, "Date"); }
            set
            {
                if (DateTime.Equals(fDate, value))
                    return;
                var oldValue = Date;
                SetValue(ref fDate, "Date", value);
                OnPropertyChanged("Date", oldValue, Date);
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, unlike the string fields on the other
        /// entities here.
        /// </summary>
        private String fNote = "";
        [EditorSequence(3)]
        [MemoEditor()]
        public String Note
        {
            get
            {
                return GetValue(ref fNote, "Note");
            }
            set
            {
                if (String.Equals(fNote, value, StringComparison.Ordinal))
                    return;
                var oldValue = Note;
                SetValue(ref fNote, "Note", value);
                OnPropertyChanged("Note", oldValue, Note);
            }
        }

        static EmployeeNote()
        {
            // x.Employee.Code reaches through the link, so the column shows the code held on
            // EmployeeLink.
            DefaultColumns.Add<EmployeeNote>(x => x.Employee.Code);
            DefaultColumns.Add<EmployeeNote>(x => x.Date);
            DefaultColumns.Add<EmployeeNote>(x => x.Note);
        }
    }
}
