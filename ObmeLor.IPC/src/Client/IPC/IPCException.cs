/*
 * Carries server error messages, joined with newlines when several are given, and optionally the
 * StatusCode behind the failure.
 */
using ObmeLor.Clients;

namespace ObmeLor.Client.IPC;

public class IPCException: Exception
{
    public StatusCode? Status;

    public IPCException(IEnumerable<string> messages) : base(String.Join("\n", messages))
    {
    }
    
    public IPCException(string message) : base(message)
    {
    }
    
    public IPCException(string message, StatusCode statusCode): base(message)
    {
        Status = statusCode;
    }
}
