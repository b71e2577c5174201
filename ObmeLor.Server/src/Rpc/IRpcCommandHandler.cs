/*
 * Contract that runs an RPC command, turning session-bound parameter bytes into result bytes.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public interface IRpcCommandHandler
{
    byte[] Execute(IRpcSession session, byte[] parameters, Logger logger);
}
