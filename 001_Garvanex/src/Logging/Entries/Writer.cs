using Garvanex.Logging.Sinks;

namespace Garvanex.Logging.Entries
{
    /// <summary>
    /// Routes entries: exceptions to the exception sinks, traces to the trace sinks.
    /// </summary>
    public class Writer
    {
        private SinkCollection _exceptionSinks;
        private SinkCollection _traceSinks;

        public Writer(SinkCollection exceptionSinks, SinkCollection traceSinks)
        {
            _exceptionSinks = exceptionSinks;
            _traceSinks = traceSinks;
        }

        public void Write(Entry entry)
        {
            foreach (Sink sink in entry.Type == Entry.EntryType.Exception ? _exceptionSinks : _traceSinks)
            {
                sink.Write(entry);
            }
        }
    }
}
