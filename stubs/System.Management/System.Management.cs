/*
 * Stand-in for System.Management (WMI), which Mono does not implement. Copied beside the programs on
 * non-Windows builds, where Mono loads it in place of its own. Queries answer from this Linux host:
 * Win32_ComputerSystemProduct has the machine UUID (/sys/class/dmi/id/product_uuid, else
 * /etc/machine-id); Win32_EncryptableVolume has the lines of bitlocker.txt in the folder named by
 * TDP_DEVICES_DIR ("C: 1": the drive letter and its ProtectionStatus, 1 protected, 0 not); every other
 * class has no rows. Watchers of RegistryValueChangeEvent raise EventArrived when that
 * HKEY_LOCAL_MACHINE value changes. Watchers of Win32_LogicalDisk modifications play removable drives:
 * the drive letters ("X:") are the lines of drives.txt in TDP_DEVICES_DIR, and a drive's files are the
 * folder of its name ("X:") in the working folder, where Mono reads "X:\unlock.txt". When a letter is
 * added, the drive arrives: its files are linked under the names that Mono's File.Exists looks for
 * ("X:\unlock.txt" in the working folder) and an event comes with TargetInstance Caption "X:" and Size
 * (the bytes of its files); when the letter is removed, the links go and the event has Size null.
 * Other event queries raise nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A property the object lacks reads as null here, while System.Management throws
        /// ManagementException for a property name the class does not define.
        /// </summary>
        public PropertyData this[string name] => new PropertyData { Value = Values.TryGetValue(name, out var v) ? v : null };
    }

    public class ManagementBaseObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string name]
        {
            get => Properties[name].Value;
            set => Properties.Values[name] = value;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject() { }

        public ManagementObject(string scope, string path, object options)
        {
            // Throws at construction for every path, while System.Management binds to the object
            // only when it is first used and reports a missing object then.
            throw new ManagementException("Not found: " + path);
        }

        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        /// <summary>
        /// Always returns null and runs nothing, while System.Management runs the WMI method and
        /// returns its out-parameters.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options) => null;
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public int Count => _items.Count;
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items.GetEnumerator());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator _inner;
            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { _inner = inner; }
            public ManagementBaseObject Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() { }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query) : this(@"root\CIMV2", query) { }

        /// <summary>
        /// The scope is ignored, so any namespace answers the same classes.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var items = new List<ManagementObject>();
            // Only the class after FROM is read, plus a DriveLetter condition for
            // Win32_EncryptableVolume. Selected properties and other WHERE conditions are not
            // applied, unlike a WMI query.
            var match = Regex.Match(_query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups[1].Value.Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                var uuid = MachineUuid();
                if (uuid != null) items.Add(new ManagementObject { ["UUID"] = uuid });
            }
            if (match.Success && match.Groups[1].Value.Equals("Win32_EncryptableVolume", StringComparison.OrdinalIgnoreCase))
            {
                var letter = Regex.Match(_query, @"DriveLetter\s*=\s*'([^']*)'").Groups[1].Value;
                foreach (var fields in Devices.Lines("bitlocker.txt").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    if (fields.Length == 2 && (letter.Length == 0 || fields[0].Equals(letter, StringComparison.OrdinalIgnoreCase)))
                        items.Add(new ManagementObject { ["DriveLetter"] = fields[0], ["ProtectionStatus"] = uint.Parse(fields[1]) });
                }
            }
            return new ManagementObjectCollection(items);
        }

        private static string MachineUuid()
        {
            foreach (var path in new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id" })
            {
                try
                {
                    var text = File.ReadAllText(path).Trim().Replace("-", string.Empty).ToUpperInvariant();
                    if (text.Length == 32)
                        return $"{text.Substring(0, 8)}-{text.Substring(8, 4)}-{text.Substring(12, 4)}-{text.Substring(16, 4)}-{text.Substring(20)}";
                }
                catch (Exception)
                {
                    // not readable here
                }
            }
            return null;
        }

        public void Dispose() { }
    }

    public class EventQuery
    {
        public string QueryString { get; }
        public EventQuery(string query) { QueryString = query; }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string query) : base(query) { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    internal static class Devices
    {
        public static List<string> Lines(string name)
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("TDP_DEVICES_DIR") ?? ".", name);
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new List<string>();
        }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private Timer _timer;
        private string _last;
        private List<string> _drives;

        public ManagementEventWatcher() { }
        public ManagementEventWatcher(EventQuery query) { Query = query; }

        public EventQuery Query { get; set; }
        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            var text = Query?.QueryString ?? string.Empty;
            if (text.IndexOf("Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _drives = Drives();
                _timer = new Timer(_ => CheckDrives(), null, 1000, 1000);
                return;
            }
            if (text.IndexOf("RegistryValueChangeEvent", StringComparison.OrdinalIgnoreCase) < 0) return;
            var keyPath = Regex.Match(text, @"KeyPath\s*=\s*'([^']*)'").Groups[1].Value.Replace(@"\\", @"\");
            var valueName = Regex.Match(text, @"ValueName\s*=\s*'([^']*)'").Groups[1].Value;
            _last = Read(keyPath, valueName);
            _timer = new Timer(_ =>
            {
                var now = Read(keyPath, valueName);
                if (now == _last) return;
                _last = now;
                // The event object has no properties, while WMI's RegistryValueChangeEvent carries
                // Hive, KeyPath and ValueName.
                EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = new ManagementBaseObject() });
            }, null, 1000, 1000);
        }

        private static string Read(string keyPath, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                var value = key?.GetValue(valueName);
                return value is byte[] bytes ? Convert.ToBase64String(bytes) : value?.ToString();
            }
        }

        private static List<string> Drives() =>
            Devices.Lines("drives.txt").Select(l => char.ToUpperInvariant(l[0]) + ":").Distinct().ToList();

        private void CheckDrives()
        {
            var now = Drives();
            foreach (var drive in now.Except(_drives)) Arrive(drive, Mount(drive));
            foreach (var drive in _drives.Except(now))
            {
                Unmount(drive);
                Arrive(drive, null);
            }
            _drives = now;
        }

        private void Arrive(string drive, object size)
        {
            var disk = new ManagementBaseObject { ["Caption"] = drive, ["Size"] = size };
            EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = new ManagementBaseObject { ["TargetInstance"] = disk } });
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string path);

        // Links the drive folder's files as "X:\name" in the working folder; returns their bytes.
        private static ulong Mount(string drive)
        {
            var folder = Path.Combine(Directory.GetCurrentDirectory(), drive);
            if (!Directory.Exists(folder)) return 0;
            ulong size = 0;
            foreach (var file in Directory.GetFiles(folder))
            {
                symlink(file, folder + @"\" + Path.GetFileName(file));
                size += (ulong)new FileInfo(file).Length;
            }
            return size;
        }

        private static void Unmount(string drive)
        {
            foreach (var link in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                if (link.Substring(link.LastIndexOf('/') + 1).StartsWith(drive + @"\")) unlink(link);
            }
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose() => Stop();
    }
}
