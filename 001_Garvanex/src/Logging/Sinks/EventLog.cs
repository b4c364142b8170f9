/*
 * Writes each entry to the Windows event log, using the application name from the entry's context
 * as the event source. If that source is not registered, it is first created under the configured
 * log name. Exception entries are written as Error and all other entries as Information, always
 * with the full formatter output.
 */
using System;
using System.Diagnostics;

using Garvanex.Logging.Entries;

namespace Garvanex.Logging.Sinks
{
    public class EventLog : Sink
    {
        public Garvanex.Logging.Sinks.Configuration.EventLog Config;
        public EventLog(Garvanex.Logging.Sinks.Configuration.EventLog config) { this.Config = config; }

        public override void Write(Garvanex.Logging.Entries.Entry entry)
        {
            // Creating an event source usually needs administrative rights.
            if (!System.Diagnostics.EventLog.SourceExists(entry.Context.Application.Name))
            {
                System.Diagnostics.EventLog.CreateEventSource(entry.Context.Application.Name, this.Config.LogName);
            }
            System.Diagnostics.EventLog log = new System.Diagnostics.EventLog();
            log.Source = entry.Context.Application.Name;

            if (entry.Type == Entry.EntryType.Exception)
                log.WriteEntry(this.Config.Formatter.WriteFull(entry), System.Diagnostics.EventLogEntryType.Error);
            else
                log.WriteEntry(this.Config.Formatter.WriteFull(entry), System.Diagnostics.EventLogEntryType.Information);

            log.Dispose();
            log = null;
        }
    }
}
