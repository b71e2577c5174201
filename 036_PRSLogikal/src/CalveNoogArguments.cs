using System;

namespace PRSLogikal;

public class CalveNoogArguments : EventArgs
{
    public string Message { get; }

    public CalveNoogArguments(string message)
    {
        Message = message;
    }
}
