/*
 * Provides a link to a Receipt that holds its own ID and date, with the ID picked through a popup
 * editor over receipts. ReceiptLookups lists receipts by ID, date, type description and total, in
 * date order.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ReceiptLink : EntityLink<Receipt>
    {

        private Guid id;

        [PopupEditor(typeof(Receipt))]
        public override Guid ID
        {
            get => GetValue(ref id);
            set
            {
                // Guid equality means that reassigning the same ID raises no event.
                if (id == value)
                    return;
                var oldValue = ID;
                SetValue(ref id, value);
                var newValue = ID;

                OnPropertyChanged(nameof(ID), oldValue, newValue);
            }
        }

        private DateTime date;

        /// <summary>
        /// The date is shown in the link's editor but cannot be edited there.
        /// </summary>
        [DateEditor(Editable = Editable.Hidden)]
        public DateTime Date
        {
            get => GetValue(ref date);
            set
            {
                if (DateTime.Equals(date, value))
                    return;

                var oldValue = Date;
                SetValue(ref date, value);
                var newValue = Date;

                OnPropertyChanged(nameof(Date), oldValue, newValue);
            }
        }

    }

    public class ReceiptLookups : EntityLookup<Receipt>
    {
        public override Columns<Receipt> DefineColumns()
        {
            return Columns.None<Receipt>()
                .Add(
                     x => x.ID,
                     x => x.Date,
                     x => x.ReceiptType.Description,
                     x => x.Total
                );
        }

        public override Filter<Receipt> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Receipt> DefineSortOrder()
        {
            // Receipts on the same date are ordered by their type's description, both keys
            // ascending.
            return new SortOrder<Receipt>( x => x.Date, SortDirection.Ascending ).ThenBy( x => x.ReceiptType.Description, SortDirection.Ascending );
        }
    }
}
