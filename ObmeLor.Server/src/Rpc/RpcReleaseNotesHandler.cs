/*
 * Returns the release notes text read by UpdateData. A missing file makes File.ReadAllText throw,
 * and the base handler reports that as RpcError.Unknown.
 */
namespace ObmeLor.Rpc
{
    using ObmeLor.Core;
    using ObmeLor.Server;

    public class RpcReleaseNotesHandler : RpcCommandHandler<IRpcServer, RpcReleaseNotesCommand, RpcReleaseNotesParameters, RpcReleaseNotesResult>
    {
        public RpcReleaseNotesHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcReleaseNotesResult Execute(IRpcSession session, RpcReleaseNotesParameters parameters, Logger logger)
        {
            var result = new RpcReleaseNotesResult
            {
                ReleaseNotes = UpdateData.GetReleaseNotes()
            };
            return result;
        }
    }
}
