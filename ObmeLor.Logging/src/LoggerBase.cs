using System;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Logging
{
    /// <summary>
    /// A base type for all logger types
    /// </summary>
    public abstract class LoggerBase
    {
        /// <summary>
        /// An array of log types that this logger handles. Logs not contained in this collection are ignored.
        /// </summary>
        public LogType[] LogTypes = Enum.GetValues<LogType>();

        /// <summary>
        /// Writes the formatted message to this logger's output.
        /// </summary>
        /// <param name="message"></param>
        protected abstract void DoSend(string message);

        /// <summary>
        /// Send log message to this logger.
        /// </summary>
        /// <param name="logType"></param>
        /// <param name="user"></param>
        /// <param name="message"></param>
        /// <param name="transaction"></param>
        public virtual void Send(LogType logType, string user, string message, Guid transaction)
        {
            if (!LogTypes.Any(x => x == logType)) return;
            // Unknown values fall back to ERROR so each line still gets a six character type
            // column.
            var desc = logType switch
            {
                LogType.Information => "INFO",
                LogType.Read => "READ",
                LogType.Database => "UPDATE",
                LogType.Error => "ERROR",
                LogType.Important => "IMPTNT",
                _ => "ERROR"
            };

            // Columns are time, transaction, type padded to 6 and user padded to 12, e.g.
            // "14:03:07.125 <guid> INFO   alice        Saved". A null user becomes blanks.
            var fullMessage = string.Format("{0:HH:mm:ss.fff} {1} {2} {3} {4}", DateTime.Now, transaction, desc?.PadRight(6), (user ?? "").PadRight(12), message);
            DoSend(fullMessage);

        }

        /// <summary>
        /// Called when the logging subsystem is stopping.
        /// </summary>
        public virtual void Stop() { }

    }
}
