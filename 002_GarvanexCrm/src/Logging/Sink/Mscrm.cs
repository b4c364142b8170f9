using System;

using Garvanex.Logging;
using Garvanex.Logging.Sinks;
using Garvanex.Logging.Entries;


namespace Garvanex.Crm.Logging.Sink
{
    /// <summary>
    /// This sink is not usable yet. Adding it to a writer makes every Write call throw
    /// NotImplementedException.
    /// </summary>
    public class Mscrm : Garvanex.Logging.Sinks.Sink
    {
        /// <summary>
        /// Writes the specified entry.
        /// </summary>
        /// <param name="entry">The entry.</param>
        public override void Write(Entry entry)
        {
            throw new NotImplementedException();
        }
    }
}
