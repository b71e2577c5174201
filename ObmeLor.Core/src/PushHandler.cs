/*
 * Typed push handler: the untyped Receive casts its argument to TPush and forwards it to the typed
 * Receive, which raises OnReceive when there are subscribers. A push of the wrong type makes the
 * cast throw.
 */
namespace ObmeLor.Core
{
    public class PushHandler<TPush> : IPushHandler
    {
        public PushHandler(ReceiveEvent receive) { OnReceive += receive; }

        public PushHandler() { }

        public void Receive(object push)
        {
            Receive((TPush)push);
        }

        public delegate void ReceiveEvent(TPush push);

        public event ReceiveEvent? OnReceive;

        public void Receive(TPush push)
        {
            OnReceive?.Invoke(push);
        }

    }
}
