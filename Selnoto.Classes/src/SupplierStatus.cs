/*
 * Stores a supplier status with a code, description, active flag and default flag; each setter
 * writes through SetValue and raises a change event with the old and new value only when the value
 * differs.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// A status value that can be assigned to suppliers. Changes are tracked against Supplier.
    /// </summary>
    [UserTracking(typeof(Supplier))]
    public class SupplierStatus : Entity, IRemotable, IPersistent, ISupplierStatus, ILicense<CoreLicense>
    {
        private string _code;

        private string _description;

        private bool _active;

        private bool _default;

        /// <summary>
        /// The editor requires Code to be unique among statuses.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get
            {
                return GetValue(ref _code, "Code");
            }
            set
            {
                // The comparison is ordinal, so a change in letter case alone counts as a change
                // and raises an event.
                if (!string.Equals(_code, value, System.StringComparison.Ordinal))
                {
                    // The old value is read through the getter before SetValue, so the event
                    // reports what was there before the write.
                    object before = Code;
                    SetValue(ref _code, "Code", value);
                    this.OnPropertyChanged("Code", before, Code);
                }
            }
        }

        [TextBoxEditor(Visible = Visible.Default)]
        [EditorSequence(2)]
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

        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(3)]
        public bool Active
        {
            get
            {
                return GetValue(ref _active, "Active");
            }
            set
            {
                // A setter that assigns the current value raises no event, so setting Active to
                // true twice notifies only once.
                if (_active != value)
                {
                    object before = Active;
                    SetValue(ref _active, "Active", value);
                    this.OnPropertyChanged("Active", before, Active);
                }
            }
        }

        /// <summary>
        /// This class does not enforce that only one status is marked Default.
        /// </summary>
        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(4)]
        public bool Default
        {
            get
            {
                return GetValue(ref _default, "Default");
            }
            set
            {
                // The local is the same object as this, so reading through it gives the same value
                // as reading Default directly.
                SupplierStatus supplierStatus = this;
                if (_default != value)
                {
                    object before = supplierStatus.Default;
                    SetValue(ref _default, "Default", value);
                    this.OnPropertyChanged("Default", before, supplierStatus.Default);
                }
            }
        }

        /// <summary>
        /// Adds no setup of its own, so the backing fields start as null for the strings and false
        /// for both flags.
        /// </summary>
        public SupplierStatus()
        {
        }
    }
}
