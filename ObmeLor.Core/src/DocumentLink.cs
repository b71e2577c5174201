/*
 * Defines a link to a Document that holds the linked ID together with a file name, a privacy flag,
 * a CRC and a LastUpdate time. ID overrides the base property with its own backing field and uses
 * the same compare-then-notify setter as the other fields. ToString returns the file name.
 */
using System;

using ObmeLor.Core;


namespace ObmeLor.Core
{
    public class DocumentLink : EntityLink<Document>
    {
        #region Properties
        
        [EditorSequence(1)]
        [Caption("")]
        [MiscellaneousDocumentEditor]
        public override System.Guid ID
        {
            // The getter reads this override's own field, so _old, taken before the store, is the
            // previous ID and _new is the assigned one.
            get => field;
            set
            {
                if (field != value)
                {
                    var _old = ID;
                    field = value;
                    var _new = ID;
                    OnPropertyChanged("ID", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// Starts as an empty string, so ToString returns "" rather than null until a name is set.
        /// </summary>
        private string _FileName = "";
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        [EditorSequence(2)]
        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                if (_FileName != value)
                {
                    var _old = FileName;
                    _FileName = value;
                    var _new = FileName;
                    OnPropertyChanged("FileName", _old, _new);
                }
            }
        }
        
        
        private bool _Private;
        [CheckBoxEditor(Visible = Visible.Optional)]
        [EditorSequence(3)]
        public bool Private
        {
            get
            {
                return _Private;
            }
            set
            {
                if (_Private != value)
                {
                    var _old = Private;
                    _Private = value;
                    var _new = Private;
                    OnPropertyChanged("Private", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// CRC also starts empty. FileName, Private and CRC share names with Document's properties,
        /// but nothing in this class copies values between the two.
        /// </summary>
        private string _CRC = "";
        [NullEditor]
        public string CRC
        {
            get
            {
                return _CRC;
            }
            set
            {
                if (_CRC != value)
                {
                    var _old = CRC;
                    _CRC = value;
                    var _new = CRC;
                    OnPropertyChanged("CRC", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned. Because DateTime.Equals ignores Kind, a
        /// value that differs only in Kind is not a change.
        /// </summary>
        private System.DateTime _LastUpdate;
        [NullEditor]
        public System.DateTime LastUpdate
        {
            get
            {
                return _LastUpdate;
            }
            set
            {
                if (!_LastUpdate.Equals(value))
                {
                    var _old = LastUpdate;
                    _LastUpdate = value;
                    var _new = LastUpdate;
                    OnPropertyChanged("LastUpdate", _old, _new);
                }
            }
        }
        
        #endregion

        public override string ToString()
        {
            return FileName;
        }
    }
}
