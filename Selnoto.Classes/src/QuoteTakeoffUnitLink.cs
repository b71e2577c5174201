/*
 * Links to a QuoteTakeOffUnit by ID on top of DimensionUnitLink. Its lookup editor lists the
 * unit's code, description, quantity and dimension flags, formula and format, and the ID setter
 * raises a change event only on a new value.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteTakeOffUnitLink : DimensionUnitLink<QuoteTakeOffUnit>
    {
        private Guid _quoteTakeoffUnitLinkID;
        [LookupEditor(typeof(QuoteTakeOffUnit), "Code","Description", "HasQuantity", "HasLength", "HasWidth", "HasHeight", "HasWeight", "Formula", "Format")]
        public override Guid ID
        {
            get { return GetValue<Guid>(ref _quoteTakeoffUnitLinkID); }
            set
            {
                if (_quoteTakeoffUnitLinkID == value)
                    return;
                var oldValue = ID;
                SetValue(ref _quoteTakeoffUnitLinkID, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }
    }
}
