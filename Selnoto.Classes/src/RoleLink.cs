/*
 * Links to a Role by ID and carries copies of its code and name, the same three fields that
 * RoleLookups shows as columns. The ID is chosen with a lookup editor for Role, while code and
 * name are disabled in the editor.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class RoleLink : EntityLink<Role>
    {
        #region Local Properties

        private Guid _id;
        [LookupEditor(typeof(Role))]
        public override Guid ID
        {
            get { return GetValue(ref _id, "ID"); }
            set
            {
                if (_id == value) return;
                var orig = ID;
                SetValue(ref _id, "ID", value);
                OnPropertyChanged("ID", orig, ID);
            }
        }

        /// <summary>
        /// Code and name are compared ordinally, so a case-only difference in the copied text is
        /// still stored and raises a change.
        /// </summary>
        private string _code;
        [CodeEditor(Editable = Editable.Disabled, Visible = Visible.Default)]
        public string Code
        {
            get => GetValue(ref _code, "Code");
            set
            {
                if (string.Equals(_code, value, StringComparison.Ordinal)) return;
                var orig = Code;
                SetValue(ref _code, "Code", value);
                OnPropertyChanged("Code", orig, Code);
            }
        }

        private string _name;
        [TextBoxEditor(Editable = Editable.Disabled)]
        public string Name
        {
            get { return GetValue(ref _name, "Name"); }
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal)) return;
                var orig = Name;
                SetValue(ref _name, "Name", value);
                OnPropertyChanged("Name", orig, Name);
            }
        }
        #endregion
    }
}
