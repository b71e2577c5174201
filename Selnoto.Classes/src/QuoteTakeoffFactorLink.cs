/*
 * References one QuoteTakeoffFactor by ID and carries its own Description and Factor fields
 * alongside that ID, both hidden and read-only in the editor. The ID is picked through a lookup
 * editor over QuoteTakeoffFactor. Each setter raises OnPropertyChanged with the old and new values
 * only when the value differs.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteTakeOffFactorLink : EntityLink<QuoteTakeoffFactor>, IQuoteTakeoffFactor
    {  
        private Guid _quoteTakeoffFactorID;
        [LookupEditor(typeof(QuoteTakeoffFactor))]
        public override Guid ID
        {
            get { return GetValue<Guid>(ref _quoteTakeoffFactorID); }
            set
            {
                // Guid comparison is by value, so assigning the same ID again, Guid.Empty
                // included, does nothing.
                if (_quoteTakeoffFactorID == value)
                    return;
                var oldValue = ID;
                SetValue(ref _quoteTakeoffFactorID, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        private string _description;
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(ref _description); }
            set
            {
                if (string.Equals(_description, value))
                    return;
                var oldValue = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), oldValue, Description);
            }
        }
        
        private double _factor;
        [DoubleEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public double Factor
        {
            get { return GetValue<double>(ref _factor); }
            set
            {
                // Equality is exact on doubles. For example, 0.1 + 0.2 is not equal to 0.3, so
                // storing one after the other raises an event.
                if (_factor == value)
                    return;
                var oldValue = Factor;
                SetValue(ref _factor, value);
                OnPropertyChanged(nameof(Factor), oldValue, Factor);
            }
        }
    }
}
