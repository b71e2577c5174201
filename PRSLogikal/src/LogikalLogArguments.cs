using System;

namespace PRSLogikal;

/// <summary>
/// Carries one log line from LogikalListener to its Log handlers.
/// </summary>
public class LogikalLogArguments : EventArgs
{
    public string Message { get; }

    public LogikalLogArguments(string message)
    {
        Message = message;
    }
}
