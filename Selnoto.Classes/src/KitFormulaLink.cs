/*
 * References a KitFormula by ID, chosen through a lookup editor, with Code shown by default and
 * Description carried along, neither editable. Each setter leaves an equal value alone, and
 * otherwise stores the new value and raises OnPropertyChanged with the old value and the re-read
 * new one.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KitFormulaLink : EntityLink<KitFormula>
    {
        [LookupEditor(typeof(KitFormula))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            set
            {
                // Equals on two Guids compares their values, so assigning the same ID again raises
                // nothing.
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
