/*
 * A named kind of job stage with a code, a description and a color, used to classify stages
 * through JobStageTypeLink. Each setter skips unchanged values and reports before and after values
 * through OnPropertyChanged. Editor order is Code, then Description, then Color.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Gantt Charts")]
    public class JobStageType : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>
    {
        private string _Code;
        /// <summary>
        /// Edited with a unique-code editor, so the code is intended to tell one stage type from
        /// another. JobStageTypeLookups also sorts by it.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled), EditorSequence(1)]
        public string Code
        {
            get { return GetValue<string>(typeof(string), ref _Code, "Code"); }
            set { if (String.Equals(_Code, value, StringComparison.Ordinal)) return; var before = Code; SetValue<string>(typeof(string), ref _Code, "Code", value); var after = Code; OnPropertyChanged("Code", before, after ); }
        }
        
        private string _Description;
        [EditorSequence(2)]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _Description, "Description"); }
            set { if (String.Equals(_Description, value, StringComparison.Ordinal)) return; var before = Description; SetValue<string>(typeof(string), ref _Description, "Description", value); var after = Description; OnPropertyChanged("Description", before, after ); }
        }
        
        private string _Color;
        /// <summary>
        /// Stored as a string and edited with a color editor.
        /// </summary>
        [ColorEditor]
        [EditorSequence(3)]
        public string Color
        {
            get { return GetValue<string>(typeof(string), ref _Color, "Color"); }
            set { if (String.Equals(_Color, value, StringComparison.Ordinal)) return; var before = Color; SetValue<string>(typeof(string), ref _Color, "Color", value); var after = Color; OnPropertyChanged("Color", before, after ); }
        }
    }
}
