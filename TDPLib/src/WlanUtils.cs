/*
 * Blocking Wi-Fi helpers built on Windows Runtime APIs: one scans every Wi-Fi adapter and returns
 * the SSIDs it sees, and the other deletes stored WLAN connection profiles, either all of them or
 * those not on an allowed list. Each async WinRT operation is polled with 100 ms sleeps on the
 * calling thread instead of being awaited, so the caller blocks until each step settles. Both
 * methods log progress through Utils.Verbose with the module and encryptLog flag they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;

namespace TDPLib
{
    public static class WlanUtils
    {
        /// <summary>
        /// The returned list is never empty. It holds real SSIDs, or the single entry No WiFi
        /// Adapter or No SSID, or ERROR added after any SSIDs from adapters scanned before a
        /// failure. Callers must tell these entries apart from network names.
        /// </summary>
        public static List<string> GetSsids(TdpModule tdModule, bool encryptLog)
        {
            var ssidList = new List<string>();
            var adapters = DeviceInformation.FindAllAsync(WiFiAdapter.GetDeviceSelector());
            while (adapters.Status != Windows.Foundation.AsyncStatus.Completed)
            {
                Thread.Sleep(100);
            }
            var result = adapters.GetResults();

            if(result.Count > 0)
            {
                foreach(var adapter in result)
                {
                    // Each adapter is opened, scanned and then read in turn; a failure on any one
                    // of them ends the whole method instead of moving on to the next adapter.
                    var wifiAdapter = WiFiAdapter.FromIdAsync(adapter.Id);
                    while(wifiAdapter.Status != Windows.Foundation.AsyncStatus.Completed)
                    {
                        if (wifiAdapter.Status == Windows.Foundation.AsyncStatus.Error)
                        {
                            Utils.Verbose("GetSsids: An error occurred while getting SSIDs. Maybe location service is disabled.", tdModule, encryptLog);
                            ssidList.Add("ERROR");
                            return ssidList;
                        }
                        Thread.Sleep(100);
                    }
                    var wifiAdapterResult = wifiAdapter.GetResults();

                    var scanResult = wifiAdapterResult.ScanAsync();
                    while(scanResult.Status != Windows.Foundation.AsyncStatus.Completed)
                    {
                        if (scanResult.Status == Windows.Foundation.AsyncStatus.Error)
                        {
                            Utils.Verbose("GetSsids: The scan failed. Maybe location service is disabled.", tdModule, encryptLog);
                            ssidList.Add("ERROR");
                            return ssidList;
                        }
                        Thread.Sleep(100);
                    }

                    // NetworkReport is read only after the scan completes, so it reflects that
                    // scan; an adapter that finds no networks is only logged, and the next adapter
                    // is still tried.
                    var networks = wifiAdapterResult.NetworkReport.AvailableNetworks;
                    if (networks.Count > 0)
                    {
                        // Names are not deduplicated, so a name reported more than once, by one
                        // adapter or by several, appears more than once.
                        ssidList.AddRange(networks.Select(network => network.Ssid));
                    }
                    else
                    {
                        Utils.Verbose("GetSsids: No SSID found.", tdModule, encryptLog);
                    }
                }

                // Reached only when every adapter scanned without error but none reported a
                // network.
                if(ssidList.Count == 0)
                {
                    Utils.Verbose("GetSsids: Totally no SSID found.", tdModule, encryptLog);
                    ssidList.Add("No SSID");
                }
            }
            else
            {
                Utils.Verbose("GetSsids: No WiFi adapter found.", tdModule, encryptLog);
                ssidList.Add("No WiFi Adapter");
            }

            return ssidList;
        }

        /// <summary>
        /// Returns the names of the profiles actually deleted. Only WLAN profiles are considered:
        /// Any mode deletes each one, and Registered mode deletes each one that does not match
        /// registeredSsids, so that list names what to keep. Failed deletions are logged and
        /// skipped, not thrown.
        /// </summary>
        public static List<string> RemoveRegisteredProfiles(WifiCheckType wifiCheckType, string[] registeredSsids, TdpModule tdpModule, bool encryptLog)
        {
            Utils.Verbose($"RemoveRegisteredProfiles: wifiCheckType={wifiCheckType}", tdpModule, encryptLog);
            var profileList = new List<string>();
            var internetConnectionProfiles = NetworkInformation.GetConnectionProfiles();
            foreach (var profile in internetConnectionProfiles)
            {
                if (profile.IsWlanConnectionProfile == false) continue;
                
                Utils.Verbose("RemoveRegisteredProfiles: CheckProfile (" + profile.ProfileName + ")", tdpModule, encryptLog);
                Utils.Verbose("RemoveRegisteredProfiles: CanDelete=" + profile.CanDelete, tdpModule, encryptLog);
                // Inside this switch, break only ends the case, and the loop then moves to the
                // next profile; continue skips straight to the next profile.
                switch (wifiCheckType)
                {
                    case WifiCheckType.Any:
                        var del1 = profile.TryDeleteAsync();
                        // The wait ends on any status other than Started, so Error or Canceled
                        // also fall through to the check below and count as a failed delete.
                        while (del1.Status == Windows.Foundation.AsyncStatus.Started)
                        {
                            Thread.Sleep(100);
                        }

                        if (del1.Status != Windows.Foundation.AsyncStatus.Completed || del1.GetResults() != ConnectionProfileDeleteStatus.Success)
                        {
                            Utils.Verbose($"RemoveRegisteredProfiles: Could not remove profile ({profile.ProfileName})", tdpModule, encryptLog);
                            break;
                        }

                        profileList.Add(profile.ProfileName);
                        Utils.Verbose($"RemoveRegisteredProfiles: Removed profile ({profile.ProfileName})", tdpModule, encryptLog);
                        break;
                    case WifiCheckType.Registered:
                        var isMatched = false;
                        // An empty allow list makes Registered mode delete nothing;
                        // registeredSsids must not be null here because its Length is read.
                        if (registeredSsids.Length == 0) continue;
                        foreach (var ssid in registeredSsids)
                        {
                            // An entry ending in * is a prefix pattern with every * removed, so
                            // Home* matches Home-5G and A*B* becomes AB. An entry without * must
                            // equal the profile name exactly, and both comparisons are
                            // case-sensitive.
                            if (ssid.EndsWith("*"))
                            {
                                var prefix = ssid.Replace("*", string.Empty);
                                //check if begin with prefix
                                if (!profile.ProfileName.StartsWith(prefix)) continue;
                                Utils.Verbose($"CheckWifiProfiles: profile({profile.ProfileName}) is matched with {ssid}", tdpModule, encryptLog);
                                isMatched = true;
                                break;
                            }

                            if (profile.ProfileName != ssid) continue;
                            Utils.Verbose($"CheckWifiProfiles: profile({profile.ProfileName}) is matched with {ssid}", tdpModule, encryptLog);
                            isMatched = true;
                            break;
                        }
                    
                        Utils.Verbose($"CheckWifiProfiles: isMatched={isMatched}", tdpModule, encryptLog);
                        // A matched profile is kept, and the loop moves on to the next profile.
                        if (isMatched) continue;

                        var del2 = profile.TryDeleteAsync();
                        while (del2.Status == Windows.Foundation.AsyncStatus.Started)
                        {
                            Thread.Sleep(100);
                        }

                        if (del2.Status != Windows.Foundation.AsyncStatus.Completed || del2.GetResults() != ConnectionProfileDeleteStatus.Success)
                        {
                            Utils.Verbose($"RemoveRegisteredProfiles: Could not remove profile ({profile.ProfileName})", tdpModule, encryptLog);
                            break;
                        }

                        profileList.Add(profile.ProfileName);
                        Utils.Verbose($"RemoveRegisteredProfiles: Removed profile ({profile.ProfileName})", tdpModule, encryptLog);
                        break;
   
                    default:
                        // Thrown only when a WLAN profile is reached, so an unknown mode passes
                        // silently if there are no WLAN profiles.
                        throw new ArgumentOutOfRangeException(nameof(wifiCheckType), wifiCheckType, null);
                }
            }

            return profileList;
        }
    }
}
