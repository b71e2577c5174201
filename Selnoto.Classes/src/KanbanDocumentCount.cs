/*
 * Defines an aggregate that counts KanbanDocument IDs for each Kanban. A document is joined to a
 * kanban where KanbanDocument.Entity.ID equals Kanban.ID.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KanbanDocumentCount : CoreAggregate<Kanban, KanbanDocument, Guid>
    {
        public override Expression<Func<KanbanDocument, Guid>> Aggregate => KanbanDocument => KanbanDocument.ID;

        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        /// <summary>
        /// Links pairs the document field with the kanban field it must match. Because it is an
        /// expression-bodied property, a new dictionary is built on every read.
        /// </summary>
        public override Dictionary<Expression<Func<KanbanDocument, object>>, Expression<Func<Kanban, object>>> Links =>
            new Dictionary<Expression<Func<KanbanDocument, object>>, Expression<Func<Kanban, object>>>()
                { { KanbanDocument => KanbanDocument.Entity.ID, Kanban => Kanban.ID } };
    }
}
