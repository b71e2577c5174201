/*
 * Activity link for timesheets: its ID is chosen from a combo filled by
 * TimeSheetActivityLookupGenerator, and the setter notifies, with old and new IDs, only when the
 * ID differs.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class TimeSheetActivityLink : BaseActivityLink
    {
        private Guid _id;

        [ComboLookupEditor(typeof(TimeSheetActivityLookupGenerator))]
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
