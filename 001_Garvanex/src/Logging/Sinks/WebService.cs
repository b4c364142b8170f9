/*
 * Logging sink holding a web-service sink configuration in its public Config field. Its Write
 * returns without using the entry.
 */
using System.Configuration;
using System.Web;

using Garvanex.Logging;
using Garvanex.Logging.Entries;


namespace Garvanex.Logging.Sinks
{
    public class WebService : Sink
    {
        public Garvanex.Logging.Sinks.Configuration.Webservice Config;

        public WebService(Garvanex.Logging.Sinks.Configuration.Webservice config)
        {
            Config = config;
        }

        public override void Write(Entry entry)
        {
        }
    }

}
