/*
 * Two handlers serve the update installer from UpdateData. One returns the whole file in a single
 * result. The other returns a slice at an offset and length chosen by the caller, together with
 * the file's total length, so the file can be fetched piece by piece.
 */
namespace ObmeLor.Rpc
{
    using ObmeLor.Server;

    public class RpcInstallerHandler : RpcCommandHandler<IRpcServer, RpcInstallerCommand, RpcInstallerParameters, RpcInstallerResult>
    {
        public RpcInstallerHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcInstallerResult Execute(IRpcSession session, RpcInstallerParameters parameters, Core.Logger logger)
        {
            var result = new RpcInstallerResult
            {
                Installer = UpdateData.GetUpdateInstaller()
            };
            return result;
        }
    }

    public class RpcInstallerChunkHandler : RpcCommandHandler<IRpcServer, RpcInstallerChunkCommand, RpcInstallerChunkParameters, RpcInstallerChunkResult>
    {
        public RpcInstallerChunkHandler(IRpcServer sender)
            : base(sender)
        {
        }

        protected override RpcInstallerChunkResult Execute(IRpcSession session, RpcInstallerChunkParameters parameters, Core.Logger logger)
        {
            var result = new RpcInstallerChunkResult
            {
                TotalLength = UpdateData.GetUpdateInstallerLength(),
                Chunk = UpdateData.GetUpdateInstallerChunk(parameters.Offset, parameters.Length)
            };
            return result;
        }
    }
}
