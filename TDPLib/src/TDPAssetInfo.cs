/*
 * Plain data classes describing one machine's hardware, firmware, operating system, storage,
 * network, security and battery state, mapped to JSON by Newtonsoft. Every class uses opt-in
 * serialization, so only members with a JsonProperty attribute are written or read, and they use
 * the key named in that attribute, not the C# name. Several C# names differ from their keys, so
 * renaming a property leaves the JSON unchanged, while changing a key string changes the wire
 * format. The only nesting between classes is MemInfo, which holds a list of MemModuleInfo; the
 * other classes hold only simple values and string lists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace TDPLib
{
    /// <summary>
    /// Pairs an adapter's hardware address with its adapter name; both are free-form strings with
    /// no format check.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class NicInfo
    {
        [JsonProperty("MACAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("AdapterName")]
        public string AdapterName { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PcInfo
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Model")]
        public string Model { get; set; }
        /// <summary>
        /// Vendor is sent under the key Manufacturer.
        /// </summary>
        [JsonProperty("Manufacturer")]
        public string Vendor { get; set; }
        [JsonProperty("Serial")]
        public string Serial { get; set; }

        /// <summary>
        /// AssetTag and Serial are separate strings, and neither is checked for format or presence.
        /// </summary>
        [JsonProperty("AssetTag")]
        public string AssetTag { get; set; }
        [JsonProperty("FormFactor")]
        public string FormFactor { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class BiosInfo
    {
        /// <summary>
        /// ReleaseDate is kept as text, so no date parsing happens when it is read or written.
        /// </summary>
        [JsonProperty("Version")]
        public string Version { get; set; }
        [JsonProperty("ReleaseDate")]
        public string ReleaseDate { get; set; }

        [JsonProperty("ECFirmwareVer")]
        public string EcFirmwareVer { get; set; }
        [JsonProperty("SMBIOSVer")]
        public string SmbiosVer { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class OperatingSystemInfo
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Architecture")]
        public string Architecture { get; set; }
        [JsonProperty("Version")]
        public string Version { get; set; }
        [JsonProperty("ServicePack")]
        public string ServicePack { get; set; }
        /// <summary>
        /// If LastBootUpTime is missing from the input, it keeps DateTime.MinValue, the default for
        /// the struct.
        /// </summary>
        [JsonProperty("LastBootUpTime")]
        public DateTime LastBootUpTime { get; set; }
        [JsonProperty("UEFIBoot")]
        public bool UefiBoot { get; set; }
        /// <summary>
        /// The C# name IsAoacEnabled maps to the key IsInstantGoEnabled.
        /// </summary>
        [JsonProperty("IsInstantGoEnabled")]
        public bool IsAoacEnabled { get; set; }
        [JsonProperty("IsHiberBootEnabled")]
        public bool IsHiberbootEnabled { get; set; }
        [JsonProperty("IsSecureBootEnabled")]
        public bool IsSecureBootEnabled { get; set; }

        [JsonProperty("ReleaseID")]
        public string ReleaseId { get; set; }
        [JsonProperty("EditionID")]
        public string EditionId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ProcessorInfo
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
        /// <summary>
        /// PhysicalCore, in the singular, maps to the plural key PhysicalCores.
        /// </summary>
        [JsonProperty("PhysicalCores")]
        public int PhysicalCore { get; set; }
        [JsonProperty("LogicalCores")]
        public int LogicalCores { get; set; }
        [JsonProperty("Architecture")]
        public string Architecture { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MemInfo
    {
        /// <summary>
        /// TotalAmount is sent as TotalSize and is an int; this class does not fix a unit for it.
        /// </summary>
        [JsonProperty("TotalSize")]
        public int TotalAmount { get; set; }

        [JsonProperty("Type")]
        public string MemoryType { get; set; }
        [JsonProperty("Speed")]
        public string ClockSpeed { get; set; }

        /// <summary>
        /// Stays null unless it is assigned or present in the input; no empty list is created by
        /// default.
        /// </summary>
        [JsonProperty("ModuleInfo")]
        public List<MemModuleInfo> ModuleInfo { get; set; }
    }

    /// <summary>
    /// Describes one memory module; the speeds are strings, the voltage is a double and the
    /// capacity is an int.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MemModuleInfo
    {
        [JsonProperty("FormFactor")]
        public string FormFactor { get; set; }

        /// <summary>
        /// ConfiguredClockSpeed maps to CurrentSpeed and, further down, Speed maps to
        /// OriginalSpeed, so the two speed keys are easy to mix up.
        /// </summary>
        [JsonProperty("CurrentSpeed")]
        public string ConfiguredClockSpeed { get; set; }
        [JsonProperty("CurrentVoltage")]
        public double ConfiguredVoltage { get; set; }

        [JsonProperty("DeviceLocator")]
        public string DeviceLocator { get; set; }
        [JsonProperty("Capacity")]
        public int Capacity { get; set; }
        [JsonProperty("Manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty("PartNumber")]
        public string PartNumber { get; set; }
        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty("MemoryType")]
        public string MemoryType { get; set; }
        [JsonProperty("OriginalSpeed")]
        public string Speed { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class LogicalDriveInfo
    {
        [JsonProperty("DriveLetter")]
        public string DriveLetter { get; set; }
        [JsonProperty("FileSystem")]
        public string FileSystem { get; set; }
        [JsonProperty("VolumeName")]
        public string VolumeName { get; set; }
        /// <summary>
        /// Size and FreeSpace are strings, so any unit or formatting comes from the code that fills
        /// them.
        /// </summary>
        [JsonProperty("Size")]
        public string Size { get; set; }
        [JsonProperty("FreeSpace")]
        public string FreeSpace { get; set; }

        [JsonProperty("BLProtected")]
        public bool BlProtected { get; set; }
        /// <summary>
        /// A list, so one drive can carry several recovery key strings; it is null unless assigned.
        /// </summary>
        [JsonProperty("BLRecoveryKey")]
        public List<string> BlRecoveryKey { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PhysicalDriveInfo
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Model")]
        public string Model { get; set; }
        [JsonProperty("Size")]
        public string Size { get; set; }
        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty("FirmwareRevision")]
        public string FirmwareRevision { get; set; }
        [JsonProperty("BootedFromThisDrive")]
        public bool BootedFromThisDrive { get; set; }
        [JsonProperty("MediaType")]
        public string MediaType { get; set; }
        [JsonProperty("PartitionTableType")]
        public string PartitionTableType { get; set; }
        [JsonProperty("BusType")]
        public string BusType { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectionInfo
    {
        /// <summary>
        /// Ip is carried under the key IPAdress, spelled exactly as shown.
        /// </summary>
        [JsonProperty("IPAdress")]
        public string Ip { get; set; }
        [JsonProperty("Subnet")]
        public string Subnet { get; set; }
        /// <summary>
        /// Gateway and Dns are lists, so an adapter can report more than one of each.
        /// </summary>
        [JsonProperty("DefaultGateway")]
        public List<string> Gateway { get; set; }
        [JsonProperty("DNS")]
        public List<string> Dns { get; set; }
        [JsonProperty("IsDHCP")]
        public bool IsDhcpEnabled { get; set; }
        [JsonProperty("AdapterName")]
        public string AdapterName { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class SecurityProductInfo
    {
        /// <summary>
        /// DisplayName maps to the key ProductName.
        /// </summary>
        [JsonProperty("ProductName")]
        public string DisplayName { get; set; }
        [JsonProperty("AgentRunning")]
        public bool AgentRunning { get; set; }
        [JsonProperty("UpToDate")]
        public bool UpToDate { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class WinUpdateInfo
    {
        [JsonProperty("ServiceEnabled")]
        public bool ServiceEnabled { get; set; }
        [JsonProperty("AutoUpdateNotificationLevel")]
        public string NotificationLevel { get; set; }

        /// <summary>
        /// Both timestamps stay DateTime.MinValue when their keys are absent on read.
        /// </summary>
        [JsonProperty("LastInstallSuccess")]
        public DateTime LastInstallSuccess { get; set; }
        [JsonProperty("LastSearchSuccess")]
        public DateTime LastSearchSuccess { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PollingData
    {
        /// <summary>
        /// DataCreationUtc is written under DataCreation; the Utc suffix appears only in the C#
        /// name, and the DateTime kind is handled by the serializer's settings.
        /// </summary>
        [JsonProperty("DataCreation")]
        public DateTime DataCreationUtc { get; set; }

        [JsonProperty("PollingInterval")]
        public int PollingInterval { get; set; }
        [JsonProperty("UploadInterval")]
        public int UploadInterval { get; set; }
        [JsonProperty("AgentStatus")]
        public int AgentStatus { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so under opt-in serialization HttpStatus is never written
        /// or read and exists only in memory.
        /// </summary>
        public HttpStatusCode HttpStatus { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class NecLocationLogData
    {
        [JsonProperty("TimeStamp")]
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Latitude, longitude and accuracy are strings, so no numeric range is checked.
        /// </summary>
        [JsonProperty("Latitude")]
        public string Latitude { get; set; }
        [JsonProperty("Longitude")]
        public string Longitude { get; set; }
        [JsonProperty("Accuracy")]
        public string Accuracy { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class VendorSpecificInfo
    {
        /// <summary>
        /// VaioWipeSupport maps to VAIOSecureWipeSupport.
        /// </summary>
        [JsonProperty("VAIOSecureWipeSupport")]
        public bool VaioWipeSupport { get; set; }

        [JsonProperty("VAIOPassKeySupport")]
        public bool VaioPassKeySupport { get; set; }
        [JsonProperty("VAIOPassKeyEnabled")]
        public bool VaioPassKeyEnabled { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class BatteryInfo
    {
        [JsonProperty("DeviceName")]
        public string DeviceName { get; set; }
        /// <summary>
        /// ManufacturerName is sent under the key Manufacture, with no trailing r.
        /// </summary>
        [JsonProperty("Manufacture")]
        public string ManufacturerName { get; set; }

        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("Chemistry")]
        public string Chemistry { get; set; }

        [JsonProperty("DesignedCapacity")]
        public uint DesignedCapacity { get; set; }
        [JsonProperty("FullChargedCapacity")]
        public uint FullChargedCapacity { get; set; }
        /// <summary>
        /// BatteryWearLevel is a string, and this class does not derive it from the two capacities.
        /// </summary>
        [JsonProperty("BatteryWearLevel")]
        public string BatteryWearLevel { get; set; }

        [JsonProperty("CycleCount")]
        public uint CycleCount { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class TpmInfo
    {
        /// <summary>
        /// The three state flags are independent; nothing here ties IsOwned to IsActivated or
        /// IsEnabled.
        /// </summary>
        [JsonProperty("IsEnabled")]
        public bool IsEnabled { get; set; }
        [JsonProperty("IsActivated")]
        public bool IsActivated { get; set; }
        [JsonProperty("IsOwned")]
        public bool IsOwned { get; set; }

        [JsonProperty("Manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty("Version")]
        public string Version { get; set; }
        [JsonProperty("SpecVersion")]
        public string SpecVersion { get; set; }
    }
}
