/*
 * References a CostSheetType by ID, chosen through a lookup editor, and carries Code and
 * Description that the user sees but cannot edit. It implements ICostSheetType like the entity
 * itself, so code written against that interface accepts either one.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CostSheetTypeLink : EntityLink<CostSheetType>, ICostSheetType
    {
        [LookupEditor(typeof(CostSheetType))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            // Every setter here follows the same steps: return when the new value equals the
            // current one, keep the old value, store the new one, then pass the old value and the
            // re-read new value to OnPropertyChanged.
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
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var __oldvalue = Code;
                SetValue(nameof(Code), value);
                OnPropertyChanged(nameof(Code), __oldvalue, Code);
            }
        }

        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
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
