/*
 * Defines how objects are pushed to connected sessions and how sessions poll for them. IPusher's
 * default members route every push onto PushToAll or PushToSession, expanding a user or a platform
 * into its sessions through GetUserSessions or GetSessions. PollHandler adapts a typed poll
 * callback to the untyped IPollHandler.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    public interface IPusher
    {
        public void Push<TPush>(TPush push) where TPush: BaseObject => PushToAll(push);
        void PushToAll<TPush>(TPush push) where TPush : BaseObject;
        public void Push(Guid session, Type TPush, BaseObject push) => PushToSession(session, TPush, push);
        public void Push<TPush>(Guid session, TPush push) where TPush: BaseObject => PushToSession(session, push);
        void PushToSession<TPush>(Guid session, TPush push) where TPush : BaseObject;
        void PushToSession(Guid session, Type TPush, BaseObject push);
        /// <summary>
        /// Sends one copy to each session returned for the user; a user with no sessions receives
        /// nothing.
        /// </summary>
        public void PushUser<TPush>(Guid user, TPush push) where TPush : BaseObject
        {
            foreach (var session in GetUserSessions(user))
            {
                PushToSession(session, push);
            }
        }
        IEnumerable<Guid> GetUserSessions(Guid user);
        public void Push<TPush>(Platform platform, TPush push) where TPush : BaseObject
        {
            foreach (var session in GetSessions(platform)) 
                PushToSession(session, push);
        }
        IEnumerable<Guid> GetSessions(Platform platform);
    }

    public interface IPollHandler
    {
        IEnumerable<BaseObject> Poll(Guid session);
        Type Type { get; }
    }
    
    public class PollHandler<TPush> : IPollHandler where TPush : BaseObject
    {
        
        public delegate IEnumerable<TPush> PollEvent(Guid session);

        public event PollEvent OnPoll;

        public PollHandler()
        {

        }
        
        public PollHandler(PollEvent poll)
        {
            OnPoll += poll;
        }
        
        public IEnumerable<BaseObject> Poll(Guid session)
        {
            // With no subscriber this yields an empty sequence. With several subscribers, the
            // multicast delegate returns only the last one's result.
            return OnPoll?.Invoke(session) ?? Array.Empty<TPush>();
        }

        public Type Type => typeof(TPush);
    }
}
