/*
 * Holds the IPC sessions that pushes can reach, keyed by session ID, and relays poll requests to
 * subscribers. Each Session bundles a pipe connection with its ID and platform, and Poll hands a
 * session to any handlers attached to OnPoll.
 */
using System;
using System.Collections.Concurrent;
using H.Pipes;
using ObmeLor.Core;

namespace ObmeLor.IPC;

public class IPCPushState
{
    public ConcurrentDictionary<Guid, Session> SessionMap = new ConcurrentDictionary<Guid, Session>();
    
    public class Session
    {
        public PipeConnection<IPCMessage> Connection { get; }
        public Guid SessionID { get; }
        public Platform Platform { get; }

        public Session(PipeConnection<IPCMessage> connection, Guid sessionID, Platform platform)
        {
            Connection = connection;
            SessionID = sessionID;
            Platform = platform;
        }
    }

    public event IPCPollEvent OnPoll;

    public void Poll(Session session)
    {
        OnPoll?.Invoke(session);
    }
}
