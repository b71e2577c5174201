/*
 * Lets callers chain handlers on one response. Always runs for any response, Error only for
 * matching error responses, and Success only for the given type.
 */
namespace ObmeLor.Integration.Logikal;

using System;

public abstract class LogikalResponse: LogikalObject
{
    public abstract override string ToString();

    public LogikalResponse Always(Action<LogikalResponse>? handler)
    {
        handler?.Invoke(this);
        return this;
    }

    public LogikalResponse Error(Action<LogikalErrorResponse>? handler, LogikalStatus status = LogikalStatus.IsError)
    {
        // HasFlag checks that every bit of e.Status is also set in status. With the default
        // IsError filter, an error whose status is Ok is skipped and any other status matches.
        if (this is LogikalErrorResponse e && status.HasFlag(e.Status))
        {
            handler?.Invoke(e);
        }

        return this;
    }
    
    public LogikalResponse Success<T>(Action<T>? handler) where T : LogikalResponse
    {
        if (this is T t)
        {
            handler?.Invoke(t);
        }

        return this;
    }
}
