/*
 * Links to one QuoteTakeoff by ID and bundles with it a description, a QuoteTakeOffDimensions
 * holding the sizes and a QuoteTakeOffFactorLink naming the factor. The nested dimensions and
 * factor use NullEditor here. Each setter compares with the stored field first. On a change it
 * reads the old value, stores the new one and raises OnPropertyChanged with both.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteTakeoffLink : EntityLink<QuoteTakeoff>, IQuoteTakeoff
    {
        private Guid _quoteTakeoffLinkID;
        /// <summary>
        /// The ID is picked through a lookup editor over QuoteTakeoff records.
        /// </summary>
        [LookupEditor(typeof(QuoteTakeoff))]
        public override Guid ID
        {
            get { return GetValue<Guid>(ref _quoteTakeoffLinkID); }
            set
            {
                if (_quoteTakeoffLinkID == value)
                    return;
                var oldValue = ID;
                SetValue(ref _quoteTakeoffLinkID, value);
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
        
        private QuoteTakeOffDimensions _dimensions;
        [NullEditor]
        public QuoteTakeOffDimensions Dimensions
        {
            get { return GetValue<QuoteTakeOffDimensions>(ref _dimensions); }
            set
            {
                // Replacing Dimensions raises one event for the whole object, while edits to its
                // individual sizes raise events on that object instead.
                if (Equals(_dimensions, value))
                    return;
                var oldValue = Dimensions;
                SetValue(ref _dimensions, value);
                OnPropertyChanged(nameof(Dimensions), oldValue, Dimensions);
            }
        }
        
        private QuoteTakeOffFactorLink _quoteTakeoffFactor;
        [NullEditor]
        public QuoteTakeOffFactorLink Factor
        {
            get { return GetValue<QuoteTakeOffFactorLink>(ref _quoteTakeoffFactor); }
            set
            {
                if (Equals(_quoteTakeoffFactor, value))
                    return;
                var oldValue = Factor;
                SetValue(ref _quoteTakeoffFactor, value);
                OnPropertyChanged(nameof(Factor), oldValue, Factor);
            }
        }
    }
}
