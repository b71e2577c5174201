/*
 * Holds a reference to a status record: its ID plus copies of its Code, Description and Active
 * values. Each setter compares the new value with the stored field, reads the old value, stores
 * the new one through SetValue and then announces the change with before and after values, so an
 * unchanged assignment raises nothing.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SupplierStatusLink : EntityLink<SupplierStatus>, ISupplierStatus
    {
        private System.Guid _id;

        private string _code;

        private string _description;

        private bool _active;

        /// <summary>
        /// Chosen through a status lookup; the exact != test means any different Guid, including
        /// Guid.Empty, is stored and announced.
        /// </summary>
        [LookupEditor(typeof(SupplierStatus))]
        public override System.Guid ID
        {
            get
            {
                return GetValue(ref _id, "ID");
            }
            set
            {
                if (_id != value)
                {
                    object before = ID;
                    SetValue(ref _id, "ID", value);
                    this.OnPropertyChanged("ID", before, ID);
                }
            }
        }

        [CodeEditor(Visible = Visible.Default)]
        public string Code
        {
            get
            {
                return GetValue(ref _code, "Code");
            }
            set
            {
                // Ordinal comparison, so a change only in letter case is stored and announced.
                if (!string.Equals(_code, value, System.StringComparison.Ordinal))
                {
                    object before = Code;
                    SetValue(ref _code, "Code", value);
                    this.OnPropertyChanged("Code", before, Code);
                }
            }
        }

        /// <summary>
        /// Optionally visible but hidden from editing, as is Active.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Description
        {
            get
            {
                return GetValue(ref _description, "Description");
            }
            set
            {
                if (!string.Equals(_description, value, System.StringComparison.Ordinal))
                {
                    object before = Description;
                    SetValue(ref _description, "Description", value);
                    this.OnPropertyChanged("Description", before, Description);
                }
            }
        }

        [CheckBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public bool Active
        {
            get
            {
                return GetValue(ref _active, "Active");
            }
            set
            {
                if (_active != value)
                {
                    object before = Active;
                    SetValue(ref _active, "Active", value);
                    this.OnPropertyChanged("Active", before, Active);
                }
            }
        }
    }
}
