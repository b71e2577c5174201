/*
 * References a KitCondition by ID, picked through a lookup editor over KitCondition, with Code
 * shown by default and Description carried along, neither editable. Each setter returns on an
 * equal value, and otherwise records the old value, stores the new one and raises
 * OnPropertyChanged with both.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KitConditionLink : EntityLink<KitCondition>
    {
        [LookupEditor(typeof(KitCondition))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            set
            {
                if (Equals(ID, value))
                    return;
                var __oldvalue = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), __oldvalue, ID);
            }
        }

        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                // The comparison is ordinal, so a change of case alone, such as "new" to "NEW", is
                // stored and notified.
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var __oldvalue = Code;
                SetValue(nameof(Code), value);
                OnPropertyChanged(nameof(Code), __oldvalue, Code);
            }
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                var __oldvalue = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), __oldvalue, Description);
            }
        }
    }
}
