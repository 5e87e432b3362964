/*
 * Holds the protection policy as one Settings object that can be read or written as XML or JSON,
 * with geofence circles and off-hour periods as nested lists; PolicyUtils supplies a starting
 * instance with empty strings and empty lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TDPLib
{
    [XmlRoot("Settings")]
    public class Settings
    {
        public string PolicyId { get; set; }
        public int Policies { get; set; }
        public string DefaultGateway { get; set; }
        public string Ssid { get; set; }
        public double SsidWaitPeriod { get; set; }
        public int PassMiss { get; set; }
        public string LockMessage1 { get; set; }
        public string LockMessage2 { get; set; }

        /// <summary>
        /// The serialized name is UseSoundArarm in both XML and JSON, so stored data must keep that
        /// spelling; renaming the attribute string would leave the property false when older data
        /// is read.
        /// </summary>
        [JsonProperty("UseSoundArarm")]
        [XmlElement("UseSoundArarm")]
        public bool UseSoundAlarm { get; set; }

        public string UnlockKey { get; set; }
        public string UninstallPass { get; set; }

        /// <summary>
        /// XmlElement on a list writes each Location as its own GeoFence element directly under
        /// Settings, with no wrapping element.
        /// </summary>
        [XmlElement("GeoFence")]
        public List<Location> GeoFence;

        public bool UseOffHour { get; set; }

        [XmlElement("OffHour")]
        public List<Period> OffHour;

        public bool EraseAfterLock { get; set; }
        public int LockHoursToErase { get; set; }

        [JsonProperty("WifiChecktype")]
        [XmlElement("WifiChecktype")]
        public int WifiChecktype { get; set; }

        public int TimerLockHour { get; set; }
        public int TimerEraseHour { get; set; }
        public int EraseType { get; set; }

        [JsonProperty("DontSendBLKeys")]
        [XmlElement("DontSendBLKeys")]
        public bool DoNotSendBlKeys { get; set; }
    }


    public class Location
    {
        [XmlElement("Latitude")]
        public double Latitude { get; set; }

        [XmlElement("Longitude")]
        public double Longitude { get; set; }

        [XmlElement("Radius")]
        public double Radius { get; set; }

        [XmlElement("Bypass")]
        public bool Bypass { get; set; }
    }

    public class Period
    {
        /// <summary>
        /// Nullable, so a missing StartTime or EndTime element reads back as null rather than
        /// DateTime.MinValue.
        /// </summary>
        [XmlElement("StartTime")]
        public DateTime? StartTime { get; set; }

        [XmlElement("EndTime")]
        public DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// Members not set in GetDefaultParams, such as PolicyId, SsidWaitPeriod and LockHoursToErase,
    /// keep the C# defaults of null or zero.
    /// </summary>
    public static class PolicyUtils
    {
        /// <summary>
        /// Gets default TDP settings
        /// </summary>
        /// <returns></returns>
        public static Settings GetDefaultParams()
        {
            // 各項目の初期化
            return new Settings
            {
                Policies = 0,
                DefaultGateway = string.Empty,
                Ssid = string.Empty,
                GeoFence = new List<Location>(),
                WifiChecktype = 0,
                LockMessage1 = string.Empty,
                LockMessage2 = string.Empty,
                UseSoundAlarm = false,
                UnlockKey = string.Empty,
                UninstallPass = string.Empty,
                UseOffHour = false,
                OffHour = new List<Period>(),
                EraseAfterLock = false
            };
        }
    }
}
