/*
 * Counts, for each CostSheet, the CostSheetDocument rows linked to it. A document matches when its
 * Entity.ID equals the cost sheet's ID, and each matching document ID adds one.
 */
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
  
    public class CostSheetDocumentCount : CoreAggregate<CostSheet, CostSheetDocument, Guid>
    {
        public override Expression<Func<CostSheetDocument, Guid>> Aggregate => x => x.ID;

        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        public override Dictionary<Expression<Func<CostSheetDocument, object>>, Expression<Func<CostSheet, object>>> Links => new()
        {
            {CostSheetDocument => CostSheetDocument.Entity.ID, Delivery => Delivery.ID}
        };
    }
}
