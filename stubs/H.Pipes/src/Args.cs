// Stand-in for H.Pipes' event argument types (package not served here).
namespace H.Pipes.Args;

public class ConnectionEventArgs<T>(PipeConnection<T> connection) : EventArgs
{
    public PipeConnection<T> Connection { get; } = connection;
}

public class ConnectionMessageEventArgs<T>(PipeConnection<T> connection, T? message) : ConnectionEventArgs<T>(connection)
{
    public T? Message { get; } = message;
}

public class ExceptionEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}
