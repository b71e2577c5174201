/*
 * Defines a summed aggregate from Assignment rows onto a Kanban. Each Assignment whose Task.ID
 * equals the Kanban's ID contributes its Actual.Duration, and those durations are added into one
 * TimeSpan, which Kanban.ActualTime picks up through its Aggregate attribute.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KanbaAssignmentDuration: CoreAggregate<Kanban, Assignment, TimeSpan>
    {
        public override System.Linq.Expressions.Expression<Func<Assignment, TimeSpan>> Aggregate
        {
            get { return x => x.Actual.Duration; }
        }

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;


        public override System.Collections.Generic.Dictionary<System.Linq.Expressions.Expression<Func<Assignment, object>>, System.Linq.Expressions.Expression<Func<Kanban, object>>> Links
        {
            get
            {
                var result = new System.Collections.Generic.Dictionary<System.Linq.Expressions.Expression<Func<Assignment, object>>, System.Linq.Expressions.Expression<Func<Kanban, object>>>();
                // The key is the Assignment-side expression and the value is the Kanban-side
                // expression it must equal. This one pair is the only join between the two types.
                result.Add(Assignment => Assignment.Task.ID, Kanban => Kanban.ID);
                return result;
            }
        }

        
    }
}
