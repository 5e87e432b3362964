/*
 * Stand-in for System.Diagnostics.Eventing.Reader (the Windows event log reader), whose types Mono's
 * System.Core lacks. Its source is compiled into the programs that use it on non-Windows builds only,
 * where these types take the place of System.Core's. There is no Windows event log here: a watcher
 * raises no events.
 */
using System.Collections.Generic;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) { }
    }

    public class EventLogPropertySelector
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries) { }
    }

    public abstract class EventRecord
    {
        public abstract int Id { get; }
    }

    public abstract class EventLogRecord : EventRecord
    {
        public abstract IList<object> GetPropertyValues(EventLogPropertySelector propertySelector);
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher
    {
        public EventLogWatcher(EventLogQuery eventQuery) { }

        public bool Enabled { get; set; }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;
    }
}
