/*
 * Defines a kit condition with a unique Code and a Description, tracked for users under Quote.
 * Setters skip values ordinally equal to the current one and otherwise hand the value to the
 * SetValue overload that takes no name, without the explicit old/new OnPropertyChanged call that
 * Kit makes.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class KitCondition : Entity, IRemotable, IPersistent, ILicense<QuotesManagementLicense>
    {
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue<string>();
            set
            {
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                SetValue(value);
            }
        }

        [TextBoxEditor]
        public string Description
        {
            get => GetValue<string>();
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                SetValue(value);
            }
        }

        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
    }

}
