/*
 * Defines a sequenced item placed in a section of a quote design, optionally tied to a takeoff.
 * Its nested lookup narrows the takeoffs offered for Takeoff to those of the same quote as the
 * item's design, reading that quote ID through Design.Quote.ID.
 */
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<QuoteDesign>), CanEdit = typeof(CanEdit<QuoteDesign>), CanDelete = typeof(CanEdit<QuoteDesign>))]
    public class QuoteDesignItem : Entity, IRemotable, IPersistent, ISequenceable, ILicense<QuotesManagementLicense>
    {
        private QuoteDesignLink design;

        /// <summary>
        /// Design is hidden from editing by NullEditor and declared SetNull on delete, while
        /// Section uses Cascade.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public QuoteDesignLink Design
        {
            get => GetValue(ref design);
            set => SetValue(ref design, value);
        }

        private QuoteTakeoffLink takeoff;
        [EntityRelationship(DeleteAction.SetNull)]
        [Editable(Editable.Hidden)]
        [LookupDefinition(typeof(QuoteTakeoffLookup))]
        public QuoteTakeoffLink Takeoff
        {
            get => GetValue(ref takeoff);
            set => SetValue(ref takeoff, value);
        }
        
        private QuoteDesignSectionLink section;
        
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteDesignSectionLink Section
        {
            get => GetValue(ref section);
            set => SetValue(ref section, value);
        }
        
        private long sequence;
        
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref sequence);
            set => SetValue(ref sequence, value);
        }

        private class QuoteTakeoffLookup : LookupDefinitionGenerator<QuoteTakeoff, QuoteDesignItem>
        {
            public override Filter<QuoteTakeoff> DefineFilter(QuoteDesignItem[] items)
            {
                // With a non-empty array, only the first item's design quote is used, so takeoffs
                // are matched to one quote even when several items are passed. Null or empty input
                // falls back to the default QuoteTakeoff filter.
                if (items is not null && items.Any())
                {
                    return FilterBuilder.IsEqualTo(Filter<QuoteTakeoff>.Where(x => x.Quote.ID), items.First().Design.Quote.ID);
                }
                return LookupFactory.DefineFilter<QuoteTakeoff>();
            }

            /// <summary>
            /// Names Design.Quote.ID, the only item field that DefineFilter reads.
            /// </summary>
            public override Columns<QuoteDesignItem> DefineFilterColumns()
            {
                return Columns.None<QuoteDesignItem>()
                    .Add(x => x.Design.Quote.ID);
            }
        }
    }
}
