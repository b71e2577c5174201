/*
 * Holds a reference to a CostSheetSection: the ID picked through a lookup editor, plus Code,
 * Description, Quantity and Sequence values kept beside it. Each property stores into its own
 * private field and passes that field by reference to GetValue and SetValue instead of naming the
 * property. None of the setters compares values or raises a change itself.
 */
using System;

namespace Selnoto.Classes
{
    using ObmeLor.Core;

    public class CostSheetSectionLink : EntityLink<CostSheetSection>
    {
        private Guid _ID;
        private string _Code;
        private string _Description;
        private int _Quantity;
        private long _Sequence;

        [LookupEditor(typeof(CostSheetSection))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _ID);
            set => SetValue(ref _ID, value);
        }

        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get => GetValue<string>(ref _Code);
            set => SetValue(ref _Code, value);
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue<string>(ref _Description);
            set => SetValue(ref _Description, value);
        }

        [IntegerEditor(Editable = Editable.Hidden)]
        public int Quantity
        {
            get => GetValue<int>(ref _Quantity);
            set => SetValue(ref _Quantity, value);
        }

        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(ref _Sequence);
            set => SetValue(ref _Sequence, value);
        }
    }
}
