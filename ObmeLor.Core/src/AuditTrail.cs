/*
 * Defines a persistent audit record that ties a user string, a note and a timestamp to the Guid of
 * another entity. Every setter follows one pattern: compare with the stored value, store the new
 * one, then pass the old and new values to OnPropertyChanged, so a notification fires only on a
 * real change. The class is marked UserTracking(false), where the other entities in this set pass
 * typeof(User).
 */
using System;

using ObmeLor.Core;

namespace ObmeLor.Core
{
    [UserTracking(false)]
    public class AuditTrail : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        #region Properties
        
        
        /// <summary>
        /// Guid compares by value, so assigning the id that is already stored raises no
        /// notification.
        /// </summary>
        private System.Guid _EntityID;
        [SecondaryIndex]
        [NullEditor]
        public System.Guid EntityID
        {
            get
            {
                return _EntityID;
            }
            set
            {
                if (_EntityID != value)
                {
                    var _old = EntityID;
                    _EntityID = value;
                    var _new = EntityID;
                    OnPropertyChanged("EntityID", _old, _new);
                }
            }
        }
        
        
        private System.DateTime _Timestamp;
        [EditorSequence(1)]
        [TimestampEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
        public System.DateTime Timestamp
        {
            get
            {
                return _Timestamp;
            }
            set
            {
                // DateTime.Equals compares ticks only and ignores Kind, so replacing a Local value
                // with a Utc value of the same ticks counts as no change.
                if (!_Timestamp.Equals(value))
                {
                    var _old = Timestamp;
                    _Timestamp = value;
                    var _new = Timestamp;
                    OnPropertyChanged("Timestamp", _old, _new);
                }
            }
        }
        
        
        private string _User;
        [EditorSequence(2)]
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
        public string User
        {
            get
            {
                return _User;
            }
            set
            {
                // String != compares the text ordinally, so an equal string is ignored, while null
                // to "" counts as a change.
                if (_User != value)
                {
                    var _old = User;
                    _User = value;
                    var _new = User;
                    OnPropertyChanged("User", _old, _new);
                }
            }
        }
        
        
        private string _Note;
        [EditorSequence(3)]
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
        public string Note
        {
            get
            {
                return _Note;
            }
            set
            {
                if (_Note != value)
                {
                    var _old = Note;
                    _Note = value;
                    var _new = Note;
                    OnPropertyChanged("Note", _old, _new);
                }
            }
        }
        
        #endregion
    }
}
