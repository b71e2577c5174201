/*
 * Defines a link to a Document whose ID override carries ImageDocumentEditor, with a FileName kept
 * alongside it. Both setters notify only on a change, and ToString returns the file name.
 */
using System;

using ObmeLor.Core;


namespace ObmeLor.Core
{
    public class ImageDocumentLink : EntityLink<Document>
    {
        #region Properties
        
        [Caption("")]
        [ImageDocumentEditor]
        public override System.Guid ID
        {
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
        /// _FileName has no initializer, so ToString returns null until a name is assigned, unlike
        /// DocumentLink, which starts with an empty string.
        /// </summary>
        private string _FileName;
        [SecondaryIndex]
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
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
        
        #endregion

        public override string ToString()
        {
            return FileName;
        }
    }
}
