/*
 * Declares the quote's digital form type. It is a fixed entity form bound to Quote and QuoteLink,
 * with view, edit and delete rights taken from Quote, together with a link type that points to one
 * form by ID.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>), CanDelete = typeof(CanEdit<Quote>))]
    public class QuoteForm : FixedEntityForm<Quote, QuoteLink, QuoteForm>, IDigitalForm<Quote>, ILicense<QuotesManagementLicense>
    {
        public override string AutoIncrementPrefix()
        {
            // This fixed string is the form's auto-increment prefix.
            return "QF";
        }
    }

    public class QuoteFormLink : EntityLink<QuoteForm>
    {

        private Guid _ID;
        /// <summary>
        /// The LookupEditor offers QuoteForm records as the choices for this ID.
        /// </summary>
        [LookupEditor(typeof(QuoteForm))]
        public override Guid ID
        {
            get { return GetValue(ref _ID); }
            set
            {
                if (_ID == value)
                    return;
                var e = ID;
                SetValue(ref _ID, value);
                OnPropertyChanged(nameof(ID), e, ID);
            }
        }
    }
}
