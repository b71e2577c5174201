/*
 * Defines a link to a stock movement that holds only its ID, hidden from editors by NullEditor.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class StockMovementLink : EntityLink<StockMovement>
    {
        private Guid _id;

        [NullEditor]
        public override Guid ID
        {
            get { return GetValue<Guid>(ref _id); }
            set { if (_id == value) return; var was = ID; SetValue<Guid>(ref _id, value); var now = ID; OnPropertyChanged("ID", was, now); }
        }
    }
}
