/*
 * Link to an EmployeeRoster that carries the roster's ID, Code and Description and is used as the
 * Roster of EmployeeRosterTemplateItem.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeRosterLink : EntityLink<EmployeeRoster>, IEmployeeRoster
    {

        private Guid _ID;

        /// <summary>
        /// ID is overridden to attach a lookup editor listing EmployeeRoster records, while its
        /// value still goes through GetValue and SetValue.
        /// </summary>
        [LookupEditor(typeof(EmployeeRoster))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _ID);
            set => SetValue<Guid>(ref _ID, value);
        }

        private string _Code;
        [EditorSequence(2)]
        [UniqueCodeEditor(Editable = Editable.Hidden, Visible = Visible.Invisible)]
        public string Code
        {
            get => GetValue<string>(ref _Code);
            set => SetValue<string>(ref _Code, value);
        }

        private string _Description;
        [EditorSequence(3)]
        [TextBoxEditor()]
        public string Description
        {
            get => GetValue<string>(ref _Description);
            set => SetValue<string>(ref _Description, value);
        }
    }
}
