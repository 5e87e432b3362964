/*
 * Turns an ActionFactor into the readable text passed to the lock screen and written to logs. It
 * also declares two plain data holders: CurrentLocation, which SvcUtils.GetCurrentLocation fills
 * from a geolocation fix, and ProxySetting, which holds a proxy flag, host and port.
 */
using System;

namespace TDPLib
{
    public static class ActionFactorExt
    {
        /// <summary>
        /// The enum's integer value is the index into a 27-entry table that is built again on every
        /// call, so a value of 2 yields "SSID". Any value outside 0–26 throws
        /// IndexOutOfRangeException. The table order must stay in step with the enum order.
        /// </summary>
        public static string DisplayName(this ActionFactor actionFactor) => new[]
        {
            "Unknown",
            "Default Gateway Address",
            "SSID",
            "Location",
            "USB Key",
            "Recovered Condition",
            "Wrong Logon Password",
            "Lost Network Connection",
            "SD Card",
            "Off Hour",
            "Remote Lock",
            "Remote Wipe",
            "Remote Unlock",
            "Internal inconsistency was found",
            "Lock Timeout",
            "Connected to unauthorized WiFi network",
            "Polling Timeout",
            "Remote Command",
            "Temporary Unlock",
            "Unregistered",
            "SuperKey",
            "Removed unlock key",
            "SIM Card is Removed",
            "SIM Card is Replaced",
            "WWAN Adapter Error",
            "SIM Card is registered",
            "SIM card is deregistered"
        }[(int)actionFactor];
    }

    public class CurrentLocation
    {
        public DateTimeOffset TimeStamp { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Horizontal accuracy in meters. When GetCurrentLocation creates the object, this value is
        /// always below 1000.
        /// </summary>
        public double Accuracy { get; set; }
    }

    public class ProxySetting
    {
        public bool NeedProxy { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
    }

}
