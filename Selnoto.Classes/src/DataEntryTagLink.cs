/*
 * Reference to a DataEntryTag that holds the tag's ID along with its Name and AppliesTo values,
 * which the editor attributes show but do not let the user change. Every setter compares with the
 * current value first, so only real changes raise notifications with the old and new values.
 */
namespace Selnoto.Classes
{
    using ObmeLor.Core;
    using System;
    
    public class DataEntryTagLink : EntityLink<DataEntryTag>, IDataEntryTag
    {
        private Guid _id;

        /// <summary>
        /// The ID is the only field picked through a lookup editor over DataEntryTag.
        /// </summary>
        [LookupEditor(typeof(DataEntryTag))]
        public override Guid ID
        {
            get => GetValue(ref this._id);
            set
            {
                if (this._id == value)
                    return;
                var id1 = this.ID;
                this.SetValue(ref this._id, value);
                this.OnPropertyChanged("ID", id1, this.ID);
            }
        }

        private string _name;
        
        [TextBoxEditor(Editable = Editable.Disabled)]
        public string Name
        {
            get => GetValue(ref _name);
            set
            {
                // The comparison is ordinal, so a change only in case, such as "Box" to "box",
                // still counts as a change and raises a notification.
                if (string.Equals(_name, value, StringComparison.Ordinal))
                    return;
                var oldValue = this.Name;
                this.SetValue(ref this._name, value);
                this.OnPropertyChanged("Name", oldValue, this.Name);
            }
        }

        private string _appliesTo;

        /// <summary>
        /// The choices come from PropertyClassLookups, but the field is disabled for editing like
        /// Name.
        /// </summary>
        [ComboLookupEditor(typeof(PropertyClassLookups), Editable = Editable.Disabled)]
        public string AppliesTo
        {
            get => GetValue(ref _appliesTo);
            set
            {
                if (string.Equals(_appliesTo, value, StringComparison.Ordinal))
                    return;
                var oldValue = AppliesTo;
                SetValue(ref _appliesTo, value);
                OnPropertyChanged("AppliesTo", oldValue, AppliesTo);
            }
        }
    }
}
