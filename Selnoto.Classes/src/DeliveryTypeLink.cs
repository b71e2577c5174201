/*
 * References a DeliveryType from another entity by its ID. It also carries a Description, which
 * lets the link satisfy IDeliveryType in the same way as the entity itself. Both setters skip
 * equal values, then report the old and new values read through the getter.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryTypeLink : EntityLink<DeliveryType>, IDeliveryType
    {
        private Guid _id;
        private string _description;

        [EditorSequence(1)]
        [LookupEditor(typeof(DeliveryType))]
        public override Guid ID
        {
            get { return GetValue<Guid>(typeof(Guid), ref _id, "ID"); }
            set
            {
                if (_id == value)
                    return;
                var old = ID;
                SetValue<Guid>(typeof(Guid), ref _id, "ID", value);
                var @new = ID;
                OnPropertyChanged("ID", old, @new);
            }
        }
        
        /// <summary>
        /// Description is second in the editor order, with editing hidden, so users of the editor
        /// only pick the ID.
        /// </summary>
        [EditorSequence(2)]
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(typeof(string), ref _description, "Description"); }
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue<string>(typeof(string), ref _description, "Description", value);
                var @new = Description;
                OnPropertyChanged("Description", old, @new);
            }
        }
    }
}
