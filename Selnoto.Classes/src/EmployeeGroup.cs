/*
 * Defines the employee group record, which holds a code, a description and a sequence number. Each
 * value lives in a backing field that is read through GetValue and written through SetValue. A
 * change notification is raised only when the new value differs from the stored one. ToString
 * joins the code and description for display.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    public class EmployeeGroup : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IExportable, IImportable, ISequenceable {

        private String fCode = null;
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get { return GetValue(ref fCode, "Code"); }
            set
            {
                // Ordinal comparison, so a change of letter case counts as a change and fires a
                // notification; two nulls compare equal and return early.
                if (String.Equals(fCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(ref fCode, "Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private String fDescription = null;
        [TextBoxEditor]
        public string Description
        {
            get
            {
                return GetValue(ref fDescription, "Description");
            }
            set
            {
                if (String.Equals(fDescription, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(ref fDescription, "Description", value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        private long fSequence = 0;
        public long Sequence
        {
            get { return GetValue(ref fSequence, "Sequence"); }
            set
            {
                if (fSequence == value) return;
                var oldValue = Sequence;
                SetValue(ref fSequence, "Sequence", value);
                OnPropertyChanged("Sequence", oldValue, Sequence);
            }
        }

        public override string ToString()
        {
            // With Code "A1" and Description "Office" this yields "A1: Office".
            return $"{Code}: {Description}";
        }
    }
}
