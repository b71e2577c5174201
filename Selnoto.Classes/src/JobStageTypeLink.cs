/*
 * A reference from a job stage to a JobStageType that carries the linked type's Code, Description
 * and Color alongside its ID. The ID editor is a code popup over JobStageType that allows adding a
 * new type from the popup. The copied fields are not editable here. Description and Color are
 * shown, while Code is hidden entirely.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageTypeLink : EntityLink<JobStageType>
    {
        private Guid _ID;
        /// <summary>
        /// CanAdd lets the user create a stage type from the popup instead of only choosing an
        /// existing one.
        /// </summary>
        [CodePopupEditor(typeof(JobStageType), CanAdd = true)]
        public override Guid ID
        {
            get { return GetValue<Guid>(typeof(Guid), ref _ID, "ID"); }
            set { if (_ID == value) return; var before = this.ID; SetValue<Guid>(typeof(Guid), ref _ID, "ID", value); var after = this.ID; OnPropertyChanged("ID", before, after ); }
        }

        private string _Code;
        /// <summary>
        /// Hidden in both visibility and editing, so the code travels with the link but is not
        /// shown; the editor shows the description instead.
        /// </summary>
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        [EditorSequence(1)]
        public string Code
        {
            get { return GetValue<string>(typeof(string), ref _Code, "Code"); }
            set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var before = Code; SetValue<string>(typeof(string), ref _Code, "Code", value); var after = Code; OnPropertyChanged("Code", before, after ); }
        }
        
        private string _Description;
        [CodeEditor(Visible = Visible.Visible, Editable = Editable.Hidden)]
        [EditorSequence(2)]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _Description, "Description"); }
            set { if (String.Equals(_Description, value, StringComparison.Ordinal)) return; var before = Description; SetValue<string>(typeof(string), ref _Description, "Description", value); var after = Description; OnPropertyChanged("Description", before, after ); }
        }
        
        private string _Color;
        [ColorEditor(Visible = Visible.Visible, Editable = Editable.Hidden)]
        [EditorSequence(3)]
        public string Color
        {
            get { return GetValue<string>(typeof(string), ref _Color, "Color"); }
            set { if (String.Equals(_Color, value, StringComparison.Ordinal)) return; var before = Color; SetValue<string>(typeof(string), ref _Color, "Color", value); var after = Color; OnPropertyChanged("Color", before, after ); }
        }
    }
}
