/*
 * Stand-in for System.Diagnostics.Eventing.Reader (the Windows event log reader), whose types Mono's
 * System.Core lacks. Its source is compiled into the programs that use it on non-Windows builds only,
 * where these types take the place of System.Core's. There is no Windows event log here: the records
 * are the lines that a tester appends to events.txt in the folder named by TDP_DEVICES_DIR, one record
 * a line, its fields separated by '|': the log name, the event id, then the property values in the
 * order of the watcher's EventLogPropertySelector, e.g.
 *   Security|4625|2026-12-18T10:00:00Z|PC01|alice|PC01|2|C:\Windows\System32\winlogon.exe|0xc000006a|{0}
 * An enabled watcher raises EventRecordWritten for each record of its own log appended since it was
 * enabled (the file is read every half second).
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string Path;

        public EventLogQuery(string path, PathType pathType) { Path = path; }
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

    internal class FileEventRecord : EventLogRecord
    {
        private readonly int _id;
        private readonly IList<object> _values;

        internal FileEventRecord(int id, IList<object> values)
        {
            _id = id;
            _values = values;
        }

        public override int Id => _id;

        public override IList<object> GetPropertyValues(EventLogPropertySelector propertySelector) => _values;
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; internal set; }
    }

    public class EventLogWatcher
    {
        private readonly EventLogQuery _query;
        private Timer _timer;
        private long _offset;

        public EventLogWatcher(EventLogQuery eventQuery) { _query = eventQuery; }

        public bool Enabled
        {
            get => _timer != null;
            set
            {
                lock (this)
                {
                    if (value == Enabled) return;
                    if (value)
                    {
                        _offset = File.Exists(RecordsPath) ? new FileInfo(RecordsPath).Length : 0;
                        _timer = new Timer(_ => Read(), null, 500, Timeout.Infinite);
                    }
                    else
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        private static string RecordsPath =>
            Path.Combine(Environment.GetEnvironmentVariable("TDP_DEVICES_DIR") ?? ".", "events.txt");

        // Raises the whole lines appended since the last read, then reads again half a second later.
        private void Read()
        {
            var lines = new List<string>();
            if (File.Exists(RecordsPath))
            {
                using (var stream = new FileStream(RecordsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (stream.Length < _offset) _offset = 0;
                    stream.Seek(_offset, SeekOrigin.Begin);
                    var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    var whole = text.Substring(0, text.LastIndexOf('\n') + 1);
                    _offset += Encoding.UTF8.GetByteCount(whole);
                    lines.AddRange(whole.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                }
            }
            foreach (var fields in lines.Select(l => l.Split('|')))
            {
                if (fields.Length < 2 || !string.Equals(fields[0], _query.Path, StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(fields[1], out var id)) continue;
                var record = new FileEventRecord(id, fields.Skip(2).Cast<object>().ToList());
                EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs { EventRecord = record });
            }
            lock (this)
            {
                _timer?.Change(500, Timeout.Infinite);
            }
        }
    }
}
