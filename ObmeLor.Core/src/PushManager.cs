/*
 * A static registry hands each push to every registered pusher, as a broadcast or targeted at a
 * session, a user or a platform. Poll asks each registered poll handler for a session's pending
 * objects, then pushes each one to every pusher along with that handler's type. Handlers and
 * pushers are process-wide static lists, and delivery follows registration order.
 */
using System;
using System.Collections.Generic;


namespace ObmeLor.Core
{
    public class PushManager
    {
        private static List<IPollHandler> Handlers = new();
        
        private static List<IPusher> Pushers { get; set; } = new();

        /// <summary>
        /// The constructor is private because every member is static.
        /// </summary>
        private PushManager()
        {

        }

        public static void AddPusher(IPusher pusher)
        {
            Pushers.Add(pusher);
        }

        public static void Push<TPush>(TPush push) where TPush: BaseObject
        {
            Pushers.ForEach(
                x => x.Push(push)
            );
        }

        public static void Push<TPush>(Guid session, TPush push) where TPush:BaseObject
        {
            Pushers.ForEach(
                x => x.Push(session, push)
            );
        }
        
        public static void PushUser<TPush>(Guid userID, TPush push) where TPush: BaseObject
        {
            Pushers.ForEach(
                x => x.PushUser(userID, push)
            );
        }

        public static void Push<TPush>(Platform platform, TPush push) where TPush: BaseObject
        {
            Pushers.ForEach(
                x => x.Push(platform, push)
            );
        }

        public static void Poll(Guid session)
        {
            foreach (IPollHandler handler in Handlers)
            {
                // One handler's items are all pushed before the next handler is polled; with no
                // pushers registered, polled items go nowhere.
                foreach (BaseObject push in handler.Poll(session))
                {
                    Pushers.ForEach(
                        x => x.Push(session, handler.Type, push)
                    );
                }
            }
        }

        public static void AddPollHandler<TPush>(PollHandler<TPush> handler) where TPush : BaseObject
        {
            Handlers.Add(handler);
        }
        
        /// <summary>
        /// Wraps a bare poll delegate in a PollHandler&lt;TPush&gt; and registers it.
        /// </summary>
        public static void AddPollHandler<TPush>(PollHandler<TPush>.PollEvent poll) where TPush:BaseObject => AddPollHandler(new PollHandler<TPush>(poll));
    }
}
