using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Garvanex.Common;
using Garvanex.Logging.Entries;

namespace Garvanex.Logging.Sinks
{
    /// <summary>
    /// Base of every logging sink: a place a formatted entry is written to.
    /// </summary>
    public abstract class Sink
    {
        #region sub-routines

        /// <summary>
        /// Writes the entry to the sink.
        /// </summary>
        /// <param name="entry">The entry.</param>
        public abstract void Write(Entry entry);

        /// <summary>
        /// Fills the {token}s of a text, such as a log file path, from the entry's context: the
        /// date ({yyyyMMdd}), the application name, the machine id and the context's source.
        /// Unknown tokens are left out.
        /// </summary>
        /// <param name="context">The context of the entry.</param>
        /// <param name="text">The text holding the tokens.</param>
        protected virtual string ParseContext(Context context, string text)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("yyyyMMdd", DateTime.Now.ToString("yyyyMMdd"));
            if (context != null)
            {
                data.Add("Application", context.Application.Name);
                data.Add("MachineId", context.Application.MachineId);
                data.Add("Source", context.Source);
            }
            return Tokenizer.ParseTokens(message => System.Diagnostics.Trace.WriteLine(message), text, data);
        }

        #endregion
    }

    /// <summary>
    /// The sinks of one kind of entry, in the order they were configured.
    /// </summary>
    public class SinkCollection : Collection<Sink>
    {
    }
}
