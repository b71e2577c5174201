/*
 * Counts Login records for each User: the ID of each Login is counted, and a login is matched to a
 * user where Login.User.ID equals User.ID.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public class LoginCount: CoreAggregate<User,Login,Guid>
    {
        public override Expression<Func<Login, Guid>> Aggregate => (Login) => Login.ID;

        public override AggregateCalculation Calculation => AggregateCalculation.Count;

        public override Dictionary<Expression<Func<Login, object>>, Expression<Func<User, object>>> Links => new()
        {
            { Login => Login.User.ID, User => User.ID }
        };
    }
}
