/*
 * Spreadsheet template entity holding a code, a description, an AppliesTo tag, an active flag and
 * raw byte data, plus a lookup that lists active templates with an empty AppliesTo in code order.
 * Every property follows one pattern: the getter reads through GetValue with its backing field;
 * the setter returns early on an equal value, captures the old value, stores the new one with
 * SetValue, then raises OnPropertyChanged with both.
 */
using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SpreadsheetTemplate : Entity, IRemotable, IPersistent, ISpreadsheet, ILicense<CoreLicense>
    {
        private string code;
        private string description;
        private string appliesTo;
        private bool active;
        private byte[] data;
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code {
            get => GetValue<string>("Code", ref code);
            set {
                // Ordinal comparison, so a change of letter case alone counts as a change.
                if (string.Equals(code, value, System.StringComparison.Ordinal))
                    return;
                // The old value is read through the getter before SetValue, so the notification
                // carries what was there before.
                object fromValue = Code;
                SetValue("Code", ref code, value );
                OnPropertyChanged("Code", fromValue, Code);
            }
        }
        [EditorSequence(2)]
        [TextBoxEditor(Visible = Visible.Default)]
        public string Description {
            get => GetValue<string>("Description", ref description);
            set {
                if (string.Equals(description, value, System.StringComparison.Ordinal))
                    return;
                object fromValue = Description;
                SetValue("Description", ref description, value );
                OnPropertyChanged("Description", fromValue, Description);
            }
        }
        [EditorSequence(3)]
        [NullEditor]
        public string AppliesTo {
            get => GetValue<string>("AppliesTo", ref appliesTo);
            set {
                if (string.Equals(appliesTo, value, System.StringComparison.Ordinal))
                    return;
                object fromValue = AppliesTo;
                SetValue("AppliesTo", ref appliesTo, value );
                OnPropertyChanged("AppliesTo", fromValue, AppliesTo);
            }
        }
        [EditorSequence(4)]
        [CheckBoxEditor()]
        public bool Active {
            get => GetValue<bool>("Active", ref active);
            set {
                // An identical bool skips both the store and the notification.
                if (active == value)
                    return;
                object fromValue = Active;
                SetValue("Active", ref active, value );
                OnPropertyChanged("Active", fromValue, Active);
            }
        }
        [NullEditor, RequiredColumn()]
        public byte[] Data {
            get => GetValue<byte[]>("Data", ref data);
            set {
                // On arrays, object.Equals compares references: a new array with the same bytes
                // counts as a change, but reassigning the same array instance after editing it in
                // place does not.
                if (object.Equals(data, value))
                    return;
                object fromValue = Data;
                SetValue("Data", ref data, value );
                OnPropertyChanged("Data", fromValue, Data);
            }
        }
    }

    public class SpreadsheetTemplateLookups : EntityLookup<SpreadsheetTemplate>
    {
        public override Filter<SpreadsheetTemplate> DefineFilter()
        {
            // Lists only templates whose Active is true and whose AppliesTo is exactly the empty
            // string; templates with any AppliesTo text are left out.
            return Filter<SpreadsheetTemplate>.Where(x => x.Active).IsEqualTo(true).And(x => x.AppliesTo).IsEqualTo("");
        }

        public override SortOrder<SpreadsheetTemplate> DefineSortOrder()
        {
            // Sorted ascending by Code.
            return new SortOrder<SpreadsheetTemplate>(x => x.Code, SortDirection.Ascending);
        }
    }
}
