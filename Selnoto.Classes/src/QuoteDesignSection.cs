/*
 * Defines a quote design section with a description, the link used to reference one, and the
 * lookup that lists sections. QuoteDesignItem.Section holds the link, and the link's ID is edited
 * through a lookup of QuoteDesignSection records.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class QuoteDesignSection : Entity, IRemotable, IPersistent, ILicense<QuotesManagementLicense>
    {
        private string description;
        [TextBoxEditor(Visible = Visible.Default)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
    }

    public class QuoteDesignSectionLink : EntityLink<QuoteDesignSection>, IQuoteDesignSection
    {
        private Guid id;
        
        [LookupEditor(typeof(QuoteDesignSection))]
        public override Guid ID
        {
            get => GetValue(ref id);
            set => SetValue(ref id, value);
        }

        private string description;

        /// <summary>
        /// The link's Description is displayed but not editable, whereas the section's own
        /// Description has no such restriction.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
    }

    public class QuoteDesignSectionLookups : EntityLookup<QuoteDesignSection>
    {
        /// <summary>
        /// Extends the base lookup columns with Description, which DefineSortOrder also uses as its
        /// ascending sort key.
        /// </summary>
        public override Columns<QuoteDesignSection> DefineColumns()
        {
            return base.DefineColumns()
                .Add(x => x.Description);
        }

        public override Filter<QuoteDesignSection> DefineFilter()
        {
            return null;
        }

        public override SortOrder<QuoteDesignSection> DefineSortOrder()
        {
            return new SortOrder<QuoteDesignSection>(x => x.Description, SortDirection.Ascending);
        }
    }

}
