using System;
using H.Pipes;
using H.Pipes.Args;
using Newtonsoft.Json;
using ObmeLor.Formatters;
using ObmeLor.Integration.Logikal;

namespace PRSLogikal;

/// <summary>
/// Serves the pipe named by LogikalPipe.Name(): each LogikalMessage from the desktop goes to the
/// matching LogikalServer method, and the reply goes back under the request's ID.
/// </summary>
public class LogikalListener
{
    /// <summary>
    /// Must be set before a message arrives. Otherwise every dispatched call throws and is answered
    /// with ERROR.
    /// </summary>
    public LogikalServer Server { get; set; }

    public event LogikalLogEvent? Log;

    /// <summary>
    /// Raised when the desktop closes its end of the pipe.
    /// </summary>
    public event EventHandler? Disconnecting;

    private PipeServer<LogikalMessage>? _pipe;

    private void DoLog(string message) => Log?.Invoke(this, new LogikalLogArguments(message));

    public void Start()
    {
        // CoreFormatter frames the messages, so the desktop end has to use the same formatter and
        // pipe name.
        _pipe = new PipeServer<LogikalMessage>(LogikalPipe.Name(), new CoreFormatter<LogikalMessage>());
        _pipe.ClientConnected += (o, e) => DoLog($"Client connected to [{e.Connection.PipeName}]");
        _pipe.ClientDisconnected += (o, e) =>
        {
            DoLog($"Client disconnected from [{e.Connection.PipeName}]");
            // Disconnecting is raised after the log line, on every client disconnect.
            Disconnecting?.Invoke(this, EventArgs.Empty);
        };
        _pipe.ExceptionOccurred += (o, e) => DoLog($"Pipe error: {e.Exception.Message}");
        _pipe.MessageReceived += Pipe_MessageReceived;
        // Blocks until the pipe is listening, so "Listening" is logged only once the server is up.
        _pipe.StartAsync().Wait();
        DoLog($"Listening on [{_pipe.PipeName}]");
    }

    public void Stop()
    {
        // Waits for disposal to finish. Calling it before Start, or twice, does nothing.
        _pipe?.DisposeAsync().AsTask().Wait();
        _pipe = null;
    }

    private void Pipe_MessageReceived(object? sender, ConnectionMessageEventArgs<LogikalMessage> e)
    {
        var message = e.Message!;
        LogikalResponse response;
        // Any failure, including a bad payload in Read, still produces a reply under the request's
        // ID, so the desktop is never left waiting.
        try
        {
            response = Dispatch(message);
        }
        catch (Exception exception)
        {
            response = new LogikalErrorResponse { Status = LogikalStatus.ERROR, Message = exception.Message };
        }
        DoLog($"{message.Method}: {response}");
        // The reply is written synchronously, so the next message on this connection waits for it.
        e.Connection.WriteAsync(response.ToMessage(message.ID)).Wait();
    }

    /// <summary>
    /// Methods not listed here get BadRequest rather than an exception.
    /// </summary>
    private LogikalResponse Dispatch(LogikalMessage message) => message.Method switch
    {
        LogikalMethod.Connect => Server.Connect(Read<LogikalConnectRequest>(message)),
        LogikalMethod.Disconnect => Server.Disconnect(),
        LogikalMethod.Login => Server.Login(Read<LogikalLoginRequest>(message)),
        LogikalMethod.Logout => Server.Logout(),
        LogikalMethod.ProjectCentres => Server.GetProjectCentres(Read<LogikalProjectCentresRequest>(message)),
        LogikalMethod.Projects => Server.GetProjects(Read<LogikalProjectsRequest>(message)),
        LogikalMethod.Project => Server.GetProject(Read<LogikalProjectRequest>(message)),
        LogikalMethod.Phases => Server.GetPhases(Read<LogikalPhasesRequest>(message)),
        LogikalMethod.ElevationSummary => Server.GetElevationSummaries(Read<LogikalElevationSummaryRequest>(message)),
        LogikalMethod.BOM => Server.GetBillOfMaterials(Read<LogikalBOMRequest>(message)),
        LogikalMethod.ElevationDetail => Server.GetElevationDetails(Read<LogikalElevationDetailRequest>(message)),
        _ => new LogikalErrorResponse { Status = LogikalStatus.BadRequest, Message = $"Unsupported method [{message.Method}]" }
    };

    /// <summary>
    /// The payload is JSON for the request type of that method. A mismatched payload throws inside
    /// Dispatch.
    /// </summary>
    private static T Read<T>(LogikalMessage message) => JsonConvert.DeserializeObject<T>(message.Payload)!;
}
