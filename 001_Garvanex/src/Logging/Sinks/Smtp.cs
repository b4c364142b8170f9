using System;

using Garvanex.Logging.Entries;

namespace Garvanex.Logging.Sinks
{
    /// <summary>
    /// Mails each entry to the configured addresses: the short form is the subject, the full form
    /// the body.
    /// </summary>
    public class Smtp : Sink
    {
        public Garvanex.Logging.Sinks.Configuration.Smtp Config;

        public Smtp(Garvanex.Logging.Sinks.Configuration.Smtp config) { this.Config = config; }

        public override void Write(Entry entry)
        {
            Garvanex.Smtp.Client client = new Garvanex.Smtp.Client();
            client.SmtpServer = Config.Server;
            client.SmtpPort = Config.Port;
            client.SmtpUsername = Config.Username;
            client.SmtpPassword = Config.Password;
            client.AddressFrom = Config.AddressFrom;
            client.AddressTo = Config.AddressTo;
            client.Subject = Config.Formatter.WriteShort(entry);
            client.Body = Config.Formatter.WriteFull(entry);
            client.Send();
        }
    }
}
