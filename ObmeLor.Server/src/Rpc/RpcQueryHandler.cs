/*
 * Runs several keyed queries for one validated user in parallel, each on its own task with its own
 * store, and returns one table per query carrying the key from the request.
 */
namespace ObmeLor.Rpc
{
    using Core;
    using ObmeLor.API;
    using ObmeLor.Database;

    public class RpcQueryHandler : RpcCommandHandler<IRpcServer, RpcQueryCommand, RpcQueryParameters, RpcQueryResult>
    {
        protected override RpcQueryResult Execute(IRpcSession session, RpcQueryParameters parameters, Logger logger)
        {
            var user = CredentialsCache.ValidateAndRefresh(session.ID) ?? throw new RpcException("User not found in Credentials Cache!", RpcError.UserNotFound);

            var result = new RpcQueryResult();
            // The tasks are collected in an array in the order of parameters.Queries, so the
            // result tables keep that order.
            var tables = parameters.Queries.ToArray(query =>
            {
                return Task.Run(() =>
                {
                    var table = new RpcQueryTable
                    {
                        Key = query.Key
                    };
                    // A store is found inside each task rather than shared between tasks.
                    var store = DbFactory.FindStore(query.Type, user.ID, user.UserID, session.Platform, session.Version ?? "", logger);
                    table.Table = store.Query(query.Filter, query.Columns, query.Sort, query.Range);
                    return table;
                });
            });
            // WaitAll rethrows the failure of any query as an AggregateException, so a single
            // failing query fails the whole call, and the base handler reports it as
            // RpcError.Unknown.
            Task.WaitAll(tables);
            result.Tables = tables.ToArray(x => x.Result);
            return result;
        }

        public RpcQueryHandler(IRpcServer sender)
            : base(sender)
        {
        }
    }
}
