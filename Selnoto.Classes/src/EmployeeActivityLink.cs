/*
 * Activity link whose ID is picked from a combo filled by EmployeeActivityLookupGenerator; the
 * setter notifies only when the ID actually changes, passing the old and new IDs.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeActivityLink : BaseActivityLink
    {
        private Guid _id;

        [ComboLookupEditor(typeof(EmployeeActivityLookupGenerator))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _id);
            set
            {
                if (_id == value) return;
                var oldValue = ID;
                SetValue(ref _id, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }
    }
}
