/*
 * Deletes entities of a type named by the client, selected by ID, for the validated user of the
 * session. The deletion goes through the store that DbFactory picks for that type, user, platform
 * and version.
 */
namespace ObmeLor.Rpc
{
    using System.Collections.Generic;
    using Core;
    using ObmeLor.API;
    using ObmeLor.Database;

    public class RpcDeleteHandler : RpcCommandHandler<IRpcServer, RpcDeleteCommand, RpcDeleteParameters, RpcDeleteResult>
    {
        public RpcDeleteHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcDeleteResult Execute(IRpcSession session, RpcDeleteParameters parameters, Logger logger)
        {
            // A session that the credentials cache does not know ends the call with
            // RpcError.UserNotFound before any store is looked up.
            var user = CredentialsCache.ValidateAndRefresh(session.ID) ?? throw new RpcException("User not found in Credentials Cache!", RpcError.UserNotFound);
            var store = DbFactory.FindStore(parameters.Type, user.ID, user.UserID, session.Platform, session.Version ?? "", logger);
            var entities = new List<Entity>();
            foreach (var item in parameters.IDs)
            {
                // Each ID becomes a bare instance of parameters.Type with only its ID set and
                // CommitChanges called on it; the store receives these stubs rather than loaded
                // records.
                var entity = (Activator.CreateInstance(parameters.Type) as Entity)!;
                entity.ID = item;
                entity.CommitChanges();
                entities.Add(entity);
            }

            store.Delete(entities, parameters.AuditNote);

            // The flag is true only when the deleted type is User.
            CredentialsCache.Refresh(parameters.Type == typeof(User));
            return new RpcDeleteResult();
        }
    }
}
