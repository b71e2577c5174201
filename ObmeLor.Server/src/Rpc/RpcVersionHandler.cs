/*
 * Returns the update version text from UpdateData. A missing version file makes the read throw,
 * and the base handler reports that as RpcError.Unknown.
 */
namespace ObmeLor.Rpc
{
    using ObmeLor.Core;
    using ObmeLor.Server;

    public class RpcVersionHandler : RpcCommandHandler<IRpcServer, RpcVersionCommand, RpcVersionParameters, RpcVersionResult>
    {
        public RpcVersionHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcVersionResult Execute(IRpcSession session, RpcVersionParameters parameters, Logger logger)
        {
            var result = new RpcVersionResult
            {
                Version = UpdateData.GetUpdateVersion()
            };
            return result;
        }
    }
}
