/*
 * Defines a second activity link whose ID is edited with a code popup over Activity instead of the
 * lookup editor used by ActivityLink, passing that editor an empty string array.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class AssignmentActivityLink : BaseActivityLink
    {
        private Guid _ID;
        [CodePopupEditor(typeof(Activity), new string[] { })]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set
            {
                if (_ID != value)
                {
                    var _oldValue = ID;
                    SetValue(ref _ID, value);
                    OnPropertyChanged("ID", _oldValue, ID);
                }
            }
        }
    }
}
