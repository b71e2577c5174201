/*
 * Refers to a Payment by ID and carries a copy of its Date for display. ID is chosen through a
 * popup editor over Payment, while Date is shown read-only. Each setter skips an unchanged value;
 * otherwise it stores the value and raises one change event.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public class PaymentLink : EntityLink<Payment>
    {
        private Guid FID;

        [PopupEditor(typeof(Payment))]
        public override Guid ID
        {
            get { return GetValue(typeof(Guid), ref FID); }
            set
            {
                if (FID == value)
                    return;
                var oldValue = ID;
                SetValue(typeof(Guid), ref FID, value);
                var newValue = ID;
                FirePropertyChanged(nameof(ID), oldValue, newValue);
            }
        }

        private DateTime FDate;
        [DateEditor(Editable = Editable.ReadOnly)]
        public DateTime Date
        {
            get { return GetValue(typeof(DateTime), ref FDate); }
            set
            {
                if (DateTime.Equals(FDate, value))
                    return;
                var oldValue = Date;
                SetValue(typeof(DateTime), ref FDate, value);
                var newValue = Date;
                FirePropertyChanged(nameof(Date), oldValue, newValue);
            }
        }
    }
}
