/*
 * Reference to a single bill line, holding its ID and a link to its parent bill; each setter
 * stores the value only when it differs and then reports the change.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{	
	public class BillLineLink : EntityLink<BillLine>
	{
        private Guid _ID;
        private BillLink _Bill;

        [PopupEditor(typeof(BillLine), new string[] { })]
        public override Guid ID { 
            get { return GetValue<Guid>(typeof(Guid), ref _ID, nameof(ID)); } 
            set 
            {
                if (_ID != value)
                {
                    // Read through the getter before SetValue overwrites the field, so the change
                    // notification carries the old value alongside the new one.
                    Object previous = ID;
                    SetValue<Guid>(typeof(Guid), ref _ID, "ID", value);
                    OnPropertyChanged(nameof(ID), previous, ID);
                }
            }
        }

        [RequiredColumn]
        public BillLink Bill
        {
            get { return GetValue<BillLink>(typeof(BillLink), ref _Bill, nameof(Bill)); }
            set
            {
                // The static Equals copes with null on either side, so clearing or first assigning
                // the bill does not throw.
                if (!Equals(_Bill, value))
                {
                    Object previous = Bill;
                    SetValue(typeof(BillLink), ref _Bill, nameof(Bill), value);
                    OnPropertyChanged(nameof(Bill), previous, Bill);
                }
            }
        }
	}	
}
