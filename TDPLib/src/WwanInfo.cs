/*
 * Reads the default mobile broadband modem through the WinRT NetworkOperators API into a
 * MobileBroadbandInterface, then reduces that to the identifiers kept in WwanIds.
 */
using System;
using System.Linq;
using Windows.Networking.NetworkOperators;

namespace TDPLib
{
    public static class WwanInfo
    {
        // The default mobile broadband modem and its SIM, or null when there is no modem.
        public static MobileBroadbandInterface GetMbiInfo()
        {
            MobileBroadbandModem modem;
            try
            {
                // Any exception from GetDefault is treated the same as having no modem.
                modem = MobileBroadbandModem.GetDefault();
            }
            catch (Exception)
            {
                return null;
            }
            if (modem == null) return null;

            var info = modem.DeviceInformation;
            return new MobileBroadbandInterface
            {
                Manufacturer = info.Manufacturer,
                DeviceModel = info.Model,
                MobileEquipmentId = info.MobileEquipmentId,
                FirmwareVer = info.FirmwareInformation,
                DeviceStatus = info.NetworkDeviceStatus.ToString(),
                SimIccId = info.SimIccId,
                SubscriberId = info.SubscriberId,
                TelephoneNumbers = info.TelephoneNumbers.ToList()
            };
        }

        public static WwanIds GetWwanIds(MobileBroadbandInterface mbi)
        {
            if (mbi == null) return null;
            return new WwanIds
            {
                MobileEquipmentId = mbi.MobileEquipmentId,
                SimIccId = mbi.SimIccId,
                PhoneNumber0 = mbi.TelephoneNumbers?.FirstOrDefault() ?? string.Empty
            };
        }
    }
}
