/*
 * Data classes for a cellular broadband modem and its SIM, serialized by Newtonsoft with opt-in
 * members, so only properties with an attribute reach JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TDPLib
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MobileBroadbandInterface
    {
        [JsonProperty("Manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty("Model")]
        public string DeviceModel { get; set; }
        /// <summary>
        /// MobileEquipmentId is keyed IMEI here but EquipmentId in WwanIds.
        /// </summary>
        [JsonProperty("IMEI")]
        public string MobileEquipmentId { get; set; }
        [JsonProperty("FirmwareVersion")]
        public string FirmwareVer { get; set; }
        [JsonProperty("Status")]
        public string DeviceStatus { get; set; }

        /// <summary>
        /// SimIccId keeps the key ICCID in both classes.
        /// </summary>
        [JsonProperty("ICCID")]
        public string SimIccId { get; set; }
        [JsonProperty("IMSI")]
        public string SubscriberId { get; set; }
        [JsonProperty("TelephoneNumbers")]
        public List<string> TelephoneNumbers { get; set; }

        [JsonProperty("NetworkRegistrationState")]
        public string NetworkRegistrationState { get; set; }
        [JsonProperty("AccessPointName")]
        public string AccessPointName { get; set; }
        [JsonProperty("NetworkTypes")]
        public string NetworkTypes { get; set; }
        [JsonProperty("ProviderName")]
        public string RegisteredProviderName { get; set; }

        /// <summary>
        /// The properties from here down have no JsonProperty attribute, so they stay in memory and
        /// are never written to or read from JSON.
        /// </summary>
        public string CellularClass { get; set; }
        public string CurrentRadioPowerState { get; set; }
        public string CustomDataClass { get; set; }
        public string SupportedDataClasses { get; set; }
        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public bool SimPinLocked { get; set; }
    }

    /// <summary>
    /// A smaller set of identifiers; PhoneNumber0 holds a single number under the key PhoneNumber,
    /// unlike the TelephoneNumbers list above.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class WwanIds
    {
        [JsonProperty("EquipmentId")]
        public string MobileEquipmentId { get; set; }
        [JsonProperty("ICCID")]
        public string SimIccId { get; set; }
        [JsonProperty("PhoneNumber")]
        public string PhoneNumber0 { get; set; }
    }
}
