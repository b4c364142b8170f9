using System;
using System.Collections.Specialized;

using Garvanex.Common;
using Garvanex.Logging.Entries;

namespace Garvanex.Logging.Sinks.Configuration
{
    /// <summary>
    /// Settings of the TextFile sink. The path may hold {tokens} filled from the entry's context.
    /// </summary>
    public class TextFile
    {
        public Formatter Formatter;
        public FilePath File;

        /// <summary>
        /// Largest size of a log file in megabytes before it rolls over; -1 is no limit.
        /// </summary>
        public decimal MaxSize = -1;

        public TextFile(Formatter formatter, string filePath)
        {
            this.Formatter = formatter;
            this.File = new FilePath(filePath);
        }
    }

    /// <summary>
    /// Settings of the Smtp sink.
    /// </summary>
    public class Smtp
    {
        public Formatter Formatter;
        public string Server;
        public int Port;
        public string Username;
        public string Password;
        public string AddressFrom;
        public StringCollection AddressTo = new StringCollection();

        public Smtp(Formatter formatter, string server, int port, string username, string password, string addressFrom)
        {
            this.Formatter = formatter;
            this.Server = server;
            this.Port = port;
            this.Username = username;
            this.Password = password;
            this.AddressFrom = addressFrom;
        }
    }

    /// <summary>
    /// Settings of the EventLog sink.
    /// </summary>
    public class EventLog
    {
        public Formatter Formatter;
        public string LogName;
        public string MachineId;

        public EventLog(Formatter formatter, string logName, string machineId)
        {
            this.Formatter = formatter;
            this.LogName = logName;
            this.MachineId = machineId;
        }
    }

    /// <summary>
    /// Settings of the WebService sink, which writes nothing yet.
    /// </summary>
    public class Webservice
    {
    }
}
