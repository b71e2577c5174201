/*
 * Answers a ping with an empty result and touches no session or user state, so it only shows that
 * the connection and the handler pipeline respond.
 */
namespace ObmeLor.Rpc
{
    using Core;
    using API;

    public class RpcPingHandler : RpcCommandHandler<IRpcServer, RpcPingCommand, RpcPingParameters, RpcPingResult>
    {
        protected override RpcPingResult Execute(IRpcSession session, RpcPingParameters parameters, Logger logger)
        {
            return new RpcPingResult();
        }

        public RpcPingHandler(IRpcServer sender)
            : base(sender)
        {
        }
    }
}
