using System;
using System.Diagnostics;
using System.Threading;

namespace garralor
{
    /// <summary>
    /// All sources are forced into the DORVETRO log with a "DORVETRO" prefix.
    /// </summary>
    public class EventLogger
    {
        // registry events
        //
        // HKLM\SYSTEM\CurrentControlSet\services\eventlog\DORVETRO
        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            string dorvetroPrefix = "DORVETRO";

            // An empty source becomes "DORVETRO". "THXAPOINST" becomes "DORVETROTHXAPOINST".
            if (source == "")
                source = dorvetroPrefix;

            if (!source.StartsWith(dorvetroPrefix))
                source = dorvetroPrefix + source;

            bool ok = true;

            if (!EventLog.SourceExists(source))
            {
                ok = createEventLog(source, dorvetroPrefix);
            }
            else
            {
                // make sure the log name is DORVETRO so that we don't pollute the default application log
                string logname = EventLog.LogNameFromSourceName(source, ".");
                // A source already registered under another log is deleted and recreated under
                // DORVETRO.
                if (logname != "DORVETRO")
                {
                    // we need to recreate the eventlog source
                    EventLog.DeleteEventSource(source);
                    ok = createEventLog(source, dorvetroPrefix);
                }
            }

            // If the source never became visible, the entry is dropped.
            if (ok)
            {
                using (EventLog log = new EventLog(dorvetroPrefix))
                {
                    log.Source = source;
                    log.WriteEntry(message, type, 1);
                }
            }
        }

        private static bool createEventLog(string source, string logName)
        {
            bool retval = true;

            EventLog.CreateEventSource(source, logName);

            // wait until we can see it to write - there is a lag
            int timeout = 5; // wait for 5 seconds maximum
            // Checks once per second, up to five times.
            while (timeout > 0)
            {
                if (EventLog.SourceExists(source))
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
                timeout--;
            }

            // break keeps timeout above zero, so zero means all five checks failed.
            if (timeout == 0)
            {
                // failed to create event log
                retval = false;

                // Writes under the existing "Application" source, so the warning needs no new
                // registration.
                using (EventLog app = new EventLog("Application"))
                {
                    app.Source = "Application";
                    app.WriteEntry("Unable to create DORVETRO event log", EventLogEntryType.Warning, 1);
                }
            }

            return retval;
        }
    }
}
