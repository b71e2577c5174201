using System;
using ObmeLor.Core;

namespace ObmeLor.Logging
{
    /// <summary>
    /// Simple Logger to send all messages to the .NET Console (Console.Writeline).
    /// </summary>
    public class ConsoleLogger : LoggerBase
    {
        /// <summary>
        /// Constructor - populate the LogTypes to only include Information and Errors
        /// </summary>
        public ConsoleLogger()
        {
            // Any other log type passed to Send is dropped here, including Database, Read and
            // Important messages.
            LogTypes = new[] { LogType.Information, LogType.Error };
        }
        
        /// <summary>
        /// Send the message to the .NET Console using Console.Writeline
        /// </summary>
        /// <param name="message"></param>
        protected override void DoSend(string message)
        {
            // Receives the already formatted line with time, transaction, type and user prepended
            // by LoggerBase.Send.
            Console.WriteLine(message);
        }
    }
}
