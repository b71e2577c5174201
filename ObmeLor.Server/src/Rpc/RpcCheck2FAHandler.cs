/*
 * Answers a two-factor check by asking the credentials cache whether the code matches the given
 * session ID, and returns only that valid or invalid flag without looking up or refreshing a user.
 */
namespace ObmeLor.Rpc
{
    using Core;
    using API;

    public class RpcCheck2FAHandler : RpcCommandHandler<IRpcServer, RpcCheck2FACommand, RpcCheck2FAParameters, RpcCheck2FAResult>
    {
        protected override RpcCheck2FAResult Execute(IRpcSession session, RpcCheck2FAParameters parameters, Logger logger)
        {
            var valid = CredentialsCache.ValidateCode(parameters.SessionId, parameters.Code);
            return new RpcCheck2FAResult
            {
                Valid = valid
            };
        }

        public RpcCheck2FAHandler(IRpcServer sender)
            : base(sender)
        {
        }
    }
}
