/*
 * Counts DeliveryDocument rows per Delivery by counting document IDs. Each document is tied to a
 * delivery when its Entity.ID equals that delivery's ID.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;

public class DeliveryDocumentCount : CoreAggregate<Delivery, DeliveryDocument, Guid>
{
    public override Expression<Func<DeliveryDocument, Guid>> Aggregate => DeliveryDocument => DeliveryDocument.ID;

    public override AggregateCalculation Calculation => AggregateCalculation.Count;

    /// <summary>
    /// For example, a delivery with three documents whose Entity.ID equals its ID gets a count of
    /// 3.
    /// </summary>
    public override Dictionary<Expression<Func<DeliveryDocument, object>>, Expression<Func<Delivery, object>>>
        Links =>
        new()
        {
            { DeliveryDocument => DeliveryDocument.Entity.ID, Delivery => Delivery.ID }
        };
}
