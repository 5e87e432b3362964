/*
 * Stand-in for the Windows Runtime device APIs that TDPLib calls (WiFi adapters, WLAN profiles and
 * the mobile broadband modem). It plays the devices: their state comes from plain files that a
 * tester writes in the folder named by the environment variable TDP_DEVICES_DIR.
 *   ssids.txt     visible SSIDs, one a line (no file: no WiFi adapter)
 *   scan-error.txt  while it exists, a WiFi scan ends in Error (as when access is denied or the
 *                 location service is off)
 *   profiles.txt  saved WLAN profiles, one a line; TryDeleteAsync removes the line
 *   locked-profiles.txt  profiles of profiles.txt that can't be deleted (CanDelete false, TryDeleteAsync
 *                 DeniedBySystem)
 *   modem.txt     Key=Value lines: Manufacturer, Model, IMEI, Firmware, Status (a NetworkDeviceStatus
 *                 name such as DeviceReady or SimNotInserted), ICCID, IMSI, Phone (no file: no modem)
 * Every operation ends at once. Its types and members carry the Windows Runtime's names and types,
 * and it is referenced on non-Windows builds only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public interface IAsyncAction : IAsyncInfo { }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    internal class Completed<T> : IAsyncAction, IAsyncOperation<T>
    {
        private readonly T _result;
        internal Completed(T result, AsyncStatus status = AsyncStatus.Completed) { _result = result; Status = status; }
        public AsyncStatus Status { get; }
        public T GetResults() => _result;
    }

    internal static class DeviceFiles
    {
        private static string PathOf(string name) =>
            Path.Combine(Environment.GetEnvironmentVariable("TDP_DEVICES_DIR") ?? string.Empty, name);

        public static List<string> Lines(string name) =>
            File.Exists(PathOf(name)) ? File.ReadAllLines(PathOf(name)).Where(l => l.Length > 0).ToList() : null;

        public static void Write(string name, IEnumerable<string> lines) => File.WriteAllLines(PathOf(name), lines);
    }
}

namespace Windows.Devices.Enumeration
{
    using System.Collections;
    using Windows.Foundation;

    public class DeviceInformation
    {
        public string Id { get; internal set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string selector)
        {
            var found = new DeviceInformationCollection();
            if (selector == WiFi.WiFiAdapter.GetDeviceSelector() && DeviceFiles.Lines("ssids.txt") != null)
            {
                found.Items.Add(new DeviceInformation { Id = "wifi0" });
            }
            return new Completed<DeviceInformationCollection>(found);
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        internal readonly List<DeviceInformation> Items = new List<DeviceInformation>();
        public int Count => Items.Count;
        public DeviceInformation this[int index] => Items[index];
        public IEnumerator<DeviceInformation> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Windows.Devices.WiFi
{
    using Windows.Foundation;

    public class WiFiAvailableNetwork
    {
        public string Ssid { get; internal set; }
    }

    public class WiFiNetworkReport
    {
        public IReadOnlyList<WiFiAvailableNetwork> AvailableNetworks { get; internal set; } = new List<WiFiAvailableNetwork>();
    }

    public class WiFiAdapter
    {
        public WiFiNetworkReport NetworkReport { get; private set; } = new WiFiNetworkReport();

        public static string GetDeviceSelector() => "WiFiAdapter";

        public static IAsyncOperation<WiFiAdapter> FromIdAsync(string id) => new Completed<WiFiAdapter>(new WiFiAdapter());

        public IAsyncAction ScanAsync()
        {
            if (DeviceFiles.Lines("scan-error.txt") != null) return new Completed<object>(null, AsyncStatus.Error);
            var ssids = DeviceFiles.Lines("ssids.txt") ?? new List<string>();
            NetworkReport = new WiFiNetworkReport { AvailableNetworks = ssids.Select(s => new WiFiAvailableNetwork { Ssid = s }).ToList() };
            return new Completed<object>(null);
        }
    }
}

namespace Windows.Networking.Connectivity
{
    using Windows.Foundation;

    public enum ConnectionProfileDeleteStatus { Success, DeniedByUser, DeniedBySystem, UnknownError }

    public class ConnectionProfile
    {
        public string ProfileName { get; internal set; }
        public bool IsWlanConnectionProfile => true;
        public bool CanDelete => !(DeviceFiles.Lines("locked-profiles.txt") ?? new List<string>()).Contains(ProfileName);

        public IAsyncOperation<ConnectionProfileDeleteStatus> TryDeleteAsync()
        {
            if (!CanDelete) return new Completed<ConnectionProfileDeleteStatus>(ConnectionProfileDeleteStatus.DeniedBySystem);
            var profiles = DeviceFiles.Lines("profiles.txt") ?? new List<string>();
            var removed = profiles.Remove(ProfileName);
            DeviceFiles.Write("profiles.txt", profiles);
            return new Completed<ConnectionProfileDeleteStatus>(removed ? ConnectionProfileDeleteStatus.Success : ConnectionProfileDeleteStatus.UnknownError);
        }
    }

    public static class NetworkInformation
    {
        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() =>
            (DeviceFiles.Lines("profiles.txt") ?? new List<string>()).Select(p => new ConnectionProfile { ProfileName = p }).ToList();
    }
}

namespace Windows.Networking.NetworkOperators
{
    using Windows.Foundation;

    public enum NetworkDeviceStatus
    {
        DeviceNotReady, DeviceReady, SimNotInserted, BadSim, DeviceHardwareFailure, AccountNotActivated, DeviceLocked, DeviceBlocked
    }

    public class MobileBroadbandDeviceInformation
    {
        internal Dictionary<string, string> Values;
        private string Get(string key) => Values.TryGetValue(key, out var v) ? v : string.Empty;

        public string Manufacturer => Get("Manufacturer");
        public string Model => Get("Model");
        public string MobileEquipmentId => Get("IMEI");
        public string FirmwareInformation => Get("Firmware");
        public NetworkDeviceStatus NetworkDeviceStatus =>
            Enum.TryParse(Get("Status"), out NetworkDeviceStatus status) ? status : NetworkDeviceStatus.DeviceNotReady;
        public string SimIccId => Get("ICCID");
        public string SubscriberId => Get("IMSI");
        public IReadOnlyList<string> TelephoneNumbers => Get("Phone").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public class MobileBroadbandModem
    {
        public MobileBroadbandDeviceInformation DeviceInformation { get; private set; }

        public static MobileBroadbandModem GetDefault()
        {
            var lines = DeviceFiles.Lines("modem.txt");
            if (lines == null) return null;
            var values = lines.Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            return new MobileBroadbandModem { DeviceInformation = new MobileBroadbandDeviceInformation { Values = values } };
        }
    }
}
