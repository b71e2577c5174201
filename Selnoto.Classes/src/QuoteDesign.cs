/*
 * Defines a design entity that belongs to a quote, together with an aggregate that fills in the
 * design's Size. QuoteDesignSize joins design items to their design on Design.ID equal to ID, and
 * sums each item's Takeoff.Dimensions.Value. The Aggregate attribute on Size names QuoteDesignSize
 * as the source of that value.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class QuoteDesignSize : CoreAggregate<QuoteDesign, QuoteDesignItem, double>
    {
        /// <summary>
        /// For example, two items with dimension values of 2 and 3.5 give the design a Size of 5.5.
        /// </summary>
        public override System.Linq.Expressions.Expression<Func<QuoteDesignItem, double>> Aggregate => QuoteDesignItem => QuoteDesignItem.Takeoff.Dimensions.Value;
        public override Dictionary<System.Linq.Expressions.Expression<Func<QuoteDesignItem, object>>, System.Linq.Expressions.Expression<Func<QuoteDesign, object>>> Links => new Dictionary<System.Linq.Expressions.Expression<Func<QuoteDesignItem, object>>, System.Linq.Expressions.Expression<Func<QuoteDesign, object>>>
        {
            {QuoteDesignItem => QuoteDesignItem.Design.ID, QuoteDesign => QuoteDesign.ID }
        };
        public override AggregateCalculation Calculation => AggregateCalculation.Sum;
    }

    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<Quote>), CanEdit = typeof(CanEdit<Quote>),  CanDelete =  typeof(CanEdit<Quote>))]
    public class QuoteDesign : Entity, IRemotable, IPersistent, IQuoteDesign, ILicense<QuotesManagementLicense>, IOneToMany<Quote>
    {
        
        private QuoteLink iQuote;

        /// <summary>
        /// Marked Cascade against the owning quote.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        public QuoteLink Quote
        {
            get => GetValue(ref iQuote);
            set => SetValue(ref iQuote, value);
        }
        
        private string iDescription;

        [TextBoxEditor(Visible = Visible.Hidden)]
        [EditorSequence(1)]
        public string Description
        {
            get => GetValue(ref iDescription);
            set => SetValue(ref iDescription, value);
        }

        private double iSize;
        
        /// <summary>
        /// The aggregate supplies this value, so the editor shows it as disabled, and only
        /// optionally visible.
        /// </summary>
        [Aggregate(typeof(QuoteDesignSize))]
        [DoubleEditor(Visible = Visible.Optional, Editable = Editable.Disabled)]
        [EditorSequence(2)]
        public double Size
        {
            get => GetValue(ref iSize);
            set => SetValue(ref iSize, value);
        }

        private long iSequence;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref iSequence);
            set => SetValue(ref iSequence, value);
        }
    }
}
