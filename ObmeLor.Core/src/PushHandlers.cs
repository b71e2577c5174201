/*
 * Routes an incoming push object to the one handler registered for its exact type.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core;

public class PushHandlers
{
    /// <summary>
    /// Registering again for the same type replaces the earlier handler.
    /// </summary>
    public void AddHandler<TPush>(PushHandler<TPush> handler) => Handlers[typeof(TPush)] = handler;

    public void AddHandler<TPush>(PushHandler<TPush>.ReceiveEvent receive) => Handlers[typeof(TPush)] = new PushHandler<TPush>(receive);
    
    private Dictionary<Type, IPushHandler> Handlers = new Dictionary<Type, IPushHandler>();

    public void Push(Type type, object push)
    {
        // Types with no registered handler are ignored silently.
        if (Handlers.TryGetValue(type, out var handler))
            handler.Receive(push);
    }
}
