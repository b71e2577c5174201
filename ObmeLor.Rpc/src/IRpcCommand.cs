namespace ObmeLor.Rpc;

/// <summary>
/// Pairs a command's parameters with its result; the command type's name is the message's Command.
/// </summary>
public interface IRpcCommand<TParameters, TResult>
{
}

/// <summary>
/// Marks a command whose handler logs each call and its outcome.
/// </summary>
public interface IRpcLogCommand
{
}
