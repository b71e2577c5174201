/*
 * Defines a link to a DocumentType that holds the linked ID together with Code and Description
 * fields named like DocumentType's own. The ID override carries a LookupEditor over DocumentType
 * and, like the other properties, notifies only when its value changes.
 */
using System;

using System.ComponentModel;
using ObmeLor.Core;


namespace ObmeLor.Core
{
    public class DocumentTypeLink : EntityLink<DocumentType>
    {
        #region Properties
        
        [LookupEditor(typeof(DocumentType))]
        public override System.Guid ID
        {
            get => field;
            set
            {
                // Guid != compares by value, so reassigning the current ID is ignored and raises
                // no notification.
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
        /// Code and Description start as null. They are plain stored strings, and this class does
        /// not fill them from the linked DocumentType.
        /// </summary>
        private string _Code;
        [CodeEditor(Visible = Visible.Default)]
        public string Code
        {
            get
            {
                return _Code;
            }
            set
            {
                if (_Code != value)
                {
                    var _old = Code;
                    _Code = value;
                    var _new = Code;
                    OnPropertyChanged("Code", _old, _new);
                }
            }
        }
        
        
        private string _Description;
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                if (_Description != value)
                {
                    var _old = Description;
                    _Description = value;
                    var _new = Description;
                    OnPropertyChanged("Description", _old, _new);
                }
            }
        }
        
        #endregion
    }
}
