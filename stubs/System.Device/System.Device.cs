/*
 * Stand-in for System.Device (Windows location), which Mono lacks. Copied beside the programs on
 * non-Windows builds, where Mono loads it in place of the framework's. The position is what a tester
 * writes to location.txt in the folder named by TDP_DEVICES_DIR, as "latitude,longitude,accuracy"
 * (accuracy in metres); without that file the watcher has no data. A started watcher rereads the
 * file every second and raises PositionChanged when it changes. A disposed watcher can't be started
 * or stopped.
 */
using System.IO;
using System.Globalization;
using System.Threading;

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }

    public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

    public enum GeoPositionPermission { Unknown, Granted, Denied }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate(double.NaN, double.NaN);

        /// <summary>
        /// This stub has no range check, unlike System.Device, which throws
        /// ArgumentOutOfRangeException for a latitude outside ±90 or a longitude outside ±180.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            HorizontalAccuracy = double.NaN;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double HorizontalAccuracy { get; set; }
        public bool IsUnknown => double.IsNaN(Latitude) || double.IsNaN(Longitude);
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T location)
        {
            Timestamp = timestamp;
            Location = location;
        }

        public DateTimeOffset Timestamp { get; }
        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
        public GeoPosition<T> Position { get; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status) { Status = status; }
        public GeoPositionStatus Status { get; }
    }

    public class GeoCoordinateWatcher : IDisposable
    {
        private Timer _timer;
        private string _lastText;
        private bool _disposed;

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            DesiredAccuracy = desiredAccuracy;
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        }

        public GeoPositionAccuracy DesiredAccuracy { get; }
        /// <summary>
        /// This stub stores the value but never uses it, unlike the real watcher, which skips moves
        /// shorter than this distance.
        /// </summary>
        public double MovementThreshold { get; set; }
        public GeoPositionStatus Status { get; private set; } = GeoPositionStatus.Disabled;
        /// <summary>
        /// This stub always reports Granted, unlike System.Device, which reports the permission the
        /// OS gives.
        /// </summary>
        public GeoPositionPermission Permission => GeoPositionPermission.Granted;
        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GeoCoordinateWatcher));
            Read();
            _timer ??= new Timer(_ => Read(), null, 1000, 1000);
        }

        /// <summary>
        /// This stub ignores both arguments and always returns true, unlike System.Device, which
        /// waits up to the timeout and can return false.
        /// </summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            Start();
            return true;
        }

        public void Stop()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GeoCoordinateWatcher));
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            if (!_disposed) Stop();
            _disposed = true;
        }

        private void Read()
        {
            var dir = Environment.GetEnvironmentVariable("TDP_DEVICES_DIR") ?? ".";
            var path = Path.Combine(dir, "location.txt");
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            if (text == _lastText) return;
            _lastText = text;
            var parts = text?.Split(',');
            if (parts == null || parts.Length < 3)
            {
                Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, GeoCoordinate.Unknown);
                SetStatus(GeoPositionStatus.NoData);
                return;
            }
            var coordinate = new GeoCoordinate(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture))
            {
                HorizontalAccuracy = double.Parse(parts[2], CultureInfo.InvariantCulture)
            };
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, coordinate);
            SetStatus(GeoPositionStatus.Ready);
            PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(Position));
        }

        private void SetStatus(GeoPositionStatus status)
        {
            if (Status == status) return;
            Status = status;
            StatusChanged?.Invoke(this, new GeoPositionStatusChangedEventArgs(status));
        }
    }
}
