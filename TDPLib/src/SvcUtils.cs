/*
 * Gives the TDP service static helpers that check device state against policy and carry out
 * protective actions. The Check_ methods and CheckSimCard compare network, gateway, WiFi and SIM
 * state with policy, and return true when the device deviates. Check_SSID also stamps its last
 * confirmed time in the TDP registry key. Other methods keep lock, force-unlock and encrypted WWAN
 * state in that key, and start lock and information screens on interactive desktops. The rest run
 * external tools for auditing, BitLocker recovery, wiping and keyboard locking, or take and log a
 * location fix. Most steps report through Utils.Verbose with the caller's module and encryption
 * flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;

using CommonLib;

using Microsoft.Win32;

using Newtonsoft.Json;

namespace TDPLib
{
    /// <summary>
    /// This class provides methods to help operating and testing of TDP
    /// </summary>
    public static class SvcUtils
    {
        // Check if the device is connected with Ethernet
        public static bool Check_Connection()
        {
            // Returns true when CommonUtils reports no network connection. As in the other checks,
            // true here means the device is off policy.
            return CommonUtils.IsNetworkConnected() == false;
        }

        // Check if the device's default gateway address matches registered policy
        public static bool Check_DG(IPAddress[] registeredDgAddresses, TdpModule moduleName, bool encryptDebugLog)
        {
            // Get default gateway address
            foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Using this can avoid null reference
                if ((nif.OperationalStatus == OperationalStatus.Up) && (nif.NetworkInterfaceType != NetworkInterfaceType.Loopback) && (nif.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    // Only interfaces that are up and are neither loopback nor tunnel get here.
                    // Each such interface that has a gateway must have at least one gateway listed
                    // in registeredDgAddresses.
                    var ipProp = nif.GetIPProperties();
                    if (ipProp != null)
                    {
                        GatewayIPAddressInformationCollection addressCollection = ipProp.GatewayAddresses;
                        // An interface with no gateway is skipped rather than failing the check,
                        // so a machine with no gateways at all returns false.
                        if (addressCollection.Any())
                        {
                            bool pass = false;
                            foreach (GatewayIPAddressInformation address in addressCollection)
                            {
                                // Array Contains compares with IPAddress equality, so a match
                                // needs the same address family and bytes. The first match ends
                                // the inner loop.
                                if (registeredDgAddresses.Contains(address.Address))
                                {
                                    Utils.Verbose("check_DG: Matched address of " + nif.Name + " (" + address.Address?.ToString() + ")", moduleName, encryptDebugLog);
                                    pass = true;
                                }
                                if (pass) { break; }
                            }

                            // Compare with policy file
                            if (pass == false)
                            {
                                // The first interface with no matching gateway makes the method
                                // return true at once. The log names only that interface's first
                                // gateway.
                                Utils.Verbose("check_DG: Address of " + nif.Name + " does not match! Gw address is " + addressCollection[0].Address?.ToString(), moduleName, encryptDebugLog);
                                return true;
                            }
                        }
                    }
                }
            }

            // All active NICs have correct address
            return false;
        }

        // Check if the device's SSID matches registered policy
        public static bool Check_SSID(string[] registeredSsids, bool lastState, DateTime lastSsidConfirmedUtc, double ssidWaitPeriod, TdpModule moduleName, bool encryptDebugLog, out DateTime updatedLastSsidConfirmedUtc)
        {
            // Returns true when the device counts as out of SSID range. A match on any registered
            // entry, exact or wildcard, returns false and moves the confirmed time to now. Finding
            // no match leads to the wait-period test against updatedLastSsidConfirmedUtc.
            Utils.Verbose(nameof(Check_SSID) + ": lastState=" + lastState.ToString(), moduleName, encryptDebugLog);
            Utils.Verbose(nameof(Check_SSID) + ": received lastSsidConfirmed=" + lastSsidConfirmedUtc.ToLocalTime().ToString(), moduleName, encryptDebugLog);
            // The out value starts as the caller's time, so every path that finds no match reports
            // it unchanged.
            updatedLastSsidConfirmedUtc = lastSsidConfirmedUtc;

            // Compare in-range SSIDs with ones in accepted list (OR condition : any accepted SSID can be allowed)                 
            var registeredSsidsCount = registeredSsids.Length;
            Utils.Verbose(nameof(Check_SSID) + ": Registered SSIDs count in policy : " + registeredSsidsCount.ToString(), moduleName, encryptDebugLog);

            try
            {
                // GetSsids reports adapter and scan states through the first element. An empty
                // list makes foundSsids[0] throw, and the catch below sends that case on to the
                // wait-period test.
                List<string> foundSsids = WlanUtils.GetSsids(moduleName, encryptDebugLog);
                switch (foundSsids[0])
                {
                    case "No WiFi Adapter":
                        Utils.Verbose(nameof(Check_SSID) + ": foundSsids[0]=" + foundSsids[0], moduleName, encryptDebugLog);
                        // No adapter, or a scan error, keeps the caller's previous verdict and
                        // skips the wait-period test entirely.
                        return lastState;
                    case "ERROR":
                        Utils.Verbose(nameof(Check_SSID) + ": foundSsids[0]=" + foundSsids[0], moduleName, encryptDebugLog);
                        return lastState;
                    case "No SSID":
                        Utils.Verbose(nameof(Check_SSID) + ": foundSsids[0]=" + foundSsids[0], moduleName, encryptDebugLog);
                        // Seeing no SSID at all falls through to the same wait-period test as
                        // seeing only unregistered ones.
                        break;
                    default:// SSID found
                        var foundSsidsCount = foundSsids.Count;
                        Utils.Verbose(nameof(Check_SSID) + ": Found SSIDs :" + foundSsidsCount.ToString(), moduleName, encryptDebugLog);

                        // Every found SSID is tried against every registered entry in order, and
                        // the first hit of either kind returns.
                        for (int i = 0; i < foundSsidsCount; i++)
                        {
                            for (int j = 0; j < registeredSsidsCount; j++)
                            {
                                if (registeredSsids[j] == foundSsids[i])
                                {
                                    Utils.Verbose(nameof(Check_SSID) + ": In range : " + registeredSsids[j], moduleName, encryptDebugLog);
                                    updatedLastSsidConfirmedUtc = DateTime.UtcNow;
                                    // The confirmed time is also stored as LastCheckTime, in the
                                    // invariant culture's general format, so it reads back the
                                    // same way under any system culture.
                                    CommonUtils.SetRegistryValue("SOFTWARE\\CalnoRex\\TDP", "LastCheckTime", updatedLastSsidConfirmedUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                                    Utils.Verbose(nameof(Check_SSID) + ": updatedLastSsidConfirmed=" + updatedLastSsidConfirmedUtc.ToLocalTime().ToString(), moduleName, encryptDebugLog);
                                    return false;
                                }
                                else if (registeredSsids[j].EndsWith("*"))//wild card match
                                {
                                    // This branch is reached only when the exact comparison fails.
                                    // An entry ending in '*' works as a prefix: every '*' is
                                    // removed and the found SSID must start with what remains. So
                                    // "Office*" matches both "Office" and "Office-5G", and a bare
                                    // "*" matches any SSID.
                                    string starStripped = registeredSsids[j].Replace("*", "");
                                    if (foundSsids[i].StartsWith(starStripped))
                                    {
                                        Utils.Verbose(nameof(Check_SSID) + ": In range(wildcard) : " + registeredSsids[j], moduleName, encryptDebugLog);

                                        updatedLastSsidConfirmedUtc = DateTime.UtcNow;
                                        CommonUtils.SetRegistryValue("SOFTWARE\\CalnoRex\\TDP", "LastCheckTime", updatedLastSsidConfirmedUtc.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                                        Utils.Verbose(nameof(Check_SSID) + ": updatedLastSsidConfirmed=" + updatedLastSsidConfirmedUtc.ToLocalTime().ToString(), moduleName, encryptDebugLog);
                                        return false;
                                    }
                                }
                            }
                            Utils.Verbose(nameof(Check_SSID) + ": Out of range : " + foundSsids[i], moduleName, encryptDebugLog);
                        }
                        Utils.Verbose(nameof(Check_SSID) + ": All registered SSID weren't found.", moduleName, encryptDebugLog);
                        break;
                }
            }
            catch (Exception e)
            {
                // The registry write can throw after the out value is already set to now. In that
                // case the wait test below sees almost no elapsed time.
                Utils.Verbose(nameof(Check_SSID) + ": OtherException:" + e.HelpLink + e.Message, moduleName, encryptDebugLog);
            }

            // Reaching here means SSID is deviated.
            // Check waitperiod
            if (Math.Abs(ssidWaitPeriod) < 0.001)
            {
                // A wait period within 0.001 hours of zero means there is no grace time, and any
                // deviation returns true at once.
                return true;
            }
            TimeSpan span = DateTime.UtcNow - updatedLastSsidConfirmedUtc;

            // BOOL CHECK & PRESERVATION
            Utils.Verbose("Check_SSID: Now: " + DateTime.UtcNow.ToLocalTime() + " updatedLastSsidConfirmed: " + updatedLastSsidConfirmedUtc.ToLocalTime() + " TimeSpan:" + span.TotalHours, moduleName, encryptDebugLog);
            // Otherwise the deviation counts only once ssidWaitPeriod hours have passed since the
            // last match. With a period of 2, a confirmation 3 hours ago returns true and one 1.5
            // hours ago returns false.
            return span.TotalHours >= ssidWaitPeriod;

        }

        // returns true if : UnexpectedlyAbsent
        public static bool CheckSimCard(TdpModule moduleName, bool encryptDebugLog)
        {
            // Returns true only when WWAN information is available and its status equals
            // "SimNotInserted". A null result (no adapter) or any other status returns false.
            var result = false;
            var mbi = WwanInfo.GetMbiInfo();
            if (mbi != null)
            {
                if (mbi.DeviceStatus == "SimNotInserted")
                {
                    Utils.Verbose(nameof(CheckSimCard) + ": Detected Removed", moduleName, encryptDebugLog);
                    result = true;
                }
            }
            else
            {
                Utils.Verbose(nameof(CheckSimCard) + ": No WWAN adapter", moduleName, encryptDebugLog);
            }
            return result;
        }


        // Load WWAN information from registry
        public static WwanIds LoadWwanIds(TdpModule tdpModule, bool encryptDebugLog)
        {
            // The value is read with a null default, so a missing value returns null to the caller
            // before any decryption.
            var wwanIdsByteArray = CommonUtils.GetRegistryValue("SOFTWARE\\CalnoRex\\TDP", "WwanIds", null);

            // When an associate value is not in registry, return value is null
            if (wwanIdsByteArray == null) { return null; }

            // This reverses SaveWwanIds: the binary value holds the UTF-8 bytes of an encrypted
            // string, which is decrypted with the same key and parsed as JSON. The cast assumes a
            // byte array, so a value stored as another registry kind throws here.
            var wwanIdsString = Encryption.DecryptString(Encoding.UTF8.GetString((byte[])wwanIdsByteArray), "<ENCRYPTION_KEY>");
            // The decrypted JSON goes to the verbose log unchanged.
            Utils.Verbose(nameof(LoadWwanIds) + ": " + wwanIdsString, tdpModule, encryptDebugLog);
            var wwanIdsObj = JsonConvert.DeserializeObject<WwanIds>(wwanIdsString);
            return wwanIdsObj;
        }

        // SaveWwanIds
        public static void SaveWwanIds(WwanIds wwanIds, TdpModule tdpModule, bool encryptDebugLog)
        {
            // Saving null deletes the stored value, so a later LoadWwanIds returns null. Any other
            // object is serialized to JSON, encrypted, converted to UTF-8 bytes and stored as
            // REG_BINARY.
            if (wwanIds != null)
            {
                var wwanIdsString = JsonConvert.SerializeObject(wwanIds);
                Utils.Verbose(nameof(SaveWwanIds) + ": " + wwanIdsString, tdpModule, encryptDebugLog);
                // This key string must match the one in LoadWwanIds, or stored data will no longer
                // decrypt.
                var wwanIdsStringEncrypted = Encryption.EncryptString(wwanIdsString, "<ENCRYPTION_KEY>");
                var wwanIdsStringAsByteArray = Encoding.UTF8.GetBytes(wwanIdsStringEncrypted);
                CommonUtils.SetRegistryValue("SOFTWARE\\CalnoRex\\TDP", "WwanIds", wwanIdsStringAsByteArray, RegistryValueKind.Binary);
            }
            else
            {
                CommonUtils.DeleteRegistryValue("SOFTWARE\\CalnoRex\\TDP", "WwanIds");
            }
        }

        /// <summary>
        /// Records the lock state as a DWORD holding the enum's integer value, and records the
        /// factor by its enum name. Both go under HKLM, which needs administrative rights to write.
        /// </summary>
        public static void SetRegistry_Lock(HidLockState state, ActionFactor fac)
        {
            using RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CalnoRex\\TDP");
            // CreateSubKey opens the key or creates it. A null key simply skips the write.
            if (registryKey == null) { return; }
            registryKey.SetValue("LockStatus", (int)state, RegistryValueKind.DWord);
            registryKey.SetValue("Factor", fac.ToString(), RegistryValueKind.String);
            // Flush writes the values to the stored hive before the key is disposed.
            registryKey.Flush();
        }

        /// <summary>
        /// Sets ForceUnlock to 1 together with the factor's enum name. ResetRegForceUnlock writes 0
        /// and an empty factor instead of deleting them, so readers always find both values.
        /// </summary>
        public static void SetRegForceUnlock(ActionFactor fac)
        {
            using RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CalnoRex\\TDP");
            if (registryKey == null) { return; }
            registryKey.SetValue("ForceUnlock", 1, RegistryValueKind.DWord);
            registryKey.SetValue("ForceUnlockFactor", fac.ToString(), RegistryValueKind.String);
            registryKey.Flush();
        }

        public static void ResetRegForceUnlock()
        {
            using RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\CalnoRex\\TDP");
            if (registryKey == null) { return; }
            registryKey.SetValue("ForceUnlock", 0, RegistryValueKind.DWord);
            registryKey.SetValue("ForceUnlockFactor", string.Empty, RegistryValueKind.String);
            registryKey.Flush();
        }

        #region Lock Screen

        /// <summary>
        /// Each argument is URL-encoded, so spaces become '+' and the three values stay as single
        /// space-separated tokens. message2 gets a trailing space before encoding, so it ends in
        /// '+'. DisplayName throws for a factor outside its table.
        /// </summary>
        public static void ShowLockScreenOnDesktop(string message1, string message2, ActionFactor fac, TdpModule tdpModule, bool encryptDebugLog)
        {
            string arguments = HttpUtility.UrlEncode(message1) + " " + HttpUtility.UrlEncode(message2 + " ") + " " + HttpUtility.UrlEncode(fac.DisplayName());
            Utils.Verbose(nameof(ShowLockScreenOnDesktop) + ": Arguments=" + arguments, tdpModule, encryptDebugLog);

            // Get into WinSta0\Default desktop and run rundll32 user32.dll, LockWorkStation
            var result = CommonUtils.StartProcessAndBypassUac("rundll32.exe user32.dll,LockWorkStation", "winsta0\\default",out CommonUtils.ProcessInformation procInfo1);
            Utils.Verbose($"{nameof(ShowLockScreenOnDesktop)}: result of LockWorkStation on winsta0\\default ={result} dwProcessId={procInfo1.dwProcessId} hProcess={procInfo1.hProcess} hThread={procInfo1.hThread}", tdpModule, encryptDebugLog);
            // A 100 ms pause separates locking the session on the default desktop from starting
            // LockScreen.exe on the winlogon desktop, which is the desktop shown while a session
            // is locked.
            Thread.Sleep(100);

            // Get into WinSta0\WinLogon desktop and run LockScreen.exe
            result = CommonUtils.StartProcessAndBypassUac("LockScreen.exe " + arguments, "winsta0\\winlogon",out CommonUtils.ProcessInformation procInfo2);
            // Neither start result is returned to the caller; the outcome can be seen only in the
            // verbose log.
            Utils.Verbose($"{nameof(ShowLockScreenOnDesktop)}: result of LockScreen on winsta0\\winlogon ={result} dwProcessId={procInfo2.dwProcessId} hProcess={procInfo2.hProcess} hThread={procInfo2.hThread}", tdpModule, encryptDebugLog);
        }

        // ReShow information lock screen on the default desktop
        public static void ShowInformationScreenOnDesktop(string message1, string message2, bool needButton, TdpModule tdpModule, bool encryptDebugLog)
        {
            // Arguments are passed only when both messages are non-empty: the two encoded
            // messages, then "1" or "0" for the button. If either message is empty, TDPInform.exe
            // starts with no arguments.
            string arguments = string.Empty;

            if ((message1 != string.Empty) && (message2 != string.Empty))
            {
                arguments = HttpUtility.UrlEncode(message1) + " " + HttpUtility.UrlEncode(message2);
                if (needButton)
                    arguments += " 1";
                else
                    arguments += " 0";
            }
            Utils.Verbose(nameof(ShowInformationScreenOnDesktop) + ": arguments=" + arguments, tdpModule, encryptDebugLog);
            // Unlike LockScreen.exe, this process starts on the default desktop, so it shows in
            // the user's session. The result is only logged.
            var result = CommonUtils.StartProcessAndBypassUac($"TDPInform.exe {arguments}", "winsta0\\default",out CommonUtils.ProcessInformation procInfo);
            Utils.Verbose($"{nameof(ShowInformationScreenOnDesktop)}: Result={result} dwProcessId={procInfo.dwProcessId} hProcess={procInfo.hProcess} hThread={procInfo.hThread}", tdpModule, encryptDebugLog);
        }

        #endregion

        // Enable success and failure auditing for the logon/logoff category
        public static void SetSecurityPolicy()
        {
            // auditpol.exe is taken from the System folder rather than found through the search
            // path.
            string fullPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\auditpol.exe";
            ProcessStartInfo p1 = new ProcessStartInfo
            {
                FileName = fullPath,
                Arguments = "/set /category:{69979849-797A-11D9-BED3-505054503030} /failure:enable"
            };
            ProcessStartInfo p2 = new ProcessStartInfo
            {
                FileName = fullPath,
                Arguments = "/set /category:{69979849-797A-11D9-BED3-505054503030} /success:enable"
            };

            // The failure setting and the success setting are applied by two separate runs, and
            // each run is waited on before the next starts. Exit codes are not checked.
            using (Process process = new Process())
            {
                process.StartInfo = p1;
                process.Start();
                process.WaitForExit();
            }
            using (Process process = new Process())
            {
                process.StartInfo = p2;
                process.Start();
                process.WaitForExit();
            }
        }


        // Get current Location using Windows API
        public static CurrentLocation GetCurrentLocation(TdpModule tdpModule, bool encryptDebugLog)
        {
            using GeoCoordinateWatcher watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);

            // Using this can avoid InvalidOperationException occurring.
            watcher.TryStart(false, TimeSpan.FromMilliseconds(1000));

            // TryStart with false allows a permission prompt and waits up to 1 second. Its bool
            // result is ignored, and the position is read either way.
            Utils.Verbose(nameof(GetCurrentLocation) + ": GeoWatcher.Status=" + watcher.Status, tdpModule, encryptDebugLog);
            var coord = watcher.Position.Location;

            // When no fix is ready, up to five retries follow. Each one sleeps 1 s and restarts
            // with another 1 s wait, so a call can take about 11 seconds before giving up.
            if (coord.IsUnknown)
            {
                for (int i = 0; i < 5; i++)
                {
                    Utils.Verbose(nameof(GetCurrentLocation) + ": Retrying " + (i + 1), tdpModule, encryptDebugLog);
                    Thread.Sleep(1000);
                    Utils.Verbose(nameof(GetCurrentLocation) + ": GeoWatcher.Status=" + watcher.Status, tdpModule, encryptDebugLog);
                    watcher.TryStart(false, TimeSpan.FromMilliseconds(1000));
                    coord = watcher.Position.Location;
                    Utils.Verbose(nameof(GetCurrentLocation) + ":GeoCoordinate.IsUnknown=" + coord.IsUnknown, tdpModule, encryptDebugLog);
                    if (coord.IsUnknown == false)
                    {
                        break;
                    }
                }
            }
            // Null covers both cases: no fix at all, and a fix whose horizontal accuracy is 1000 m
            // or worse. A fix at 999 m is accepted; one at exactly 1000 m is not.
            if (coord.IsUnknown)
            {
                Utils.Verbose(nameof(GetCurrentLocation) + ": Could not retrieve the location", tdpModule, encryptDebugLog);
                return null;
            }
            else if (coord.HorizontalAccuracy >= 1000)
            {
                Utils.Verbose(nameof(GetCurrentLocation) + ": Accuracy of location is over 1000m.", tdpModule, encryptDebugLog);
                return null;
            }
            // TimeStamp is the local time of this call, not the time the fix was taken.
            CurrentLocation currentLocation = new CurrentLocation
            {
                TimeStamp = DateTimeOffset.Now.ToLocalTime(),
                Accuracy = coord.HorizontalAccuracy,
                Latitude = coord.Latitude,
                Longitude = coord.Longitude
            };
            Utils.Verbose(nameof(GetCurrentLocation) + ": Got location. Lat:" + coord.Latitude + " Long:" + coord.Longitude + " Accuracy:" + coord.HorizontalAccuracy, tdpModule, encryptDebugLog);
            return currentLocation;
        }


        // Clear log files older than 90 days
        public static void CleanupLocationLogs(TdpModule tdpModule, bool encryptDebugLog)
        {
            var today = DateTime.Today;
            // Matches files in the log folder named Location_ plus eight characters plus .csv. A
            // missing folder makes GetFiles throw, and this method does not catch that.
            var filePaths = Directory.GetFiles(Consts.LogPath, "Location_????????.csv");

            foreach (var path in filePaths)
            {
                try
                {
                    int l = path.Length;
                    // The date is cut from the end of the full path. The last 12 characters are
                    // eight date digits plus ".csv", so "...Location_YYYYMMDD.csv" gives
                    // "YYYYMMDD", read as year, month and day.
                    var ymd = path.Substring(l - 12, 8);
                    int y = int.Parse(ymd.Substring(0, 4));
                    int m = int.Parse(ymd.Substring(4, 2));
                    int d = int.Parse(ymd.Substring(6, 2));
                    DateTime datetimeymd = new DateTime(y, m, d);
                    // A file is deleted only when its date plus 90 days is earlier than today. A
                    // file dated exactly 90 days ago is kept until the next day.
                    if (datetimeymd.AddDays(90) < today)
                    {
                        File.Delete(path);
                        Utils.Verbose(nameof(CleanupLocationLogs) + ": Deleted " + path, tdpModule, encryptDebugLog);
                    }
                }
                catch
                {
                    // Non-numeric names, impossible dates and failed deletes are logged, and the
                    // loop moves on to the next file.
                    Utils.Verbose(nameof(CleanupLocationLogs) + ": Exception", tdpModule, encryptDebugLog);
                }
            }
        }

        #region Fixed Action

        // Force BitLocker recovery on the boot drive
        public static int BitLockerForceRecovery(TdpModule moduleName, bool encryptDebugLog)
        {
            // SystemDrive gives the boot drive as a letter and colon. It is passed unchanged to
            // both the protection check and manage-bde.
            var driveLetterC = Environment.GetEnvironmentVariable("SystemDrive");

            string fullPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\System32\\";
            var manageBdePath = fullPath + "manage-bde.exe";
            Utils.Verbose(nameof(BitLockerForceRecovery) + ": manageBdePath =" + manageBdePath, moduleName, encryptDebugLog);

            // Don't work if command path is invalid.
            if (File.Exists(manageBdePath) == false)
            {
                Utils.Verbose(nameof(BitLockerForceRecovery) + ": manageBdePath is not found.", moduleName, encryptDebugLog);
                // 99 and 98 are this method's own codes, returned before any process starts. Any
                // other result is manage-bde's exit code.
                return 99;
            }
            // Don't work if boot drive is not protected.
            if (BitLocker.IsProtectedByBitLocker(driveLetterC) == false)
            {
                Utils.Verbose(nameof(BitLockerForceRecovery) + ": boot drive is not protected.", moduleName, encryptDebugLog);
                return 98;
            }

            ProcessStartInfo p = new ProcessStartInfo
            {
                // Setting to not display a window.
                CreateNoWindow = true,
                UseShellExecute = false,

                FileName = manageBdePath,
                Arguments = "-forcerecovery " + driveLetterC,

                // setting a working directory.
                WorkingDirectory = fullPath
            };
            int exitCode;
            // The call blocks, with no window shown, until manage-bde exits.
            using (Process process = new Process())
            {
                process.StartInfo = p;
                process.Start();
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            return exitCode;
        }
        #endregion

        #region Wipe Operation
        public static int ExecuteFullWipe(int eraseType, TdpModule tdpModule, bool encryptDebugLog)
        {
            // Wipe methods are tried in order: the secure-wipe tool when Utils reports support,
            // then TRMU.exe if it is installed, otherwise the flash erase writer. eraseType
            // affects only the first of these.
            if (Utils.CheckVaioSecureWipeSupport())
            {
                // Executes VAIO Secure Wiper Tool
                Utils.Verbose("ExecuteFullWipe: Using VAIO Secure Wipe", tdpModule, encryptDebugLog);
                // Only an OK result restarts the system and returns 0. Any other result falls
                // through to the next method instead of returning.
                if (ExecuteVaioSecureWipe(eraseType, tdpModule, encryptDebugLog) == (int)VswResult.OK)
                {
                    CommonUtils.SystemRestart();
                    return 0;
                }
            }

            int exitCode;
            string args;

            if (File.Exists(Consts.InstallDirectory + @"TRMU.exe"))
            {
                Utils.Verbose("ExecuteFullWipe: Using Hayakawa Engine", tdpModule, encryptDebugLog);
                args = @"/PASS <TRMU_PASSWORD> /MODE 0";
                // The logged copy of the arguments masks the password.
                Utils.Verbose("ExecuteFullWipe: args=/PASS ******** /MODE 0", tdpModule, encryptDebugLog);
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        FileName = Consts.InstallDirectory + @"TRMU.exe",
                        Arguments = args,
                        WorkingDirectory = Consts.InstallDirectory
                    };
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            else
            {
                Utils.Verbose("ExecuteFullWipe: Using Flash Erase Writer", tdpModule, encryptDebugLog);
                args = @"/CALNOREX /S4";
                Utils.Verbose("ExecuteFullWipe: args=" + args, tdpModule, encryptDebugLog);

                // If a process with the flash erase writer's name is already running, 98 is
                // returned and no second copy is started.
                if (Process.GetProcessesByName("uEFI Flash Erase Writer").Length != 0)
                {
                    Utils.Verbose("ExecuteFullWipe: Already executing.", tdpModule, encryptDebugLog);
                    return 98;
                }

                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        FileName = Consts.InstallDirectory + @"uEFI Flash Erase Writer.exe",
                        Arguments = args,
                        WorkingDirectory = Consts.InstallDirectory
                    };
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            // The exit code of whichever tool ran is returned unchanged.
            Utils.Verbose("ExecuteFullWipe: exitCode=" + exitCode, tdpModule, encryptDebugLog);
            return exitCode;
        }
        #endregion

        #region Secure Wipe Operations
        // VAIO Secure Wipe
        private static int ExecuteVaioSecureWipe(int eraseType, TdpModule tdpModule, bool encryptDebugLog)
        {
            var args = string.Empty;
            // eraseType 0 and 1 select the two /Wipe argument sets. Any other value leaves args
            // empty, and the tool then runs with no arguments.
            switch (eraseType)
            {
                case 0:
                    args = "/Wipe 11 vaio_secure_wipe";
                    break;
                case 1:
                    args = "/Wipe 1 vaio_secure_wipe";
                    break;
                default:
                    break;
            }
            Utils.Verbose("ExecuteSecureWipe: args=" + args, tdpModule, encryptDebugLog);

            ProcessStartInfo p = new ProcessStartInfo
            {
                // Setting to not display a window.
                CreateNoWindow = true,
                UseShellExecute = false,

                // Setting the Wipe Tool
                FileName = Consts.InstallDirectory + @"VswTool.exe",
                Arguments = args,

                // setting a working directory.
                WorkingDirectory = Consts.InstallDirectory
            };
            int result;
            // Execute SecureWipe command
            using (Process process = new Process())
            {
                process.StartInfo = p;
                process.Start();
                process.WaitForExit();
                result = process.ExitCode;
            }
            // The cast to VswResult is only for the log; an exit code with no enum name prints as
            // its number.
            Utils.Verbose("ExecuteSecureWipe: result=" + ((VswResult)result).ToString(), tdpModule, encryptDebugLog);
            return result;
        }

        // Lenovo ThinkShield SecureWipe
        private static bool ExecuteThinkShieldSecureWipe(string password, TdpModule tdpModule, bool encryptDebugLog)
        {
            // Returns true only when the firmware WMI method returns "Success". A missing
            // password, an unset supervisor password, a null or other result, or a
            // ManagementException all give false. Other exceptions propagate.
            if (string.IsNullOrEmpty(password))
            {
                Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": Supervisor Password is not provided.", tdpModule, encryptDebugLog);
                return false;
            }

            // The password is appended as the last comma-separated field of the method parameter.
            string Parameter = string.Format("Drv1,ATAN,SVP,{0}", password);
            string entryName = string.Empty;
            try
            {
                int supervisorIsSet = 0;
                ManagementObjectSearcher HWClass_BiosPasswordSettings = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM Lenovo_BiosPasswordSettings");
                foreach (ManagementObject obj in HWClass_BiosPasswordSettings.Get())
                {
                    // If several password-setting objects exist, the last one read decides. A
                    // PasswordState of zero means no supervisor password is set.
                    supervisorIsSet = int.Parse(obj["PasswordState"].ToString());
                }

                // Skip if supervisor password is not set
                if (supervisorIsSet == 0)
                {
                    Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": Supervisor Password is not set on computer.", tdpModule, encryptDebugLog);
                    return false;
                }

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM Lenovo_ExecSecureWipe");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // In the same way, the last instance name read is used to build the object
                    // path below.
                    entryName = obj["InstanceName"].ToString();
                }

                using ManagementObject mo = new ManagementObject(@"root\WMI", $@"Lenovo_ExecSecureWipe.InstanceName='{entryName}'", null);
                ManagementBaseObject Params = mo.GetMethodParameters("ExecSecureWipe");
                Params["parameter"] = Parameter;
                ManagementBaseObject WmiMethodResult = mo.InvokeMethod("ExecSecureWipe", Params, null);

                // A non-null result is judged by its "return" property, and only the exact string
                // "Success" counts.
                if (WmiMethodResult != null)
                {
                    // result
                    if (WmiMethodResult["return"].ToString() == "Success")
                    {
                        Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": Succeeded to invoke method.", tdpModule, encryptDebugLog);
                        return true;
                    }
                    else
                    {
                        Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": Failed to invoke method due to " + WmiMethodResult["return"]?.ToString(), tdpModule, encryptDebugLog);
                    }
                }
                else
                {
                    Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": Failed to invoke method and returned null.", tdpModule, encryptDebugLog);
                }
                return false;
            }
            catch (ManagementException mEx)
            {
                Utils.Verbose(nameof(ExecuteThinkShieldSecureWipe) + ": ManagementException occurred. " + mEx.Message, tdpModule, encryptDebugLog);
                return false;
            }
        }
        #endregion

        #region For Keyboard Locking

        public static void HidReLock(TdpModule tdpModule, bool encryptDebugLog)
        {
            // Runs the lock tool with the lock command, hidden, and waits for it to exit. The exit
            // code is ignored.
            Utils.Verbose(nameof(HidReLock) + ": ReLock this device", tdpModule, encryptDebugLog);
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = Consts.OblockFullPath,
                    Arguments = Consts.HidLockCommand
                };
                process.Start();
                process.WaitForExit();
            }
        }

        public static void HidReUnlock(TdpModule tdpModule, bool encryptDebugLog)
        {
            // Same as HidReLock, except that the tool gets the unlock command.
            Utils.Verbose(nameof(HidReUnlock) + ": ReUnlock this device", tdpModule, encryptDebugLog);
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = Consts.OblockFullPath,
                    Arguments = Consts.HidUnlockCommand
                };
                process.Start();
                process.WaitForExit();
            }
        }
        #endregion

        #region Tracking
        // Location Logging for NEC-PC Users
        public static void NecLocationLogging(TdpModule tdpModule, bool encryptDebugLog)
        {
            // When GetCurrentLocation returns a fix, one line is appended to the location log; a
            // null result writes only a verbose message.
            var location = GetCurrentLocation(tdpModule, encryptDebugLog);

            if (location != null)
            {
                string path = Consts.LogPath + Consts.NecLocationLogFile;
                // The line is UTC time, latitude, longitude and accuracy. Each value is turned
                // into text using the current culture's formatting.
                string logContent = DateTime.UtcNow + "," + location.Latitude + "," + location.Longitude + "," + location.Accuracy + Environment.NewLine;
                LoggingToFile(path, logContent);
                Thread.Sleep(500);
                Utils.Verbose(nameof(NecLocationLogging) + ": Wrote logs to file.", tdpModule, encryptDebugLog);
            }
            else
            {
                Utils.Verbose(nameof(NecLocationLogging) + ": Couldn't retrieve location info.", tdpModule, encryptDebugLog);
            }
        }

        /// <summary>
        /// Append mode creates the file if needed and starts writing at its end.
        /// FileShare.ReadWrite lets other handles read or write the file while it is open.
        /// </summary>
        private static void LoggingToFile(string path, string logContent)
        {
            using FileStream file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using StreamWriter sw = new StreamWriter(file, Encoding.GetEncoding("UTF-8"));
            using TextWriter txt = TextWriter.Synchronized(sw);

            // The UTF-8 byte-order mark is written only when the file is new or empty, because
            // StreamWriter emits its preamble only at stream position zero.
            txt.Write(logContent);
            txt.Flush();
        }
        #endregion

    }
}
