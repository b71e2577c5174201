using ObmeLor.Core;

namespace ObmeLor.Rpc;

/// <summary>
/// A basic interface for an RPC server.
/// </summary>
public interface IRpcServer
{
    /// <summary>
    /// Functionality to start the server instance.
    /// </summary>
    public void Start();
    /// <summary>
    /// Functionality to stop the server instance.
    /// </summary>
    public void Stop();
    /// <summary>
    /// Log handler for writing logs to.
    /// </summary>
    public event LogEvent? OnLog;
    /// <summary>
    /// Determine if the server runs on HTTPS.
    /// </summary>
    public bool IsSecure();
}
