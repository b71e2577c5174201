/*
 * Returns server details without checking the user of the session: the color scheme, logo, server
 * version, whether the owning server's transport is secure, the REST and RPC ports, and the
 * database ID.
 */
namespace ObmeLor.Rpc
{
    using ObmeLor.Clients;
    using ObmeLor.Core;
    using ObmeLor.Database;

    public class RpcInfoHandler : RpcCommandHandler<IRpcServer, RpcInfoCommand, RpcInfoParameters, RpcInfoResult>
    {
        protected override RpcInfoResult Execute(IRpcSession session, RpcInfoParameters parameters, Logger logger)
        {
            var result = new RpcInfoResult
            {
                Info = new DatabaseInfo(DbFactory.ColorScheme, DbFactory.Logo, CoreUtils.GetVersion(), (Sender).IsSecure(), DbFactory.RestPort, DbFactory.RPCPort, DbFactory.ID)
            };
            return result;
        }

        public RpcInfoHandler(IRpcServer sender)
            : base(sender)
        {
        }
    }
}
