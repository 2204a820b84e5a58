/*
 * Holds one shared EventLog reached through GetInstance. InitializeServiceLog must supply the log
 * before WriteEntry forwards any message to it.
 */
using System.Diagnostics;

namespace FiscalPrint.Logger
{
    public class LoggerManager
    {
        private static readonly LoggerManager instance = new LoggerManager();
        private EventLog eventLog;

        public static LoggerManager GetInstance()
        {
            return instance;
        }

        public void InitializeServiceLog(EventLog eventLog)
        {
            // A later call replaces the earlier log for every caller.
            this.eventLog = eventLog;
        }

        public void WriteEntry(string message, EventLogEntryType type)
        {
            eventLog.WriteEntry(message, type);
        }
    }
}
