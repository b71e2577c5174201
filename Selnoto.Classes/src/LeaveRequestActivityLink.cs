/*
 * Activity link for leave requests: its ID is chosen from a combo filled by
 * LeaveRequestActivityLookupGenerator, and the setter notifies, with old and new IDs, only when
 * the ID differs.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LeaveRequestActivityLink : BaseActivityLink
    {
        private Guid _activityID;

        [ComboLookupEditor(typeof(LeaveRequestActivityLookupGenerator))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _activityID);
            set
            {
                if (_activityID == value) return;
                var oldValue = ID;
                SetValue(ref _activityID, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }
    }
}
