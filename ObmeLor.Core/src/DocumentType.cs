/*
 * Defines a persistent document type identified by a code and a description, each with a setter
 * that stores the value and notifies only when the text changes.
 */
using System.ComponentModel;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    public class DocumentType : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
    {
        #region Properties
        
        
        private string _Code;
        /// <summary>
        /// The setter itself does no uniqueness check, so any string, including null or a
        /// duplicate, is accepted here.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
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
        /// <summary>
        /// There is no initializer, so Description is null until it is set.
        /// </summary>
        [TextBoxEditor]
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
