/*
 * Holds the read-only activity details shown beside an activity link: code, description, colour,
 * leave flag and charge. Each setter returns early when the value is unchanged. Otherwise it
 * stores the value and raises a change notification carrying both the old and new values. Derived
 * links supply the ID property and its lookup.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseActivityLink : EntityLink<Activity>
    {
        private string _code;
        [CodeEditor(Visible = Visible.Default, Editable = Editable.ReadOnly)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            set
            {
                // Ordinal comparison is case-sensitive, so changing "abc" to "ABC" counts as a
                // change and is notified.
                if (String.Equals(_code, value, StringComparison.Ordinal)) return;
                // The old value is read before SetValue so the notification can report what was
                // replaced.
                var oldValue = Code;
                SetValue(ref _code, value);
                OnPropertyChanged(nameof(Code), oldValue, Code);
            }
        }
        
        private string _description;
        [TextBoxEditor(Visible = Visible.Visible, Editable = Editable.ReadOnly)]
        public string Description
        {
            get => GetValue<string>(ref _description);
            set
            {
                if (String.Equals(_description, value, StringComparison.Ordinal)) return;
                var oldValue = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }
        
        private string _color;
        [ColorEditor(Visible = Visible.Visible, Editable = Editable.ReadOnly)]
        public string Color
        {
            get => GetValue<string>(ref _color);
            set
            {
                if (String.Equals(_color, value, StringComparison.Ordinal)) return;
                var oldValue = Color;
                SetValue(ref _color, value);
                OnPropertyChanged(nameof(Color), oldValue, Color);
            }
        }

        private bool _isLeave;

        [CheckBoxEditor(Visible = Visible.Visible, Editable = Editable.ReadOnly)]
        public bool IsLeave
        {
            get => GetValue<bool>( ref _isLeave);
            set
            {
                // Setting the same flag twice raises only one notification.
                if (_isLeave == value) return;
                var oldValue = IsLeave;
                SetValue(ref _isLeave, value);
                OnPropertyChanged(nameof(IsLeave), oldValue, IsLeave);
            }
        }

        private ActivityCharge _charge;

        /// <summary>
        /// NullEditor gives the charge no editor of its own.
        /// </summary>
        [NullEditor]
        public ActivityCharge Charge
        {
            get => GetValue<ActivityCharge>(ref _charge);
            set
            {
                // The static Equals treats two nulls as equal, so setting null over null raises
                // nothing.
                if (Equals(_charge, value)) return;
                var oldValue = Charge;
                SetValue(ref _charge, value);
                OnPropertyChanged(nameof(Charge), oldValue, Charge);
            }
        }
    }
}
