/*
 * Defines the cost sheet type record, a unique Code followed by a Description, edited in that
 * order as EditorSequence sets.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class CostSheetType : Entity, ICostSheetType, IRemotable, IPersistent, ILicense<QuotesManagementLicense>
    {
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            // Assigning a string that is ordinally equal to the current one returns early, so
            // nothing is stored and OnPropertyChanged is not raised, while a change of case alone,
            // such as "std" to "STD", still counts; the old and new values are both read through
            // the getter around SetValue.
            set
            {
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var __oldvalue = Code;
                SetValue(nameof(Code), value);
                var __newvalue = Code;
                OnPropertyChanged(nameof(Code), __oldvalue, __newvalue);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor]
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
