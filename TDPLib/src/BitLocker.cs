/*
 * Asks the WMI volume-encryption namespace for one drive's protection status; a WMI failure or an
 * unknown drive gives false.
 */
using System;
using System.Management;

namespace TDPLib
{
    public static class BitLocker
    {
        // True when BitLocker protection is on for the drive ("C:").
        public static bool IsProtectedByBitLocker(string driveLetter)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '" + driveLetter + "'"))
                {
                    foreach (ManagementBaseObject volume in searcher.Get())
                    {
                        // Only status 1 counts as protected; any other status gives false.
                        return Convert.ToInt32(volume["ProtectionStatus"]) == 1;
                    }
                }
            }
            catch (Exception)
            {
                // WMI not available
            }
            return false;
        }
    }
}
