using System;

namespace ObmeLor.Logging
{

    /// <summary>
    /// Simple Event-Based Logger - calls an action with each send operation.
    /// </summary>
    public class EventLogger : LoggerBase
    {
        /// <summary>
        /// Action which is invoked in the <see cref="DoSend"/> method.
        /// </summary>
        
        public Action<string> OnLog;
        
        /// <summary>
        /// Constructor - set the action directly.
        /// </summary>
        /// <param name="onLog"></param>
        public EventLogger(Action<string> onLog = null)
        {
            // A null action is allowed and makes this logger silently discard every message.
            OnLog = onLog;
        }

        /// <summary>
        /// Calls the assigned <see cref="OnLog"/> action with the message as the argument.
        /// </summary>
        /// <param name="message"></param>
        protected override void DoSend(string message)
        {
            // The action runs synchronously on the sender's thread, so an exception it throws
            // propagates back to MainLogger.Send.
            OnLog?.Invoke(message);
        }
    }
}
