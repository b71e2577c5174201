// Stand-in for H.Pipes.AccessControl (package not served here): the pipe's access rules, applied where
// the system has them (Windows) when the server creates its pipe instances.
using System.IO.Pipes;

namespace H.Pipes.AccessControl;

public static class PipeServerExtensions
{
    public static void SetPipeSecurity<T>(this PipeServer<T> server, PipeSecurity pipeSecurity) => server.PipeSecurity = pipeSecurity;
}
