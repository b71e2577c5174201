/*
 * Defines the link used to reference a Quote, carrying ID, Number, Title and Job, along with the
 * lookup used to choose a quote. The lookup shows only ID, Number and Title and sorts by Number in
 * descending order.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Number and Title sit beside the ID on the link, so they can be shown without reading the
    /// quote itself.
    /// </summary>
    public class QuoteLink : EntityLink<Quote>
    {

        private Guid _ID;
        [LookupEditor(typeof(Quote))]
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

        private string _Number;
        /// <summary>
        /// Number is hidden and read-only in the editor; it can only be filled in by code.
        /// </summary>
        [CodeEditor(Visible = Visible.No, Editable = Editable.No)]
        public string Number
        {
            get { return GetValue(ref _Number); }
            set
            {
                if (Equals(_Number, value))
                    return;
                var e = Number;
                SetValue(ref _Number, value);
                OnPropertyChanged(nameof(Number), e, Number);
            }
        }

        private string _Title;
        /// <summary>
        /// Title is visible but not editable on the link.
        /// </summary>
        [TextBoxEditor(Editable = Editable.No)]
        public string Title
        {
            get { return GetValue(ref _Title); }
            set
            {
                if (Equals(_Title, value))
                    return;
                var e = Title;
                SetValue(ref _Title, value);
                OnPropertyChanged(nameof(Title), e, Title);
            }
        }

        /// <summary>
        /// Job has no editor attribute, unlike the other members.
        /// </summary>
        private JobLink _Job;
        public JobLink Job
        {
            get { return GetValue(ref _Job); }
            set
            {
                if (Equals(_Job, value))
                    return;
                var e = Job;
                SetValue(ref _Job, value);
                OnPropertyChanged(nameof(Job), e, Job);
            }
        }
    }

    public class QuoteLookups : EntityLookup<Quote>
    {
        public override Columns<Quote> DefineColumns()
        {
            // Columns.None means only ID, Number and Title are loaded for the lookup. Job is not
            // among them.
            return Columns.None<Quote>()
                .Add(x => x.ID,
                     x => x.Number,
                     x => x.Title
                );
        }

        public override Filter<Quote> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Quote> DefineSortOrder()
        {
            // Number is a string, so if it is compared as text, descending order puts "900" above
            // "1000".
            return new SortOrder<Quote>(x => x.Number, SortDirection.Descending);
        }
    }
}
