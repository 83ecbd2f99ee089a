/*
 * Holds one log entry: an optional timestamp and a text; with no timestamp, QueueLogger writes the
 * text alone.
 */
using System;

namespace MobileClientRAWTest.DataModels
{
    public class LogMessage
    {
        public LogMessage(DateTime? timeStamp, string message)
        {
            TimeStamp = timeStamp;
            Message = message;
        }

        public DateTime? TimeStamp { get; protected set; }
        public string Message { get; protected set; }
    }
}
