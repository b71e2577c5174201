/*
 * Implements IPusher over pipe sessions held in a shared IPCPushState. The constructor subscribes
 * to the state's poll event so that polls reach PushManager by session ID. The push methods look
 * sessions up in the state's map and start writes without awaiting them, logging any write fault
 * from a continuation. Platform session lists come from that map, while user sessions come from
 * CredentialsCache.
 */
using ObmeLor.API;
using ObmeLor.Core;
using ObmeLor.Rpc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.IPC;

public class IPCPusher : IPusher
{
    private IPCPushState PushState { get; set; }
    
    public IPCPusher(IPCPushState pushState)
    {
        PushState = pushState;
        PushState.OnPoll += PushState_OnPoll;
    }

    private void PushState_OnPoll(IPCPushState.Session session)
    {
        PushManager.Poll(session.SessionID);
    }

    public IEnumerable<Guid> GetSessions(Platform platform)
    {
        // The query is lazy, so the concurrent map is enumerated when the caller iterates, and the
        // result reflects sessions added or removed up to then.
        return PushState.SessionMap.Where(x => x.Value.Platform == platform).Select(x => x.Key);    
    }

    public IEnumerable<Guid> GetUserSessions(Guid userID)
    {
        return CredentialsCache.GetUserSessions(userID);
    }

    public void PushToAll<TPush>(TPush push) where TPush : BaseObject
    {
        foreach (IPCPushState.Session session in PushState.SessionMap.Values)
        {
            // WriteAsync is not awaited, so the loop moves on at once; a failed write shows up
            // only as a logged error and never reaches the caller.
            session.Connection.WriteAsync(IPCMessage.Push<TPush>(push)).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    Logger.Send(LogType.Error, "", $"Error in push: {task.Exception.FormatException()}");
                }
            });
        }
    }

    public void PushToSession<TPush>(Guid sessionID, TPush push) where TPush : BaseObject
    {
        // An unknown session ID is ignored and nothing is sent.
        if (PushState.SessionMap.TryGetValue(sessionID, out var session))
        {
            session.Connection.WriteAsync(IPCMessage.Push(push)).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    Logger.Send(LogType.Error, "", $"Error in push: {task.Exception.FormatException()}");
                }
            });
        }
    }

    /// <summary>
    /// This is the non-generic form, for callers that hold the push type as a runtime Type value
    /// rather than a type argument.
    /// </summary>
    public void PushToSession(Guid sessionID, Type TPush, BaseObject push)
    {
        if (PushState.SessionMap.TryGetValue(sessionID, out var session))
        {
            session.Connection.WriteAsync(IPCMessage.Push(TPush, push)).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    Logger.Send(LogType.Error, "", $"Error in push: {task.Exception.FormatException()}");
                }
            });
        }
    }
}
